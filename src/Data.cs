/*
 * Gathers shared helpers of the data layer in one static class: numbered error construction,
 * conversion between DatabaseType and its text form, and small string edits on connection strings
 * and data-source names. GenerateError turns an error number into a translated message and a
 * severity. It wraps them, with any inner exception and text parameters, in a
 * TORLATIXGeneralException that callers throw, and its numbers line up with the DataError enum and
 * the DataErrors constants. AssemblyInfo supplies the assembly name that prefixes both the logged
 * function name and the exception's class path. CryptoLib and DataLib are single instances shared
 * through public static fields.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using TORLATIX.Core;
using static TORLATIX.Core.ExceptionSeverity;
using static TORLATIX.Core.Logging;
using static TORLATIX.Core.Translation;


namespace TORLATIX.Data
{

    /// <summary>
    /// Warning: this module is also used in GeoCan migration!!!
    /// </summary>
    public static partial class Data
    {

        /// <summary>
        /// Passed to every Msg call in GenerateError, together with the message key and its
        /// fallback text.
        /// </summary>
        public const string CLASS_NAME = "TORLATIX.Data.Data";

        public const int CONNECTION_TIMEOUT = 15;
        public const int COMMAND_TIMEOUT = 999;

        public static CryptoCoder CryptoLib = new CryptoCoder();


        /// <summary>
        /// Warning: this module is also used in GeoCan migration!!!
        /// </summary>
        public static TORLATIXGeneralException GenerateError(string className, string functionName, int number, Exception inner = null, params object[] textParams)
        {
            string assemblyName = AssemblyInfo[0];
            FunctionEntry(assemblyName + ".Data", "GenerateError");

            // Numbers outside 1 to 13 keep this placeholder and the unspecified severity; every
            // listed case sets SeverityError.
            string msg = "#UNSPECIFIED";
            ExceptionSeverity ser = SeverityUnspecified;
            switch (number)
            {
                case 1:
                    msg = Msg(CLASS_NAME, "ErrGeneralException", "General exception in assembly:method!");
                    ser = SeverityError;
                    break;
                case 2:
                    msg = Msg(CLASS_NAME, "ErrUnknownDatabaseType", "Unknown database type!");
                    ser = SeverityError;
                    break;
                case 3:
                    msg = Msg(CLASS_NAME, "ErrCannotAssignDataSource", "Cannot assign the data source!");
                    ser = SeverityError;
                    break;
                case 4:
                    msg = Msg(CLASS_NAME, "ErrIllegalServerOrHost", "The data source (server or service or host) cannot be empty!");
                    ser = SeverityError;
                    break;
                case 5:
                    msg = Msg(CLASS_NAME, "ErrIllegalDatabaseName", "The database name cannot be empty!");
                    ser = SeverityError;
                    break;
                case 6:
                    msg = Msg(CLASS_NAME, "ErrIllegalDataFolder", "The data source and target folder cannot be empty!");
                    ser = SeverityError;
                    break;
                case 7:
                    msg = Msg(CLASS_NAME, "ErrNotEFCapable", "This connection is not entity framework capable!");
                    ser = SeverityError;
                    break;
                case 8:
                    msg = Msg(CLASS_NAME, "ErrIllegalCommandText", "Cannot create database! Error in command text.");
                    ser = SeverityError;
                    break;
                case 9:
                    msg = Msg(CLASS_NAME, "ErrXMLFileNotFound", "XML file not found!");
                    ser = SeverityError;
                    break;
                case 10:
                    msg = Msg(CLASS_NAME, "ErrCannotLoadConnInfo", "Cannot load connection info from configuration!");
                    ser = SeverityError;
                    break;
                case 11:
                    msg = Msg(CLASS_NAME, "ErrCannotSaveConnInfo", "Cannot save connection info to configuration!");
                    ser = SeverityError;
                    break;
                case 12:
                    msg = Msg(CLASS_NAME, "ErrCannotBackupDatabase", "Cannot backup database!");
                    ser = SeverityError;
                    break;
                case 13:
                    // This case indexes textParams[0], so error 13 must be raised with at least
                    // one text parameter; ConnectionProvider passes its connection string there.
                    msg = Msg(CLASS_NAME, "ErrConnectionFails", "Connection fails for [" + textParams[0] + "]!");
                    ser = SeverityError;
                    break;
            }

            // With assembly name A and className EF.ConnectionProvider, the class path becomes
            // A.EF.ConnectionProvider. The severity is stored as the enum's integer value.
            var err = ExceptionHandling.CreateException(assemblyName + "." + className, functionName, number, msg, inner);
            err.TextParams = textParams;
            err.Severity = (int)ser;

            FunctionExit(assemblyName + ".Data", "GenerateError");
            return err;
        }

        public static string GetDbTypeDisplayByType(DatabaseType dbType)
        {
            return dbType.ToString();
        }

        public static DatabaseType GetTypeByDbTypeDisplay(string display)
        {
            // A null display makes ToUpperInvariant throw, and the empty catch turns that into
            // Unknown, as it does any text outside the ten names. Matching ignores case, so
            // "mssql" gives MSSQL.
            try
            {
                switch (display.ToUpperInvariant())
                {
                    case "MSSQL":
                        return DatabaseType.MSSQL;
                    case "SQLCE":
                        return DatabaseType.SQLCE;
                    case "ORACLE":
                        return DatabaseType.ORACLE;
                    case "IBMDB2":
                        return DatabaseType.IBMDB2;
                    case "MYSQL":
                        return DatabaseType.MYSQL;
                    case "ACC2003":
                        return DatabaseType.ACC2003;
                    case "ACC2007":
                        return DatabaseType.ACC2007;
                    case "SQLITE":
                        return DatabaseType.SQLITE;
                    case "XML":
                        return DatabaseType.XML;
                    case "WEBSVC":
                        return DatabaseType.WEBSVC;
                    default:
                        return DatabaseType.Unknown;
                }
            }
            catch { }
            return DatabaseType.Unknown;
        }

        /// <summary>
        /// Takes the trimmed text after the first case-insensitive match of key, up to the next
        /// semicolon or the end, and returns null when key is absent. Example: key "Data Source="
        /// in "Data Source=srv;Initial Catalog=db" is found at 0 and the semicolon at 15, so
        /// Substring(12, 3) gives "srv".
        /// </summary>
        public static string GetPartFromConnectionString(string connection, string key)
        {
            int index = connection.IndexOf(key, StringComparison.OrdinalIgnoreCase);
            if (index >= 0)
            {
                int index2 = connection.IndexOf(";", index + key.Length, StringComparison.OrdinalIgnoreCase);
                if (index2 < 0) index2 = connection.Length;
                return connection.Substring(index + key.Length, index2 - index - key.Length).Trim();
            }
            return null;
        }

        /// <summary>
        /// Every segment that contains key anywhere, ignoring case, becomes key + value; other
        /// segments are copied, and each ends with a semicolon. Example: "A=1;B=2" with key "B="
        /// and value "5" gives "A=1;B=5;". A key found in no segment adds nothing. A trailing
        /// semicolon yields an extra empty segment, so "A=1;" becomes "A=1;;".
        /// </summary>
        public static string SetPartFromConnectionString(string connection, string key, string value)
        {
            string par = "";
            string[] sbs = connection.Split(';'); // subs
            for (int i = 0; i < sbs.Length; i++)
            {
                if (sbs[i].IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    par = par + key + value + ";";
                }
                else
                {
                    par = par + sbs[i] + ";";
                }
            }
            return par;
        }

        /// <summary>
        /// The appended backslash guarantees at least two elements with an empty last one:
        /// "srv\inst" gives srv, inst and empty, while "srv" gives srv and empty.
        /// </summary>
        public static string[] SplitDataSource(string dataSource)
        {
            return (dataSource + @"\").Split('\\');
        }

        /// <summary>
        /// Class name used by translation mechanism
        /// </summary>
        public static Type GetType() => typeof(Data);

        /// <summary>
        /// Built anew on each read: element 0 is the assembly name, 1 its file location and 2 its
        /// version string.
        /// </summary>
        [ReadOnly(true)]
        public static string[] AssemblyInfo => new string[] { Assembly.GetExecutingAssembly().GetName().Name, Assembly.GetExecutingAssembly().Location, Assembly.GetExecutingAssembly().GetName().Version.ToString() };

        public static DataLib DataLib = new DataLib();


        /// <summary>
        /// These strings equal the DatabaseType member names, so GetTypeByDbTypeDisplay maps them
        /// to ACC2003 and ACC2007.
        /// </summary>
        public static class DatabaseTypeName
        {
            public const string ACC2003 = "ACC2003";  // Microsoft Access 2003
            public const string ACC2007 = "ACC2007";  // Microsoft Access 2007
        }
    }

}
