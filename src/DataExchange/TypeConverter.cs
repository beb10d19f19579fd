/*
 * Converts stored text codes to the DatabaseType and AuthenticationType enums, and converts
 * authentication types back to integer codes. Each conversion is a fixed switch with a fallback
 * value.
 */
namespace TORLATIX.Data.DataExchange
{
    public class TypeConverter
    {
        /// <summary>
        /// Matching is case-sensitive. Any other text, including null and "XML", gives Unknown.
        /// </summary>
        public static DatabaseType SetDbType(string projectType)
        {
            switch (projectType)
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
                case "WEBSVC":
                    return DatabaseType.WEBSVC;
                case "SQLITE":
                    return DatabaseType.SQLITE;
            }
            return DatabaseType.Unknown;
        }

        /// <summary>
        /// Codes "0" to "3" map to the enum values of the same number; any other string, including
        /// null, gives NONE.
        /// </summary>
        public static AuthenticationType GetAuthenticationType(string type)
        {
            switch (type)
            {
                case "0":
                    return AuthenticationType.Unknown;
                case "1":
                    return AuthenticationType.TRUSTED;
                case "2":
                    return AuthenticationType.SQLSERVER;
                case "3":
                    return AuthenticationType.SIMPLEPW;
            }
            return AuthenticationType.NONE;
        }

        /// <summary>
        /// NONE has no case here and also returns 0, so converting NONE to a number and back yields
        /// Unknown.
        /// </summary>
        public static int GetAuthenticationType(AuthenticationType type)
        {
            switch (type)
            {
                case AuthenticationType.Unknown:
                    return 0;
                case AuthenticationType.TRUSTED:
                    return 1;
                case AuthenticationType.SQLSERVER:
                    return 2;
                case AuthenticationType.SIMPLEPW:
                    return 3;
            }
            return 0;
        }
    }
}
