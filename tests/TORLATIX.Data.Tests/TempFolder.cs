using System;
using System.Data.SQLite;
using System.IO;

namespace TORLATIX.Data.Tests
{
    /// <summary>
    /// A test class that works in a fresh folder of its own, deleted after each test.
    /// </summary>
    public abstract class TempFolder : IDisposable
    {
        protected readonly string m_folder = Path.Combine(Path.GetTempPath(), "torlatix-" + Guid.NewGuid().ToString("N"));

        protected TempFolder()
        {
            Directory.CreateDirectory(m_folder);
        }

        public virtual void Dispose()
        {
            SQLiteConnection.ClearAllPools();
            foreach (string file in Directory.GetFiles(m_folder, "*", SearchOption.AllDirectories))
            {
                File.SetAttributes(file, FileAttributes.Normal);
            }
            Directory.Delete(m_folder, true);
        }
    }
}
