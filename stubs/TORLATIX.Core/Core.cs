// Stand-in for the maker's TORLATIX.Core assembly, which is not available here: logging to
// System.Diagnostics.Trace, translated texts, exceptions and error codes, and small helpers,
// each written from its calls in src/.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TORLATIX.Core
{
    public static class Core
    {
        public static CryptoCoder CryptoLib = new CryptoCoder();
    }

    public static class Logging
    {
        public static void FunctionEntry(string source, string method)
        {
            Trace.WriteLine(source + "." + method, "Entry");
        }

        public static void FunctionExit(string source, string method)
        {
            Trace.WriteLine(source + "." + method, "Exit");
        }
    }

    public static class Translation
    {
        /// <summary>
        /// No translations are loaded here, so the default text is returned with its {0}.. filled.
        /// </summary>
        public static string Msg(string className, string key, string defaultText, params object[] args)
        {
            return args.Length == 0 ? defaultText : string.Format(defaultText, args);
        }
    }

    public enum ExceptionSeverity
    {
        SeverityUnspecified,
        SeverityError
    }

    public class TORLATIXGeneralException : Exception
    {
        public TORLATIXGeneralException(string message, Exception inner) : base(message, inner)
        {
        }

        public object[] TextParams { get; set; }

        public int Severity { get; set; }
    }

    public static class ExceptionHandling
    {
        public static TORLATIXGeneralException CreateException(string className, string functionName, int number, string message, Exception inner)
        {
            var exception = new TORLATIXGeneralException(message, inner) { Source = className + "." + functionName };
            exception.Data["Number"] = number;
            return exception;
        }
    }

    public static class ErrorsBase
    {
        public enum ErrorCode
        {
            ERR_DATA_UNABLE_CREATE_DATABASE = 8,
            ERR_DATA_UNABLE_WRITE_BACKUP_FILE = 12,
            ERR_DATA_UNABLE_TO_CONFIGURE_CONNECTION = 13
        }
    }

    public static class ProgressNotification
    {
        /// <summary>
        /// Reports an error of a running job without stopping it.
        /// </summary>
        public static void ProgressException(object sender, Exception error)
        {
            Trace.WriteLine(error.Message, "Progress");
        }
    }

    /// <summary>
    /// Encrypts with AES under a key of its own, and decrypts what it wrote; the IV leads the
    /// Base64 text.
    /// </summary>
    public class CryptoCoder
    {
        private static readonly byte[] Key = new Rfc2898DeriveBytes("TORLATIX.Core.CryptoCoder", Encoding.UTF8.GetBytes("CryptoCoder"), 1000).GetBytes(32);

        public string EncryptString(string plain)
        {
            using (Aes aes = Aes.Create())
            using (ICryptoTransform encryptor = aes.CreateEncryptor(Key, aes.IV))
            {
                byte[] data = Encoding.UTF8.GetBytes(plain);
                return Convert.ToBase64String(aes.IV.Concat(encryptor.TransformFinalBlock(data, 0, data.Length)).ToArray());
            }
        }

        public string DecryptString(string encrypted)
        {
            byte[] data = Convert.FromBase64String(encrypted);
            using (Aes aes = Aes.Create())
            using (ICryptoTransform decryptor = aes.CreateDecryptor(Key, data.Take(16).ToArray()))
            {
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(data, 16, data.Length - 16));
            }
        }
    }

    public class AdvancedItem
    {
        public AdvancedItem(string[] texts, string key, int iconTag = 0, object tag = null, object parent = null)
        {
            Texts = texts;
            Key = key;
        }

        public string[] Texts { get; }

        public string Key { get; }
    }

    /// <summary>
    /// Writes a text file.
    /// </summary>
    public class BaseReaderWriter
    {
        private StreamWriter m_writer;

        public void OpenWriter(string fileName, bool append)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(fileName)));
            m_writer = new StreamWriter(fileName, append);
        }

        public void WriteText(string text)
        {
            m_writer.Write(text);
        }

        public void WriteNewLine()
        {
            m_writer.WriteLine();
        }

        public void Close()
        {
            m_writer?.Close();
            m_writer = null;
        }
    }
}

namespace TORLATIX.Core.Logs
{
    public enum VXComponent
    {
        COMPONENT_DATA_MANAGER
    }

    public class Logger
    {
        private readonly string m_category;

        private Logger(string category)
        {
            m_category = category;
        }

        public static Logger Get(string name, VXComponent component)
        {
            return new Logger(component + "." + name);
        }

        public void Info(string text) => Trace.TraceInformation(m_category + ": " + text);

        public void Warning(string text) => Trace.TraceWarning(m_category + ": " + text);

        public void Error(string text) => Trace.TraceError(m_category + ": " + text);

        public void Exception(Exception ex, string text) => Trace.TraceError(m_category + ": " + text + ex);
    }
}

namespace TORLATIX.Core.LOGIC
{
    public static class V9FileStructure
    {
        /// <summary>
        /// The name with every character that a Windows file name cannot hold replaced by "_".
        /// </summary>
        public static string GetValidFileName(string name)
        {
            char[] invalid = "<>:\"/\\|?*".ToCharArray();
            return new string(name.Select(c => c < ' ' || invalid.Contains(c) ? '_' : c).ToArray());
        }
    }
}
