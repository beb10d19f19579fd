/*
 * Wraps several database engines (SQL Server, SQL Server Compact, Oracle, Access through OLE DB,
 * SQLite, XML and a web service) behind one connector, and m_databaseType decides its behaviour. A
 * constructor does one of three things: it builds an engine-specific provider from settings or a
 * connection string, it derives a child connector over an Entity Framework provider from a parent
 * connector, or it adopts an existing DbConnection. Most instance methods then forward to
 * m_provider and return false, 0, null or an empty list when there is none. The connection is
 * taken from the provider on first use and cached in m_connection until Close forgets it. Static
 * methods create, drop or rename databases without an instance, and browse methods build an
 * engine-specific browser on each call.
 */
using TORLATIX.Core;
using TORLATIX.Core.Logs;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.OleDb;
using System.Data.SqlClient;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using Oracle.DataAccess.Client;
using System.Data.SQLite;

namespace TORLATIX.Data
{
    /// <summary>
    /// The component model is given ToString as the default property name; ToString below returns
    /// the provider's connection string, or null without a provider.
    /// </summary>
    [DefaultPropertyAttribute("ToString")]
    public class DataConnector : IConnector, IDisposable
    {
        #region Static methods
        /// <summary>
        /// Opens a short-lived connector for connInfo, runs one command and disposes the connector
        /// again. It returns true only when Open succeeds and the command reports no error. The
        /// affected-row count is discarded, so a command that touches zero rows still returns true.
        /// </summary>
        public static bool ExecuteCommand(ConnectionInfo connInfo, string command)
        {
            bool ret = false;
            using (DataConnector connector = new DataConnector(connInfo))
            {
                if (connector.Open())
                {
                    Exception error;
                    connector.ExecuteCommand(command, out error);
                    ret = (error == null);
                }
            }
            return ret;
        }
        /// <summary>
        /// Hands the transfer collection to the provider. With no provider, for instance after
        /// Dispose or after an unrecognised connection-string type, it returns false.
        /// </summary>
        public bool Proceed(DbDataTransferCollection col)
        {
            if (m_provider == null)
            {
                return false;
            }

            return m_provider.Proceed(col);
        }
        #endregion


        #region Private methods

