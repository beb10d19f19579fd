/*
 * Defines the enums and constants the data layer shares: authentication and database types,
 * connection check states, transfer operations and the error numbers handed to Data.GenerateError.
 */
namespace TORLATIX.Data
{
    ///-------------------------------------------------------
    /// <summary>
    /// Authentifizierungs-Typen für SQL-Server
    /// </summary>
    ///-------------------------------------------------------
    public enum AuthenticationType
    {
        /// <summary>
        /// Values 0 to 3 match the codes TypeConverter parses; NONE has no code and converts back
        /// to 0.
        /// </summary>
        Unknown = 0x00,
        TRUSTED = 0x01,
        SQLSERVER = 0x02,
        SIMPLEPW = 0x03,
        NONE = 0x04
    }

    ///-------------------------------------------------------
    /// <summary>
    /// Zustände der Erreichbarkeit (IsConnected())
    /// </summary>
    ///-------------------------------------------------------
    public enum CheckStateType
    {
        /// <summary>
        /// Successful is fixed at 9, so CannotConnect is 1 and CannotRead is 2.
        /// </summary>
        Unknown,
        CannotConnect,
        CannotRead,
        Successful = 9
    }

    ///-------------------------------------------------------
    /// <summary>
    /// Datenbank-Typ
    /// </summary>
    ///-------------------------------------------------------
    public enum DatabaseType
    {
        Unknown,
        MSSQL,
        SQLCE,
        ORACLE,
        IBMDB2,
        MYSQL,
        ACC2003,
        ACC2007,
        XML,
        WEBSVC,
        SQLITE
    }
    ///-------------------------------------------------------
    /// <summary>
    /// Transferoparation
    /// </summary>
    ///-------------------------------------------------------
    public enum DbDataTransferType
    {
        Unknown = 0,
        /// <summary>
        /// Default is an alias of Unknown, so both are 0.
        /// </summary>
        Default = Unknown,
        Add = 1,
        Modify = 2,
        Delete = 3
    }
    ///-------------------------------------------------------
    /// <summary>
    /// Fehlernummern für Data.GenerateError (DataConnector)
    /// </summary>
    ///-------------------------------------------------------
    public enum DataError
    {
        /// <summary>
        /// Each value matches a GenerateError case; numbers 3 and 7 to 13 have no member here.
        /// </summary>
        Exception_Occured = 1,
        Unknown_DatabaseType = 2,
        Null_DataSource = 4,
        Null_DatabaseName = 5,
        Null_DataSource_DatabasePath = 6
    }
    ///-------------------------------------------------------
    /// <summary>
    /// Fehlernummern für Data.GenerateError (ConnectionProvider)
    /// </summary>
    ///-------------------------------------------------------
    public static class DataErrors
    {
        /// <summary>
        /// These match GenerateError cases 8 and 13; ConnectionProvider raises 13 when it cannot
        /// build its connection.
        /// </summary>
        public const int CannotCreateDatabase = 8;
        public const int CannotCreateConnection = 13;
    }
}
