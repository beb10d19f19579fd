using System;
using System.IO;
using TORLATIX.Data;
using Xunit;

namespace TORLATIX.Data.Tests
{
    public class SQLiteTests : IDisposable
    {
        private readonly string m_folder = Path.Combine(Path.GetTempPath(), "sqlite-" + Guid.NewGuid().ToString("N"));

        public SQLiteTests()
        {
            Directory.CreateDirectory(m_folder);
        }

        public void Dispose()
        {
            Directory.Delete(m_folder, true);
        }

        [Fact]
        public void CreatedDatabaseRunsCommandsAndCounts()
        {
            Assert.True(DataConnector.CreateDatabase(DatabaseType.SQLITE, m_folder, "Sites", m_folder, null, null, out Exception error), error?.ToString());
            using (var connector = new DataConnector(DatabaseType.SQLITE, m_folder, "Sites"))
            {
                Assert.True(connector.Open());
                Assert.Equal(0, connector.ExecuteCommand("CREATE TABLE SITE (ID INTEGER PRIMARY KEY, NAME NVARCHAR(50))", out error));
                Assert.Equal(1, connector.ExecuteCommand("INSERT INTO SITE (NAME) VALUES ('North')", out error));
                Assert.Equal(1, connector.ExecuteCommand("INSERT INTO SITE (NAME) VALUES ('South')", out error));
                Assert.Equal(2L, Convert.ToInt64(connector.ExecuteScalar("SELECT COUNT(*) FROM SITE", out error)));
            }
        }
    }
}