        /// <summary>
        /// Builds the engine provider from individual settings. The type is first corrected by
        /// CheckForUnknownOrMismatchDbType, and the corrected value is both stored and switched on.
        /// An empty dataSource throws before any type check. A type with no case throws
        /// Unknown_DatabaseType; this includes Unknown that was not corrected to SQLite.
        /// </summary>
        private void Init(DatabaseType dbType, string dataSource, string database, string userName, string password, bool integratedSecurity, bool isEncrypted, string options)
        {
            if (string.IsNullOrEmpty(dataSource))
            {
                throw Data.GenerateError("DataConnector", "Init", (int)DataError.Null_DataSource);
            }
            dbType = CheckForUnknownOrMismatchDbType(dbType, database);
            m_databaseType = dbType;
            switch (dbType)
            {
            case DatabaseType.MSSQL:
                m_provider = new MSSQL.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, options);
                break;
            case DatabaseType.SQLCE:
                // An empty options string is passed on as null, so the SQLCE provider sees null
                // for both null and "".
                if (string.IsNullOrEmpty(options))
                {
                    m_provider = new SQLCE.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, null);
                }
                else
                {
                    m_provider = new SQLCE.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, options);
                }
                break;
            case DatabaseType.ORACLE:
                m_provider = new ORACLE.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, options);
                break;
            case DatabaseType.ACC2003:
                // For Access 2003 a non-empty options string replaces the "ACC2003" tag given to
                // the OLE DB provider. Access 2007 always gets "ACC2007" and ignores options.
                if (string.IsNullOrEmpty(options))
                {
                    m_provider = new OLEDB.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, "ACC2003");
                }
                else
                {
                    m_provider = new OLEDB.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, options);
                }
                break;
            case DatabaseType.ACC2007:
                m_provider = new OLEDB.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, "ACC2007");
                break;
            case DatabaseType.SQLITE:
                //prepend a backslash if necessary
                if (dataSource.StartsWith(@"\") && !dataSource.StartsWith(@"\\"))
                {
                    // Example: "\server\share\db" becomes "\\server\share\db". A path that already
                    // starts with two backslashes, or with a drive letter, is left unchanged.
                    dataSource = @"\" + dataSource;
                }
                // As with SQLCE, empty options reach the SQLite provider as null.
                if (string.IsNullOrEmpty(options))
                {
                    m_provider = new SQLITE.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, null);
                }
                else
                {
                    m_provider = new SQLITE.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, options);
                }
                break;
            case DatabaseType.XML:
                m_provider = new XML.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, options);
                break;
            case DatabaseType.WEBSVC:
                m_provider = new WEBSVC.ConnectionProvider(dataSource, database, userName, password, integratedSecurity, isEncrypted, options);
                break;
            default:
                throw Data.GenerateError("DataConnector", "Init", (int)DataError.Unknown_DatabaseType);
            }
        }
        /// <summary>
        /// Only MSSQL and SQLite get a provider on this path. Any other type is stored as Unknown
        /// and m_provider stays null, so the forwarding methods return their defaults and the
        /// browse methods find no browser.
        /// </summary>
        private void Init(DatabaseType dbType, string connectionString)
        {
            m_databaseType = dbType;
            switch (dbType)
            {
            case DatabaseType.MSSQL:
                m_provider = new MSSQL.ConnectionProvider(connectionString);
                break;
            case DatabaseType.SQLITE:
                m_provider = new SQLITE.ConnectionProvider(connectionString);
                break;
            default:
                m_databaseType = DatabaseType.Unknown;
                break;
            }
        }
        /// <summary>
        /// Returns the type to use, correcting only toward SQLite. Unknown with "plant.DB3" gives
        /// ".db3" after ToLower and becomes SQLITE. SQLCE with "plant.db3" also becomes SQLITE,
        /// while SQLCE with "plant.sdf" stays SQLCE. Every other type comes back unchanged,
        /// whatever the file name.
        /// </summary>
        private DatabaseType CheckForUnknownOrMismatchDbType(DatabaseType dbType, string database)
        {
            DatabaseType dbTyp = dbType;
            if (dbType == DatabaseType.Unknown)
            {
                // When the type is Unknown, a null database passes through Path.GetExtension as
                // null and stays Unknown.
                if( Path.GetExtension(database)?.ToLower() == ".db3")
                {
                    dbTyp = DatabaseType.SQLITE; // The default DB extension for SQLITE is: .db3
                }
            }
            else if (dbType == DatabaseType.SQLCE)
            {
                // The emptiness check keeps this branch from calling ToLower on the null that
                // Path.GetExtension returns for a null name.
                if (!string.IsNullOrEmpty(database))
                {
                    if (Path.GetExtension(database).ToLower() == ".db3")
                    {
                        dbTyp = DatabaseType.SQLITE;
                    }
                }
            }
            return dbTyp;
        }

        #endregion


        #region Constructors

        /// <summary>
        /// Main constructor
        /// </summary>
        public DataConnector(DatabaseType dbType, string dataSource, string database, string userName = null, string password = null, bool integratedSecurity = false, bool isEncrypted = false, string options = null)
        {
            // All validation and provider creation happen in Init, so an empty dataSource or an
            // unsupported type throws out of the constructor.
            Init(dbType, dataSource, database, userName, password, integratedSecurity, isEncrypted, options);
        }

        /// <summary>
        /// A constructor for an internal metadata resource name.
        /// </summary>
        /// <param name="connector">The 'parent' connector</param>
        /// <param name="resourceName">The complete metadata resource name</param>
        public DataConnector(DataConnector connector, string resourceName, bool useMetadataWorkspace = true)
        {
            // The parent is kept so that TryConnect checks through the parent's provider and
            // Dispose can tell a shared provider from an owned one.
            m_connector = connector;
            m_databaseType = connector.GetDatabaseType();
            // m_useMetadataWorkspace is a static field. This assignment therefore also changes
            // what the static UseMetadataWorkspace property returns for every caller, and it is
            // the value later child connectors see if they pass the default.
            m_useMetadataWorkspace = useMetadataWorkspace;

            if (m_databaseType == DatabaseType.WEBSVC)
            {
                // Web service connectors share the parent's provider object instead of wrapping it
                // in EF. Disposing this child leaves that provider to the parent.
                m_provider = connector.m_provider;
            }
            else
            {
                // The display string for the type names the folder under MetaResourcePath that
                // holds this engine's model files.
                string dbTypeStr = Data.GetDbTypeDisplayByType(m_databaseType);
                string ext = null;
                // Only an Oracle parent whose provider reports MultiDB gets a different storage
                // model. The conceptual and mapping files are the same either way.
                if (m_databaseType == DatabaseType.ORACLE)
                {
                    // Multi DB
                    if (connector.m_provider.Information.MultiDB)
                    {
                        ext = ".MultiDB";
                    }
                }
                // Example: with MetaResourcePath "Meta", a display string "X" and resourceName
                // "Model", a MultiDB Oracle parent yields
                // Meta\X\Model.csdl|Meta\X\Model.MultiDB.ssdl|Meta\X\Model.msl. Otherwise ext is
                // null and the middle part is Meta\X\Model.ssdl.
                string resources = "";
                resources += Path.Combine(m_metaResourcePath, dbTypeStr, resourceName + ".csdl") + "|";
                resources += Path.Combine(m_metaResourcePath, dbTypeStr, resourceName + ext + ".ssdl") + "|";
                resources += Path.Combine(m_metaResourcePath, dbTypeStr, resourceName + ".msl");
                // Without a parent provider no EF provider is created and m_provider stays null.
                // The flag decides whether the EF provider receives the whole parent connector or
                // only the parent's provider.
                if (connector.m_provider != null)
                {
                    if (m_useMetadataWorkspace)
                    {
                        m_provider = new EF.ConnectionProvider(connector, resources);
                    }
                    else
                    {
                        m_provider = new EF.ConnectionProvider(connector.m_provider, resources);
                    }
                }
            }
        }
        public DataConnector(ConnectionInfo info)
        {
            // Unpacks ConnectionInfo into the settings path of Init, so its DatabaseName goes
            // through the same .db3 type correction and its DataSource must be non-empty.
            Init(info.DatabaseType, info.DataSource, info.DatabaseName, info.UserName, info.Password, info.IntegratedSecurity, info.Encrypted, info.Options);
        }
        public DataConnector(DatabaseType databaseType, string connectionString)
        {
            // Connection-string path; only MSSQL and SQLite yield a working connector.
            Init(databaseType, connectionString);
        }
        public DataConnector(DbConnection connection)
        {
            // Adopts an existing connection and creates no provider, so m_provider stays null.
            // Open and Close act on this connection directly. After Close the instance no longer
            // holds it and has no provider to fetch another from, so a later Open returns false.
            m_connection = connection;

            // For an EntityConnection the engine is read from the store connection it wraps, for
            // any other DbConnection from the connection itself.
            DbConnection store = (connection as EntityConnection)?.StoreConnection ?? connection;
            // Type matching is exact, so a subclass of one of these connection types is classed as
            // Unknown.
            if (store.GetType().Equals(typeof(SqlConnection)))
            {
                m_databaseType = DatabaseType.MSSQL;
            }
            else if (store.GetType().Equals(typeof(OracleConnection)))
            {
                m_databaseType = DatabaseType.ORACLE;
            }
            else if (store.GetType().Equals(typeof(SqlCeConnection)))
            {
                m_databaseType = DatabaseType.SQLCE;
            }
            else if (store.GetType().Equals(typeof(SQLiteConnection)))
            {
                m_databaseType = DatabaseType.SQLITE;
            }
            else
            {
                m_databaseType = DatabaseType.Unknown;
            }
        }

        #endregion


        public void Dispose()
        {
            // Only the provider is disposed, and not one shared with the parent connector. A
            // connection passed to the DbConnection constructor stays owned by the caller.
            if (m_provider != null && (m_connector == null || m_provider != m_connector.m_provider))
            {
                m_provider.Dispose();
            }
            // Clearing the field makes a second Dispose do nothing and turns every later forwarded
            // call into its default result.
            m_provider = null;
        }


        #region Public methods
        /// <summary>
        /// Takes the provider's connection on first use and caches it in m_connection, and opens it
        /// only if it isn't already open. A missing connection returns false. Any exception from
        /// fetching or opening is swallowed and also returns false, so the cause is not passed on.
        /// </summary>
        public bool Open()
        {
            try
            {
                if ((m_connection == null) && (m_provider != null))
                {
                    m_connection = m_provider.Connection;
                }
                if (m_connection != null)
                {
                    if (m_connection.State != ConnectionState.Open)
                    {
                        m_connection.Open();
                    }
                    return (m_connection.State == ConnectionState.Open);
                }
            }
            catch (Exception)
            {
                // ignore
            }
            return false;
        }
        /// <summary>
        /// Closes the connection only if it is open, then forgets it either way. The next Open or
        /// Connection read therefore fetches the connection again from the provider.
        /// </summary>
        public void Close()
        {
            if (m_connection != null)
            {
                if (m_connection.State == ConnectionState.Open)
                {
                    m_connection.Close();
                }
                m_connection = null;
            }
        }
        public int Save()
        {
            // Saves the pending changes of the entity context; without a context nothing is saved.
            return Context?.SaveChanges() ?? 0;
        }
        /// <summary>
        /// Notes whether the connection is open, closes it and resets the provider before switching
        /// databases, then reopens only if it was open before. If the connection was never fetched,
        /// Reset is skipped and only ChangeDatabase runs. Without a provider the call does nothing.
        /// </summary>
        public void ChangeDatabase(string database)
        {
            if (m_provider != null)
            {
                bool reopen = false;
                if (m_connection != null)
                {
                    reopen = m_connection.State == ConnectionState.Open;
                    Close();
                    m_provider.Reset();
                }
                m_provider.ChangeDatabase(database);
                if (reopen)
                {
                    Open();
                }
            }
        }
        /// <summary>
        /// Follows the same close, reset, change and reopen sequence as ChangeDatabase, applied to
        /// the credentials.
        /// </summary>
        public void ChangeUserPassword(string userName, string password)
        {
            if (m_provider != null)
            {
                bool reopen = false;
                if (m_connection != null)
                {
                    reopen = m_connection.State == ConnectionState.Open;
                    Close();
                    m_provider.Reset();
                }
                m_provider.ChangeUserPassword(userName, password);
                if (reopen)
                {
                    Open();
                }
            }
        }
        /// <summary>
        /// A child connector checks through its parent's provider, any other connector through its
        /// own. The result is that provider's CheckState after CheckConnection, or Unknown when
        /// there is no provider.
        /// </summary>
        public virtual CheckStateType TryConnect(bool inTheBackground = false, int timeoutSeconds = 5, bool showProgress = false, int providerTimeout = 0)
        {
            BaseProvider provider = (m_connector == null ? m_provider : m_connector.m_provider);
            if (provider != null)
            {
                // providerTimeout is always written first; for a SqlClient provider a non-positive
                // value is then replaced by timeoutSeconds. Example: the defaults (5, 0) give
                // SqlClient a timeout of 5 and leave every other provider at 0, and a
                // providerTimeout of 10 stays 10 everywhere.
                provider.ProviderTimeout = providerTimeout;
                if ((provider.ProviderName?.Contains("SqlClient") ?? false) && provider.ProviderTimeout <= 0 && timeoutSeconds > 0)
                {
                    provider.ProviderTimeout = timeoutSeconds;
                }
                provider.CheckConnection();
                return provider.CheckState;
            }
            return CheckStateType.Unknown;
        }
        #endregion


        #region Static methods - Database operations

        /// <summary>
        /// Creates a database without needing an instance. An empty databaseName throws straight to
        /// the caller. An empty dataSource or onFolder is only logged at this point, and each
        /// engine then checks its own needs inside the switch. MSSQL and Oracle require dataSource,
        /// while the file-based engines accept either dataSource or onFolder.
        /// </summary>
        public static bool CreateDatabase(DatabaseType dbType, string dataSource, string databaseName, string onFolder, string userName, string password, out Exception error)
        {
            string source = Data.AssemblyInfo[0] + ".DataConnector";
            
            Logging.FunctionEntry(source, "CreateDatabase");
            
            Logger logger = Logger.Get("DataConnector", VXComponent.COMPONENT_DATA_MANAGER);
            
            error = null;
            logger.Info(string.Format("Creating database named '{0}' of type '{1}'", databaseName, dbType));

            if (string.IsNullOrEmpty(databaseName))
            {
                logger.Error("The database name is empty!");
                throw Data.GenerateError("DataConnector", "CreateDatabase", (int)DataError.Null_DatabaseName);
            }
            if (string.IsNullOrEmpty(dataSource))
            {
                logger.Error("DataSource is null or empty!");
            }
            if(string.IsNullOrEmpty(onFolder))
            {
                logger.Warning("OnFolder is null or empty!");
            }            
            try
            {
                // Anything thrown inside the switch, including the per-engine argument errors, is
                // caught below. Example: MSSQL with an empty dataSource throws Null_DataSource,
                // which becomes a false result with that exception in error.
                switch (dbType)
                {
                    case DatabaseType.MSSQL:
                        if (string.IsNullOrEmpty(dataSource))
                        {
                            throw Data.GenerateError("DataConnector", "CreateDatabase", (int)DataError.Null_DataSource);
                        }
                        return MSSQL.ConnectionProvider.CreateDatabase(dataSource, databaseName, onFolder, userName, password, out error);

                    case DatabaseType.SQLCE:
                        if (string.IsNullOrEmpty(dataSource) && string.IsNullOrEmpty(onFolder))
                        {
                            throw Data.GenerateError("DataConnector", "CreateDatabase", (int)DataError.Null_DataSource_DatabasePath);
                        }
                        return SQLCE.ConnectionProvider.CreateDatabase(dataSource, databaseName, onFolder, userName, password, out error);

                    case DatabaseType.ORACLE:
                        if (string.IsNullOrEmpty(dataSource))
                        {
                            throw Data.GenerateError("DataConnector", "CreateDatabase", (int)DataError.Null_DataSource);
                        }
                        return ORACLE.ConnectionProvider.CreateDatabase(dataSource, databaseName, onFolder, userName, password, out error);

                    case DatabaseType.ACC2003:
                        if (string.IsNullOrEmpty(dataSource) && string.IsNullOrEmpty(onFolder))
                        {
                            throw Data.GenerateError("DataConnector", "CreateDatabase", (int)DataError.Null_DataSource);
                        }
                        return OLEDB.ConnectionProvider.CreateDatabase(dataSource, databaseName, onFolder, userName, password, "ACC2003", out error);

                    case DatabaseType.ACC2007:
                        if (string.IsNullOrEmpty(dataSource) && string.IsNullOrEmpty(onFolder))
                        {
                            throw Data.GenerateError("DataConnector", "CreateDatabase", (int)DataError.Null_DataSource);
                        }
                        return OLEDB.ConnectionProvider.CreateDatabase(dataSource, databaseName, onFolder, userName, password, "ACC2007", out error);

                    case DatabaseType.SQLITE:
                        if (string.IsNullOrEmpty(dataSource) && string.IsNullOrEmpty(onFolder))
                        {
                            throw Data.GenerateError("DataConnector", "CreateDatabase", (int)DataError.Null_DataSource_DatabasePath);
                        }
                        return SQLITE.ConnectionProvider.CreateDatabase(dataSource, databaseName, onFolder, userName, password, out error);
                    case DatabaseType.XML:
                        if (string.IsNullOrEmpty(dataSource) && string.IsNullOrEmpty(onFolder))
                        {
                            throw Data.GenerateError("DataConnector", "CreateDatabase", (int)DataError.Null_DataSource);
                        }
                        return XML.ConnectionProvider.CreateDatabase(dataSource, databaseName, onFolder, userName, password, out error);

                    // Types without a case here, such as WEBSVC or Unknown, end in this default,
                    // are logged and come back as false with error set.
                    default:
                        logger.Error("DbType not recognized. DbType: " + dbType);
                        throw Data.GenerateError("DataConnector", "CreateDatabase", (int)DataError.Unknown_DatabaseType);
                }
            }
            catch (Exception ex)
            {
                // The caller sees the failure only through the false result and the exception
                // placed in error; the exception is also logged.
                error = ex;
                logger.Exception(ex, "");
                Data.GenerateError(source, "CreateDatabase", (int)DataError.Exception_Occured, ex);
                
            }
            finally
            {
                Logging.FunctionExit(source, "CreateDatabase");
            }
            return false;
        }
        /// <summary>
        /// Follows the pattern of CreateDatabase without the folder argument or the logger. An
        /// empty name throws to the caller. Every engine requires dataSource, and any exception
        /// inside the switch ends as false with error set.
        /// </summary>
        public static bool DropDatabase(DatabaseType dbType, string dataSource, string databaseName, string userName, string password, out Exception error)
        {
            string source = Data.AssemblyInfo[0] + ".DataConnector";
            
            Logging.FunctionEntry(source, "DropDatabase");

            error = null;
            if (string.IsNullOrEmpty(databaseName))
            {
                throw Data.GenerateError("DataConnector", "DropDatabase", (int)DataError.Null_DatabaseName);
            }
            try
            {
                switch (dbType)
                {
                    case DatabaseType.MSSQL:
                        if (string.IsNullOrEmpty(dataSource))
                        {
                            throw Data.GenerateError("DataConnector", "DropDatabase", (int)DataError.Null_DataSource);
                        }
                        return MSSQL.ConnectionProvider.DropDatabase(dataSource, databaseName, userName, password, out error);

                    case DatabaseType.SQLCE:
                        if (string.IsNullOrEmpty(dataSource))
                        {
                            throw Data.GenerateError("DataConnector", "DropDatabase", (int)DataError.Null_DataSource);
                        }
                        return SQLCE.ConnectionProvider.DropDatabase(dataSource, databaseName, userName, password, out error);

                    case DatabaseType.ORACLE:
                        if (string.IsNullOrEmpty(dataSource))
                        {
                            throw Data.GenerateError("DataConnector", "DropDatabase", (int)DataError.Null_DataSource);
                        }
                        return ORACLE.ConnectionProvider.DropDatabase(dataSource, databaseName, userName, password, out error);

                    // Both Access versions share one OLE DB drop call and pass no version tag.
                    case DatabaseType.ACC2003:
                    case DatabaseType.ACC2007:
                        if (string.IsNullOrEmpty(dataSource))
                        {
                            throw Data.GenerateError("DataConnector", "DropDatabase", (int)DataError.Null_DataSource);
                        }
                        return OLEDB.ConnectionProvider.DropDatabase(dataSource, databaseName, userName, password, out error);

                    case DatabaseType.SQLITE:
                        if (string.IsNullOrEmpty(dataSource))
                        {
                            throw Data.GenerateError("DataConnector", "DropDatabase", (int)DataError.Null_DataSource);
                        }
                        return SQLITE.ConnectionProvider.DropDatabase(dataSource, databaseName, userName, password, out error);
                    case DatabaseType.XML:
                        if (string.IsNullOrEmpty(dataSource))
                        {
                            throw Data.GenerateError("DataConnector", "DropDatabase", (int)DataError.Null_DataSource);
                        }
                        return XML.ConnectionProvider.DropDatabase(dataSource, databaseName, userName, password, out error);

                    default:
                        throw Data.GenerateError("DataConnector", "DropDatabase", (int)DataError.Unknown_DatabaseType);
                }
            }
            catch (Exception ex)
            {
                error =  ex;
                Data.GenerateError(source, "DropDatabase", (int)DataError.Exception_Occured, ex);
              }
            finally
            {
                Logging.FunctionExit(source, "DropDatabase");
            }
            return false;
        }
        /// <summary>
        /// Both names must be non-empty or the method throws before the try block. Each engine
        /// requires dataSource and hands over to its provider's static rename. Failures inside the
        /// switch come back as false with error set, and unsupported types such as WEBSVC take the
        /// same route.
        /// </summary>
        public static bool RenameDatabase(DatabaseType dbType, string dataSource, string oldName, string newName, string userName, string password, out Exception error)
        {
            string source = Data.AssemblyInfo[0] + ".DataConnector";
            
            Logging.FunctionEntry(source, "RenameDatabase");
            
            error = null;
            if (string.IsNullOrEmpty(oldName)) { throw Data.GenerateError("DataConnector", "RenameDatabase", (int)DataError.Null_DatabaseName); }
            if (string.IsNullOrEmpty(newName)) { throw Data.GenerateError("DataConnector", "RenameDatabase", (int)DataError.Null_DatabaseName); }

            try
            {
                switch (dbType)
                {
                    case DatabaseType.MSSQL:
                        if (string.IsNullOrEmpty(dataSource)) { throw Data.GenerateError("DataConnector", "RenameDatabase", (int)DataError.Null_DataSource); }
                        return MSSQL.ConnectionProvider.RenameDatabase(dataSource, oldName, newName, userName, password, out error);
                    case DatabaseType.SQLCE:
                        if (string.IsNullOrEmpty(dataSource)) { throw Data.GenerateError("DataConnector", "RenameDatabase", (int)DataError.Null_DataSource); }
                        return SQLCE.ConnectionProvider.RenameDatabase(dataSource, oldName, newName, userName, password, out error);
                    case DatabaseType.ORACLE:
                        if (string.IsNullOrEmpty(dataSource)) { throw Data.GenerateError("DataConnector", "RenameDatabase", (int)DataError.Null_DataSource); }
                        return ORACLE.ConnectionProvider.RenameDatabase(dataSource, oldName, newName, userName, password, out error);
                    case DatabaseType.ACC2003:
                    case DatabaseType.ACC2007:
                        if (string.IsNullOrEmpty(dataSource)) { throw Data.GenerateError("DataConnector", "RenameDatabase", (int)DataError.Null_DataSource); }
                        return OLEDB.ConnectionProvider.RenameDatabase(dataSource, oldName, newName, userName, password, out error);
                    case DatabaseType.SQLITE:
                        if (string.IsNullOrEmpty(dataSource)) { throw Data.GenerateError("DataConnector", "RenameDatabase", (int)DataError.Null_DataSource); }
                        return SQLITE.ConnectionProvider.RenameDatabase(dataSource, oldName, newName, userName, password, out error);
                    case DatabaseType.XML:
                        if (string.IsNullOrEmpty(dataSource)) { throw Data.GenerateError("DataConnector", "RenameDatabase", (int)DataError.Null_DataSource); }
                        return XML.ConnectionProvider.RenameDatabase(dataSource, oldName, newName, userName, password, out error);

                    default:
                        throw Data.GenerateError("DataConnector", "RenameDatabase", (int)DataError.Unknown_DatabaseType);
                }
            }
            catch (Exception ex)
            {
                error = ex;
                Data.GenerateError(source, "RenameDatabase", (int)DataError.Exception_Occured, ex);
            }
            finally
            {
                Logging.FunctionExit(source, "RenameDatabase");
            }
            return false;
        }
        #endregion


        #region Public methods
        public object ExecuteScalar(string query, out Exception error)
        {
            // error is reset first, so with no provider the caller gets null and no error rather
            // than an exception.
            error = null;
            if (m_provider != null)
            {
                return m_provider.ExecuteScalar(query, out error);
            }
            return null;
        }
        public int ExecuteCommand(string command, out Exception error)
        {
            // With no provider the result is 0 and error stays null, the same as a command that
            // affected nothing.
            error = null;
            if (m_provider != null)
            {
                return m_provider.ExecuteCommand(command, out error);
            }
            return 0;
        }
        public bool BackupTo(string filePath, string description, out Exception error)
        {
            error = null;
            // A null or empty description is replaced with a fixed default text before the backup
            // runs.
            if(string.IsNullOrEmpty(description)) { description = "WinCan VX Backup"; }
            if (m_provider != null)
            {
                return m_provider.BackupTo(filePath, description, out error);
            }
            return false;
        }
        public string FileLocation(string database, out Exception error)
        {
            // Returns the provider's answer for the named database, or null with no error when
            // there is no provider.
            error = null;
            if (m_provider != null)
            {
                return m_provider.FileLocation(database, out error);
            }
            return null;
        }

        /// <summary>
        /// Only the file-based engines have a file to change; server and web-service types are
        /// skipped. The path joins the provider's data source and database name, so DataSource
        /// C:\Data and DatabaseName plant.db3 give C:\Data\plant.db3. InformationEx is used rather
        /// than Information, so no connection check runs. A missing file is left alone, and any
        /// error, including one from a missing provider, is swallowed.
        /// </summary>
        public void MakeReadWrite()
        {
            // are we dealing with files?
            if (m_databaseType == DatabaseType.SQLCE
                || m_databaseType == DatabaseType.SQLITE
                || m_databaseType == DatabaseType.XML
                || m_databaseType == DatabaseType.ACC2003
                || m_databaseType == DatabaseType.ACC2007)
            {
                try
                {
                    string path = Path.Combine(InformationEx.DataSource, InformationEx.DatabaseName);
                    if (File.Exists(path))
                    {
                        FileAttributes atts = File.GetAttributes(path);
                        // Remove ReadOnly
                        atts &= ~FileAttributes.ReadOnly;
                        // Only the ReadOnly bit is cleared; all other attributes are written back
                        // unchanged.
                        File.SetAttributes(path, atts);
                    }
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }
        /// <summary>
        /// Uses the same type filter, path and error handling as MakeReadWrite, but sets the
        /// ReadOnly bit and keeps the other attributes.
        /// </summary>
        public void MakeReadOnly()
        {
            // are we dealing with files?
            if (m_databaseType == DatabaseType.SQLCE
                || m_databaseType == DatabaseType.SQLITE
                || m_databaseType == DatabaseType.XML
                || m_databaseType == DatabaseType.ACC2003
                || m_databaseType == DatabaseType.ACC2007)
            {
                try
                {
                    string path = Path.Combine(InformationEx.DataSource, InformationEx.DatabaseName);
                    if (File.Exists(path))
                    {
                        FileAttributes atts = File.GetAttributes(path);
                        // Add ReadOnly
                        atts |= FileAttributes.ReadOnly;
                        File.SetAttributes(path, atts);
                    }
                }
                catch (Exception)
                {
                    // ignore
                }
            }
        }
        /// <summary>
        /// Forwards the version stamp to the provider; false with a null error when there is no
        /// provider.
        /// </summary>
        public bool UpdateVersion(string versionTable, Guid versionKey, string updateVersion, DateTime updateDateTime, out Exception error)
        {
            error = null;
            if (m_provider != null)
            {
                return m_provider.UpdateVersion(versionTable, versionKey, updateVersion, updateDateTime, out error);
            }
            return false;
        }

        /// <summary>
        /// Returns false without a provider, which is the same answer as an update that is not
        /// logged.
        /// </summary>
        public bool ExistSqlUpdate(string logTable, Guid logTag)
        {
            if (m_provider != null)
            {
                return m_provider.ExistSqlUpdate(logTable, logTag);
            }
            return false;
        }
        /// <summary>
        /// Forwards the log entry to the provider; false when there is none.
        /// </summary>
        public bool CloseSqlUpdate(string logTable, Guid logTag, string logKey, string logDescr, string logVersion, string logSql)
        {
            if (m_provider != null)
            {
                return m_provider.CloseSqlUpdate(logTable, logTag, logKey, logDescr, logVersion, logSql);
            }
            return false;
        }

        #endregion


        #region Browse
        /// <summary>
        /// Appends the engine's default file extension when it is missing, then compares the name
        /// case-insensitively against the browsed names. Example: SQLite "Plant" becomes
        /// "Plant.db3" and matches a browsed "PLANT.DB3", while "Plant.DB3" is kept as is because
        /// EndsWith ignores case. MSSQL and Oracle names are compared as given. The result is false
        /// when the type has no browser.
        /// </summary>
        public bool Exists(string database)
        {
            string db = database;
            if (m_databaseType == DatabaseType.SQLCE && !db.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase))
            {
                db += ".sdf";
            }
            else if (m_databaseType == DatabaseType.ACC2003 && !db.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
            {
                db += ".mdb";
            }
            else if (m_databaseType == DatabaseType.ACC2007 && !db.EndsWith(".accdb", StringComparison.OrdinalIgnoreCase))
            {
                db += ".accdb";
            }
            else if (m_databaseType == DatabaseType.SQLITE && !db.EndsWith(".db3", StringComparison.OrdinalIgnoreCase))
            {
                db += ".db3";
            }
            else if (m_databaseType == DatabaseType.XML && !db.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
            {
                db += ".xml";
            }
            List<BrowserInfo> infos = BrowseDatabases();
            if (infos != null)
            {
                foreach (BrowserInfo info in infos)
                {
                    if (info.DatabaseName.ToUpperInvariant() == db.ToUpperInvariant())
                    {
                        return true;
                    }
                }
            }
            return false;
        }
        /// <summary>
        /// Returns null, not an empty list, when the type has no browser, which is the case for
        /// WEBSVC and Unknown.
        /// </summary>
        public List<BrowserInfo> BrowseDatabases()
        {
            BaseBrowser browser = GetDatabaseServerBrowser();
            if (browser != null)
            {
                return browser.BrowseDatabases(this);
            }
            return null;
        }

        /// <summary>
        /// WEBSVC and Unknown never get a browser, and sql_only also leaves out the Access and XML
        /// browsers. A new browser is built on each call and is given this connector to work
        /// through.
        /// </summary>
        private BaseBrowser GetDatabaseServerBrowser(bool sql_only = false)
        {
            switch (m_databaseType)
            {
                case DatabaseType.MSSQL: return new MSSQL.ServerBrowser();
                case DatabaseType.ORACLE: return new ORACLE.ServerBrowser();
                case DatabaseType.SQLCE: return new SQLCE.ServerBrowser();
                case DatabaseType.SQLITE: return new SQLITE.ServerBrowser();
                case DatabaseType.ACC2003:
                case DatabaseType.ACC2007:
                    if (!sql_only)
                    {
                        return new OLEDB.ServerBrowser();
                    }
                    break;
                case DatabaseType.XML:
                    if (!sql_only)
                    {
                        return new XML.ServerBrowser();
                    }
                    break;
                default:
                    break;
            }
            return null;
        }

        /// <summary>
        /// Because sql_only is set, Access and XML connectors return null here even though
        /// BrowseDatabases works for them.
        /// </summary>
        public List<AdvancedItem> BrowseDatabasesAI()
        {
            BaseBrowser browser = GetDatabaseServerBrowser(true);
            if (browser != null)
            {
                return browser.BrowseDatabasesAI(this);
            }
            return null;
        }
        /// <summary>
        /// The table, field and constraint lists come back empty rather than null when there is no
        /// browser; BrowseDatabases and BrowseVersion return null in that case.
        /// </summary>
        public List<string> BrowseTables()
        {
            BaseBrowser browser = GetDatabaseServerBrowser();
            if (browser != null)
            {
                return browser.BrowseTables(this);
            }
            return new List<string>();
        }
        public List<BrowserItem> BrowseFields(string table)
        {
            BaseBrowser browser = GetDatabaseServerBrowser();
            if (browser != null)
            {
                return browser.BrowseFields(this, table);
            }
            return new List<BrowserItem>();
        }
        public List<BrowserItem> BrowseConstraints(string table)
        {
            BaseBrowser browser = GetDatabaseServerBrowser();
            if (browser != null)
            {
                return browser.BrowseConstraints(this, table);
            }
            return new List<BrowserItem>();
        }
        /// <summary>
        /// Returns null without a browser, unlike the field and constraint lists above.
        /// </summary>
        public List<BrowserItem> BrowseVersion(string table)
        {
            BaseBrowser browser = GetDatabaseServerBrowser();
            if (browser != null)
            {
                return browser.BrowseVersion(this, table);
            }
            return null;
        }
        /// <summary>
        /// selectSql is passed to the browser together with the table. Without a browser the count
        /// is 0.
        /// </summary>
        public long CountRecords(string table, string selectSql = null)
        {
            BaseBrowser browser = GetDatabaseServerBrowser();
            if (browser != null)
            {
                return browser.CountRecords(this, table, selectSql);
            }
            return 0;
        }
        /// <summary>
        /// Sums the single-table count for each name and returns 0 for an empty array. A call with
        /// one or two strings binds to the table and selectSql overload above, because C# prefers a
        /// method that applies without params expansion. This overload is reached only with three
        /// or more names or with an explicit array.
        /// </summary>
        public long CountRecords(params string[] paramArray)
        {
            long sum = 0;
            foreach (string param in paramArray)
            {
                sum += CountRecords(param);
            }
            return sum;
        }
        /// <summary>
        /// Counts every table that BrowseTables reports, one browser query per table. An engine
        /// without a browser gives an empty list and a total of 0.
        /// </summary>
        public long CountRecords()
        {
            long sum = 0;
            List<string> tables = BrowseTables();
            foreach (string table in tables)
            {
                sum += CountRecords(table);
            }
            return sum;
        }

        #endregion


        #region Public query methods

        /// <summary>
        /// Each reader is built over this connector. WEBSVC and Unknown have no reader and return
        /// null.
        /// </summary>
        public BaseReader CreateReader()
        {
            switch (m_databaseType)
            {
                case DatabaseType.MSSQL: return new MSSQL.DataReader(this);
                case DatabaseType.ORACLE: return new ORACLE.DataReader(this);
                case DatabaseType.SQLCE: return new SQLCE.DataReader(this);
                case DatabaseType.ACC2003:
                case DatabaseType.ACC2007:
                    return new OLEDB.DataReader(this);
                case DatabaseType.SQLITE: return new SQLITE.DataReader(this);
                case DatabaseType.XML: return new XML.DataReader(this);
                default: return null;
            }
        }
        /// <summary>
        /// The command is cast to the engine's own command type, so a command from another provider
        /// throws InvalidCastException. XML, WEBSVC and Unknown return null.
        /// </summary>
        public DbDataAdapter CreateDataAdapter(DbCommand selectCommand)
        {
            DbDataAdapter dataAdapter = null;
            switch (m_databaseType)
            {
                case DatabaseType.SQLCE: dataAdapter = new SqlCeDataAdapter((SqlCeCommand)selectCommand); break;
                case DatabaseType.MSSQL: dataAdapter = new SqlDataAdapter((SqlCommand)selectCommand); break;
                case DatabaseType.ORACLE: dataAdapter = new OracleDataAdapter((OracleCommand)selectCommand); break;
                case DatabaseType.SQLITE: dataAdapter = new SQLiteDataAdapter((SQLiteCommand)selectCommand); break;
                case DatabaseType.ACC2003: dataAdapter = new OleDbDataAdapter((OleDbCommand)selectCommand); break;
                case DatabaseType.ACC2007: dataAdapter = new OleDbDataAdapter((OleDbCommand)selectCommand); break;
            }
            return dataAdapter;
        }
        /// <summary>
        /// The adapter is cast the same way, so it must come from CreateDataAdapter for the same
        /// engine. A null adapter passes the cast, and the types without a case return null.
        /// </summary>
        public DbCommandBuilder CreateCommandBuilder(DbDataAdapter dataAdapter)
        {
            DbCommandBuilder commandBuilder = null;
            switch (m_databaseType)
            {
                case DatabaseType.SQLCE: commandBuilder = new SqlCeCommandBuilder((SqlCeDataAdapter)dataAdapter); break;
                case DatabaseType.MSSQL: commandBuilder = new SqlCommandBuilder((SqlDataAdapter)dataAdapter); break;
                case DatabaseType.ORACLE: commandBuilder = new OracleCommandBuilder((OracleDataAdapter)dataAdapter); break;
                case DatabaseType.SQLITE: commandBuilder = new SQLiteCommandBuilder((SQLiteDataAdapter)dataAdapter); break;
                case DatabaseType.ACC2003: commandBuilder = new OleDbCommandBuilder((OleDbDataAdapter)dataAdapter); break;
                case DatabaseType.ACC2007: commandBuilder = new OleDbCommandBuilder((OleDbDataAdapter)dataAdapter); break;
            }
            return commandBuilder;
        }
        public DbCommandBuilder CreateCommandBuilder(DbCommand selectCommand)
        {
            // For types without an adapter, both steps yield null.
            return CreateCommandBuilder(CreateDataAdapter(selectCommand));
        }

        public DbCommand CreateDbCommand()
        {
            // Relies on Connection, which is null without a provider, so the call then throws
            // NullReferenceException.
            return Connection.CreateCommand();
        }
        public DbCommand CreateInsertCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null)
        {
            // Command building is left to the provider; with no provider the result is null.
            if (m_provider != null)
            {
                return m_provider.CreateInsertCommand(table, fieldMapping, schemaType);
            }
            return null;
        }
        public DbCommand CreateUpdateCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null, string where = null)
        {
            if (m_provider != null)
            {
                return m_provider.CreateUpdateCommand(table, fieldMapping, schemaType, where);
            }
            return null;
        }
        public DbParameter CreateParameter(string fieldName, int dataType, int? size = null)
        {
            // dataType and size are interpreted by the provider; with no provider the result is
            // null.
            if (m_provider != null)
            {
                return m_provider.CreateParameter(fieldName, dataType, size);
            }
            return null;
        }
        #endregion

        #region Public properties

        [ReadOnly(true)]
        [Browsable(false)]
        public DbConnection Connection
        {
            // Fetches and caches the provider's connection the same way Open does, but does not
            // open it. With no provider it returns null, even when a connection was given to the
            // DbConnection constructor.
            get
            {
                if (m_provider != null)
                {
                    if (m_connection == null)
                    {
                        m_connection = m_provider.Connection;
                    }
                    return m_connection;
                }
                return null;
            }
        }

        [ReadOnly(true)]
        [Browsable(false)]
        public ConnectionState State
        {
            get
            {
                // A missing connection is reported as Broken.
                DbConnection conn = Connection;
                if (conn != null)
                {
                    return conn.State;
                }
                return ConnectionState.Broken;
            }
        }

        [ReadOnly(true)]
        [Browsable(false)]
        public BaseProvider WEBSVC => m_provider;

        [ReadOnly(true)]
        [Browsable(false)]
        public ObjectContext Context
        {
            get
            {
                return null;
            }
        }

        [ReadOnly(true)]
        [Browsable(false)]
        public ConnectionInfo Information
        {
            // Runs TryConnect(true, 3, false, 0) before returning the provider's settings, so a
            // SqlClient provider is checked with a 3-second timeout. InformationEx returns the
            // same object without that check.
            get
            {
                if (m_provider != null)
                {
                    TryConnect(true, 3, false, 0);
                    return m_provider.Information;
                }
                return null;
            }
        }

        [ReadOnly(true)]
        [Browsable(false)]
        public ConnectionInfo InformationEx
        {
            get
            {
                if (m_provider != null)
                {
                    return m_provider.Information;
                }
                return null;
            }
        }

        [ReadOnly(true)]
        [Browsable(false)]
        public bool EntityCapable
        {
            // False when there is no provider.
            get { return (m_provider != null ? m_provider.EntityCapable : false); }
        }

        [ReadOnly(true)]
        [Browsable(false)]
        public bool ReadOnly
        {
            // Read from the provider's settings without a connection check; false when there is no
            // provider.
            get { return (m_provider != null ? m_provider.Information.ReadOnly : false); }
        }

        /// <summary>
        /// Static and shared by all connectors. The child constructor combines it with the engine
        /// folder and resource name, so it has to be set before child connectors are created.
        /// </summary>
        public static string MetaResourcePath
        {
            get { return m_metaResourcePath; }
            set { m_metaResourcePath = value; }
        }
        /// <summary>
        /// Static and shared by all connectors, like MetaResourcePath.
        /// </summary>
        public static string SchemaResourcePath
        {
            get { return m_schemaResourcePath; }
            set { m_schemaResourcePath = value; }
        }
        /// <summary>
        /// Reads and writes the same static field that the child constructor overwrites with its
        /// argument.
        /// </summary>
        public static bool UseMetadataWorkspace
        {
            get { return m_useMetadataWorkspace; }
            set { m_useMetadataWorkspace = value; }
        }
        #endregion

        #region Public override methods

        public override string ToString()
        {
            return (m_provider != null ? m_provider.ConnectionString : null);
        }

        /// <summary>
        /// Hides object.GetType. Calls made through a DataConnector reference get
        /// typeof(DataConnector) even for a derived instance, while calls through an object
        /// reference run object.GetType instead.
        /// </summary>
        new public Type GetType()
        {
            return typeof(DataConnector);
        }

        #endregion


        #region Members

        /// <summary>
        /// These three fields are static, so every connector in the process shares them.
        /// </summary>
        private static string m_metaResourcePath = null;
        private static string m_schemaResourcePath = null;
        private static bool m_useMetadataWorkspace = true;
        /// <summary>
        /// Cached connection, filled lazily from the provider or set by the DbConnection
        /// constructor and cleared by Close.
        /// </summary>
        private DbConnection m_connection = null;

        [ReadOnly(true)]
        public BaseProvider Provider => m_provider;
        /// <summary>
        /// Runtime type of the engine provider, or null without one.
        /// </summary>
        public Type GetProviderType()
        {
            if (m_provider != null)
            {
                return m_provider.GetType();
            }
            return null;
        }
        public DatabaseType GetDatabaseType() => m_databaseType;
        [ReadOnly(true)]
        public DataConnector Connector => m_connector;
        /// <summary>
        /// Set by Init or by the child constructor. It is null after Dispose, after the
        /// DbConnection constructor, or when no provider could be built.
        /// </summary>
        protected BaseProvider m_provider = null;
        protected DatabaseType m_databaseType = DatabaseType.Unknown;
        /// <summary>
        /// Parent connector for child connectors, null otherwise. Dispose and TryConnect use it.
        /// </summary>
        protected DataConnector m_connector = null;

        /// <summary>
        /// Wrapping a name with the prefix and suffix gives [Order] for MSSQL, XML and SQLite,
        /// "Order" for Oracle, and a bare Order for Access, SQLCE and any other type.
        /// </summary>
        public string IdentifierDelimiterPrefix
        {
            get
            {
                switch (GetDatabaseType())
                {
                case DatabaseType.MSSQL:
                case DatabaseType.XML:
                case DatabaseType.SQLITE:
                    return "[";
                case DatabaseType.ORACLE:
                    return "\"";
                case DatabaseType.ACC2003:
                case DatabaseType.ACC2007:
                case DatabaseType.SQLCE:
                default:
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Always matches IdentifierDelimiterPrefix for the same type, so both sides of a name are
        /// wrapped alike.
        /// </summary>
        public string IdentifierDelimiterSuffix
        {
            get
            {
                switch (GetDatabaseType())
                {
                case DatabaseType.MSSQL:
                case DatabaseType.XML:
                case DatabaseType.SQLITE:
                    return "]";
                case DatabaseType.ORACLE:
                    return "\"";
                case DatabaseType.ACC2003:
                case DatabaseType.ACC2007:
                case DatabaseType.SQLCE:
                default:
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Builds a query object for this connector's engine type and the given schema, which is
        /// empty by default.
        /// </summary>
        public SqlQuery CreateQuery (string schema = "") => 
            new SqlQuery(m_databaseType, schema);

        #endregion
        
    }
}
