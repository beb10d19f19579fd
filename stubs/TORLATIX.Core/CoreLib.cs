// Stand-in for CoreLib of the maker's TORLATIX.Core assembly, which is not available here.
// Written from the calls in src/: file helpers and tolerant conversions, with their extension forms.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace TORLATIX.Core
{
    public static class CoreLib
    {
        public enum ERROR_CODES
        {
            CREATE_DATABASE_ERROR = 8,
            FILEIO_ERROR = 12,
            CONNECTION_ERROR = 13
        }

        /// <summary>
        /// Full paths of the files in the folder that match the pattern, with subfolders when recursive.
        /// </summary>
        public static List<string> GetFiles(string folder, string searchPattern, bool recursive = false)
        {
            return Directory.GetFiles(folder, searchPattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList();
        }

        /// <summary>
        /// True when a file can be created in the folder.
        /// </summary>
        public static bool CheckWriteAccess(string folder)
        {
            try
            {
                string probe = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".tmp");
                File.WriteAllText(probe, string.Empty);
                File.Delete(probe);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Deletes the file; false when there was none.
        /// </summary>
        public static bool DeleteFile(string path)
        {
            if (!File.Exists(path))
            {
                return false;
            }
            File.Delete(path);
            return true;
        }

        /// <summary>
        /// Makes sure the folder exists, with its parents (every caller passes true).
        /// </summary>
        public static bool CreateDirectory(string path, bool recursive)
        {
            return Directory.CreateDirectory(path).Exists;
        }

        /// <summary>
        /// Body of a SQL date literal for the given DatabaseType code (3 = ORACLE takes its default
        /// DD-MON-YYYY form); callers put it in quotes.
        /// </summary>
        public static string ToSqlDate(this object value, int dbType = 0)
        {
            DateTime date = value is DateTime d ? d : Convert.ToDateTime(value, CultureInfo.InvariantCulture);
            if (dbType == 3)
            {
                return date.ToString("dd-MMM-yyyy", CultureInfo.InvariantCulture).ToUpperInvariant();
            }
            return date.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        public static string ToSqlDateTime(this DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The Guid as Oracle writes a RAW(16): its bytes in hex.
        /// </summary>
        public static string ToRAWString(Guid value)
        {
            return BitConverter.ToString(value.ToByteArray()).Replace("-", string.Empty);
        }

        public static DateTime ToDateTime(this string value)
        {
            return DateTime.TryParse(value, out DateTime result) ? result : DateTime.Parse(value, CultureInfo.InvariantCulture);
        }

        public static int ToInt(this object value, int defaultValue = 0)
        {
            try
            {
                return value == null || value == DBNull.Value ? defaultValue : Convert.ToInt32(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        public static long ToLong(this object value, long defaultValue = 0)
        {
            try
            {
                return value == null || value == DBNull.Value ? defaultValue : Convert.ToInt64(value, CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Writes bracketed identifiers as Oracle's quoted identifiers.
        /// </summary>
        public static string FormatOracleSQL(string sql)
        {
            return Regex.Replace(sql, @"\[([^\]]*)\]", "\"$1\"");
        }

        /// <summary>
        /// The text cut to at most maxLength characters.
        /// </summary>
        public static string ToString(string value, int maxLength)
        {
            return value.Length > maxLength ? value.Substring(0, maxLength) : value;
        }

        public static bool In(this string value, params string[] values)
        {
            return value != null && values.Contains(value);
        }

        /// <summary>
        /// A Guid, 16 bytes or text holding a Guid as a Guid; anything else gives Guid.Empty.
        /// </summary>
        public static Guid ToGuid(this object value)
        {
            if (value is Guid guid)
            {
                return guid;
            }
            if (value is byte[] bytes)
            {
                return new Guid(bytes);
            }
            return Guid.TryParse(value?.ToString(), out Guid parsed) ? parsed : Guid.Empty;
        }

        public static bool ContainsCaseLess(this string value, string part)
        {
            return value.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
