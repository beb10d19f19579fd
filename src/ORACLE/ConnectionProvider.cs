using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text.RegularExpressions;

using TORLATIX.Data;
using TORLATIX.Core;
using Oracle.DataAccess.Client;

namespace TORLATIX.Data.ORACLE {
    /// <summary>
    /// Represents the Oracle connection provider for easy sql interaction with the database
    /// </summary>
    public class ConnectionProvider : BaseProvider, IDisposable {

        /// <summary>
        ///  The default value to represent the server of a locally installed Oracle Express server.
        /// </summary>
        public const string LOCAL_SERVER = ".\\XE";          // The default value to represent the server of a locally installed Oracle Express server.

        /// <summary>
        /// The option value to identify the database ORACLE in the connection info options.
        /// </summary>
        public const string OPTION_PROVIDER = "Oracle.DataAccess.Client";    // The option value to identify the database ORACLE in the connection info options.

        /// <summary>
        /// The option value to identify the database to connect in SYSDBA mode in the connection info options.
        /// </summary>
        public const string OPTION_SYSDBA = "SYSDBA";          // The option value to identify the database to connect in SYSDBA mode in the connection info options.
        /// <summary>
        /// The option value to identify the database client can handle multiple databases in the connection info options.
        /// </summary>
        public const string OPTION_MULTIDB = "MULTIDB";        // The option value to identify the database client can handle multiple databases in the connection info options.
        /// <summary>
        /// The value to identify the ORACLE drop user error.
        /// </summary>
        public const string ORACLE_ERR_DROP_USER = "ORA-01918";        // The value to identify the ORACLE drop user error.
        /// <summary>
        /// The value to identify the ORACLE drop tablespace error.
        /// </summary>
        public const string ORACLE_ERR_DROP_TABLESPACE = "ORA-00959";        // The value to identify the ORACLE drop tablespace error.
        /// <summary>
        /// The value to identify the ORACLE drop table error.
        /// </summary>
        public const string ORACLE_ERR_DROP_TABLE = "ORA-00942";        // The value to identify the ORACLE drop table error.
        /// <summary>
        /// The value to identify the ORACLE drop constraint error.
        /// </summary>
        public const string ORACLE_ERR_DROP_CONSTRAINT = "ORA-01918";        // The value to identify the ORACLE drop constraint error.
        /// <summary>
        /// The value to identify the ORACLE duplicate name error.
        /// </summary>
        public const string ORACLE_ERR_DUPL_NAME = "ORA-00955";        // The value to identify the ORACLE duplicate name error.
        /// <summary>
        /// The value to identify the ORACLE duplicate index error.
        /// </summary>
        public const string ORACLE_ERR_DUPL_INDEX = "ORA-01408";        // The value to identify the ORACLE duplicate index error.
        /// <summary>
        /// The value to identify the ORACLE modify null error.
        /// </summary>
        public const string ORACLE_ERR_MODIFY_NULL = "ORA-01451";        // The value to identify the ORACLE modify null error.
        /// <summary>
        /// The value to identify invalid Columns errors.
        /// </summary>
        public const string ERR_INVALID_COLUMN = "Invalid column";       // The value to identify invalid Columns errors.

        #region Private Attributes

        private OracleConnection m_connection;               // Seperate oracle connection

        #endregion // Private attributes

        /// <summary>
        /// Creates a new Oracle connection provider.
        /// </summary>
        /// <param name="dataSource">Represents the data source as Host[:Port]\\Service, where the service is either a service name (containing a dot) or a SID.</param>
        /// <param name="databaseName">Represents the database/catalog to open / create.</param>
        /// <param name="userName">Represents the login user name.</param>
        /// <param name="password">Represents the password according to the login user name</param>
        /// <param name="integratedSecurity">Not used; integrated security is always disabled.</param>
        /// <param name="isEncrypted">Determines whether the password is encrypted. In that case the password needs to be decrypted first.</param>
        public ConnectionProvider(string dataSource, string databaseName, string userName = null,
            string password = null, bool integratedSecurity = false, bool isEncrypted = false, string options = null) {

            m_providerName = ConnectionProvider.OPTION_PROVIDER;

            string host = "";
            // The port stays 1521 unless the data source carries an explicit ":port" after the
            // host.
            string port = "1521";
            string service = "";
            // The data source is split on the backslash first, so "db1:1522\orcl.example" gives
            // host "db1:1522" and service "orcl.example". The host part is then split on the colon
            // for the port.
            string[] srcOptions = dataSource.Split('\\');
            if (srcOptions.Length > 0) {
                host = srcOptions[0];
            }
            if (srcOptions.Length > 1) {
                service = srcOptions[1];
            }
            // When no colon is present, Split returns the whole host as a single element and the
            // default port is kept.
            srcOptions = host.Split(':');
            if (srcOptions.Length > 0) {
                host = srcOptions[0];
            }
            if (srcOptions.Length > 1) {
                port = srcOptions[1];
            }

            // A service containing a dot is treated as a service name and anything else as a SID.
            // "db1\orcl.example" uses SERVICE_NAME=orcl.example, while "db1\XE" uses SID=XE. An
            // empty service also falls to the SID branch.
            // An encrypted password is decrypted for the connection string only.
            string loginPassword = isEncrypted ? Data.CryptoLib.DecryptString(password) : password;
            m_connectionString =
                (service.Contains('.')) ?
                // using service name
                $"DATA SOURCE=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST={host})(PORT={port}))) (CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME={service})));User ID={userName};Password={loginPassword};" :
                // using sid
                $"DATA SOURCE=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST={host})(PORT={port}))) (CONNECT_DATA=(SERVER=DEDICATED)(SID={service})));User ID={userName};Password={loginPassword};";

            m_connectionInfo.DatabaseType = DatabaseType.ORACLE;
            m_connectionInfo.DataSource = dataSource;
            m_connectionInfo.DatabaseName = databaseName;
            m_connectionInfo.UserName = userName;
            m_connectionInfo.Password = password;
            m_connectionInfo.IntegratedSecurity = false;
            m_connectionInfo.Encrypted = isEncrypted;
            m_connectionInfo.Options = options;
            m_connectionInfo.ServerDataFolder = null;
            m_connectionInfo.FileBaseExtension = "";
            m_connectionInfo.ConnectionString = m_connectionString; // it's redundant for easier comparision
        }

        /// <summary>
        /// Determines whether the database type can handle entity framework.
        /// </summary>
        [ReadOnly(true)]
        public override bool EntityCapable {
            get { return true; }
        }

        /// <summary>
        /// Retrieves a Oracle database connection.
        /// </summary>
        [ReadOnly(true)]
        public override DbConnection Connection {
            get {
                try {
                    // The connection is created lazily and reused until Reset or Dispose clears
                    // it.
                    if (m_connection == null) m_connection = new OracleConnection(m_connectionString);
                } catch (Exception ex) {
                    // The password is masked before the connection string is passed into the
                    // error, so "Password=abc;" is reported as "Password=*****;". The match
                    // ignores case.
                    string safeConnectionString = (m_connectionString == null) ? null :
                        Regex.Replace(m_connectionString, "Password=[^;]*", "Password=*****", RegexOptions.IgnoreCase);
                    throw Data.GenerateError("ORACLE.ConnectionProvider", "Connection",
                                             (int)CoreLib.ERROR_CODES.CONNECTION_ERROR, ex, new object[] { safeConnectionString });
                }
                return m_connection;
            }
        }

        /// <summary>
        /// Resets all instances greater the connection provider.
        /// </summary>
        public override void Reset() { 
            base.Reset();
            // Only the reference is dropped here. The next Connection access builds a new
            // connection from the current connection string.
            m_connection = null;
        }

        /// <summary>
        /// Changes the database for the current connection.
        /// </summary>
        /// <param name="databaseName">Specifies the new database name.</param>
        public override void ChangeDatabase(string databaseName) {
            base.ChangeDatabase(databaseName);
            if (!string.IsNullOrEmpty(databaseName)) {
                var builder = new OracleConnectionStringBuilder();
                // The data source becomes "<databaseName>.<ServerOrPath>", so the database name is
                // used as a prefix of the address rather than as a catalog.
                builder.DataSource = databaseName + "." + m_connectionInfo.ServerOrPath;
                if (!string.IsNullOrEmpty(m_connectionInfo.UserName)) builder.UserID = m_connectionInfo.UserName;
                if (!string.IsNullOrEmpty(m_connectionInfo.Password)) builder.Password = m_connectionInfo.Encrypted ? Data.CryptoLib.DecryptString(m_connectionInfo.Password) : m_connectionInfo.Password;
                builder.PersistSecurityInfo = false;
                if (m_connectionInfo.AsSYSDBA) builder.DBAPrivilege = OPTION_SYSDBA;
                builder.ConnectionTimeout = 15;
                builder.Pooling = true;
                m_connectionString = builder.ToString();
                // The database name is cleared because the data source is fixed by the user ID
                // that connects.
                m_connectionInfo.DatabaseName = "";  // datasource is locked by the "User ID"
                m_connectionInfo.ConnectionString = m_connectionString; // it's redundant for easier comparision
            }
        }

        /// <summary>
        /// Changes the user and password which is used for the current database connection.
        /// </summary>
        /// <param name="userName">Specifies the new database's user name.</param>
        /// <param name="password">Specifies the new database's user password.</param>
        public override void ChangeUserPassword(string userName, string password) {
            base.ChangeUserPassword(userName, password);
            // Nothing is rebuilt unless both user name and password are non-empty. Otherwise the
            // previous connection string stays in force.
            if (!string.IsNullOrEmpty(userName) && !string.IsNullOrEmpty(password)) {

                string host = "";
                string port = "1521";
                string service = "";
                string[] srcOptions = m_connectionInfo.DataSource.Split('\\');
                if (srcOptions.Length > 0) {
                    host = srcOptions[0];
                }
                if (srcOptions.Length > 1) {
                    service = srcOptions[1];
                }
                srcOptions = host.Split(':');
                if (srcOptions.Length > 0) {
                    host = srcOptions[0];
                }
                if (srcOptions.Length > 1) {
                    port = srcOptions[1];
                }

                // The connection string is rebuilt from the stored data source with the same host,
                // port and service rules as the constructor, so only the credentials change.
                m_connectionString =
                    (service.Contains('.')) ?
                    // using service name
                    $"DATA SOURCE=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST={host})(PORT={port}))) (CONNECT_DATA=(SERVER=DEDICATED)(SERVICE_NAME={service})));User ID={userName};Password={password};" :
                    // using sid
                    $"DATA SOURCE=(DESCRIPTION=(ADDRESS_LIST=(ADDRESS=(PROTOCOL=TCP)(HOST={host})(PORT={port}))) (CONNECT_DATA=(SERVER=DEDICATED)(SID={service})));User ID={userName};Password={password};";

                m_connectionInfo.UserName = userName;
                // The stored password is encrypted here, while the connection string above holds
                // it in plain form.
                m_connectionInfo.Password = Data.CryptoLib.EncryptString(password);
                m_connectionInfo.Encrypted = true;
                m_connectionInfo.ConnectionString = m_connectionString; // it's redundant for easier comparision
            }
        }

        /// <summary>
        /// Releases the specified Oracle connection.
        /// </summary>
        /// <param name="disposing">Determines if called from the dispose private function.</param>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if (m_connection != null) {
                    // Close errors are swallowed so that Dispose still runs and the base cleanup
                    // is still reached.
                    if (m_connection.State != ConnectionState.Closed) {
                        try { m_connection.Close(); }
                        catch (Exception) { }
                    }
                    m_connection.Dispose();
                }
            }
            // The field is cleared even when disposing is false, so a later Connection access
            // creates a new instance.
            m_connection = null;            // Clear member variable
            base.Dispose(disposing);        // Call base Dispose()
        }

        /// <summary>
        /// Checks the database connection for the current connection_provider. Subsequently, it fills the corresponding values
        /// for the server version, the server schema, the server data folder, the used workstation, the connection state and 
        /// the server message which might occur by setting up the database connection (as e.g. an error message).
        /// Important: The server entity will NOT be realised in the method!
        /// </summary>
        public override void CheckConnection() {
            base.CheckConnection();
            // Every result field is reset first, so a failed check leaves no values from an
            // earlier check behind.
            m_connectionInfo.ServerVersion = "";
            m_connectionInfo.ServerSchema = null;
            m_connectionInfo.ServerDataFolder = null;
            m_connectionInfo.Workstation = "";
            m_connectionInfo.ConnectionState = ConnectionState.Closed;
            m_connectionInfo.ServerError = null;
            try {
                // A separate connection is used so the check neither opens nor changes the shared
                // provider connection.
                OracleConnection myConnection = new OracleConnection(m_connectionString);
                myConnection.Open();    // unlimited time for opening the server
                m_connectionInfo.ServerVersion = myConnection.ServerVersion;
                m_connectionInfo.ServerSchema = myConnection.GetSchema();
                m_connectionInfo.Workstation = myConnection.HostName;
                m_connectionInfo.ConnectionState = myConnection.State;
                System.Threading.Thread.Sleep(100); // NO Log entry since log might not be written until the database connection is realized...
                try {
                    var cmd = myConnection.CreateCommand();
                    // The data folder is taken from the directory of the SYSTEM tablespace file.
                    // It is used later to locate a tablespace file for backups.
                    cmd.CommandText = "SELECT FNAME FROM sys.sysfiles WHERE TSNAME = 'SYSTEM'";
                    var retValue = cmd.ExecuteScalar();
                    // A null result leaves ServerDataFolder null, which is what BackupTo then
                    // combines with the file name.
                    if (retValue != null) m_connectionInfo.ServerDataFolder = System.IO.Path.GetDirectoryName(retValue.ToString());
                } catch (Exception ex) {
                    // A failed read of the data folder does not count as a connection failure. The
                    // error is kept while the check continues.
                    m_connectionInfo.ServerError = ex;
                    m_checkState = CheckStateType.CannotRead;
                }

                m_connectionInfo.ConnectionState = myConnection.State;
                myConnection.Close();   // use same time for closing the server
                // This runs after the inner catch, so a CannotRead state set above is overwritten
                // with Successful whenever the connection itself worked.
                m_checkState = CheckStateType.Successful;
            } catch (Exception ex) {
                m_connectionInfo.ServerError = ex;
                // Any failure while opening, reading the schema or closing ends here, with
                // ServerError holding the cause.
                m_checkState = CheckStateType.CannotConnect;
            }
        }

        /// <summary>
        /// Creates a database for the specified data-source
        /// </summary>
        /// <param name="dataSource">Specifies the database server.</param>
        /// <param name="databaseName">Specifies the database name.</param>
        /// <param name="onFolder">Specifies the folder for the database's data file; NULL or empty for default.</param>
        /// <param name="userName">Represents the login user name.</param>
        /// <param name="password">Represents the password according to the login user name</param>
        /// <param name="error">The error message in the case of any occurred errors.</param>
        /// <returns>Determines if the database has been successfully created, FALSE otherwise.</returns>
        public static bool CreateDatabase(string dataSource, string databaseName, string onFolder, string userName, string password, out Exception error) {
            var className = Data.AssemblyInfo[0] + ".ORACLE.ConnectionProvider";
            Logging.FunctionEntry(className, "CreateDatabase");

            error = null;
            // The tablespace is named after the user name, in double quotes, so its case is
            // preserved as given.
            string sqlCommand = "CREATE TABLESPACE \"" + userName + "\" LOGGING";     // it's a fast command w/o statistics; individual user options may follow too
            OracleConnection connection = null;
            try {
                // Without a folder, no DATAFILE clause is added and the tablespace is created
                // without explicit file placement. With a folder, the file is
                // "<folder>\<userName>.dbf", starting at 20 MB and growing by 512 KB without a
                // size limit.
                if (!string.IsNullOrEmpty(onFolder)) {
                    string databaseFile = System.IO.Path.Combine(onFolder, userName);
                    sqlCommand += " DATAFILE '" + databaseFile + ".dbf' SIZE 20M REUSE AUTOEXTEND ON NEXT 512K MAXSIZE UNLIMITED";
                    sqlCommand += " EXTENT MANAGEMENT LOCAL SEGMENT SPACE MANAGEMENT AUTO";
                }
                // An empty user name or password falls back to fixed defaults for the connection.
                // The tablespace name in the command still uses the user name as passed.
                connection = new OracleConnection(new OracleConnectionStringBuilder { 
                    DataSource = dataSource, 
                    UserID = (string.IsNullOrEmpty(userName)) ? "wincan" : userName, 
                    Password = (string.IsNullOrEmpty(password)) ? "<DEFAULT_PASSWORD>" : password, 
                    PersistSecurityInfo = true, 
                    ConnectionTimeout = 15, 
                    Pooling = true }.ToString());
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sqlCommand;
                command.ExecuteNonQuery();
                return true;
            } catch (Exception ex) {
                error = ex;
                Data.GenerateError(className, "CreateDatabase", (int)CoreLib.ERROR_CODES.CREATE_DATABASE_ERROR, ex, new object[] { sqlCommand });
                return false;
            } finally {
                // The connection is closed in every case, including when Open fails after the
                // object was created.
                if (connection != null) connection.Close();
                Logging.FunctionExit(className, "CreateDatabase");
            }
        }

        /// <summary>
        /// Drops the database for the specified data-source
        /// </summary>
        /// <param name="dataSource">Specifies the database server.</param>
        /// <param name="databaseName">Specifies the database name.</param>
        /// <param name="userName">Represents the login user name.</param>
        /// <param name="password">Represents the password according to the login user name</param>
        /// <param name="error">The error message in the case of any occurred errors.</param>
        /// <returns>Determines if the database has been successfully dropped, FALSE otherwise.</returns>
        public static bool DropDatabase(string dataSource, string databaseName, string userName, string password, out Exception error) {
            var className = Data.AssemblyInfo[0] + ".ORACLE.ConnectionProvider";
            Logging.FunctionEntry(className, "DropDatabase");
            error = null;
            Logging.FunctionExit(className, "DropDatabase");
            return false;
        }

        /// <summary>
        /// Renames the database file located at the specified path
        /// </summary>
        /// <param name="dataSource">Specifies the database server.</param>
        /// <param name="oldName">Specifies the old database name.</param>
        /// <param name="newName">Specifies the new database name.</param>
        /// <param name="userName">Represents the login user name.</param>
        /// <param name="password">Represents the password according to the login user name</param>
        /// <param name="error">The error message in the case of any occurred errors.</param>
        /// <returns>Determines if the database has been successfully renamed, FALSE otherwise.</returns>
        public static bool RenameDatabase(string dataSource, string oldName, string newName, string userName, string password, out Exception error) {
            error = null;
            return false;
        }

        /// <summary>
        /// Executes the specified query and returns the first value in the resulting record.
        /// </summary>
        /// <param name="query">The query to be executed.</param>
        /// <param name="error">A return object of the error occurred while query execution.</param>
        /// <returns>Returns the result, otherwise NULL.</returns>
        public override object ExecuteScalar(string query, out Exception error) {
            base.ExecuteScalar(query, out error);
            object retValue = null;

            try {
                // Connection is read first so the lazy getter creates m_connection before it is
                // opened directly.
                if (Connection.State != ConnectionState.Open) m_connection.Open();
                retValue = new OracleCommand(query, m_connection).ExecuteScalar();
                // A database NULL is returned as null, so callers cannot tell a NULL value from an
                // empty result.
                if (retValue == DBNull.Value) retValue = null;
            } catch (Exception ex) {
                error = ex;
            }
            return retValue;
        }

        /// <summary>
        /// Executes the specitfied command and returns the resulting count of records being changed.
        /// </summary>
        /// <param name="command">The command to be executed.</param>
        /// <param name="error">A return object of the error occurred while query execution.</param>
        /// <returns>Returns the count of changed records, otherwise -1.</returns>
        public override int ExecuteCommand(string command, out Exception error) {
            base.ExecuteCommand(command, out error);
            // Callers test for 0 or for a negative value. Any other count means rows were changed.
            int retValue = 0;

            try {
                if (Connection.State != ConnectionState.Open) m_connection.Open();
                retValue = new OracleCommand(command, m_connection).ExecuteNonQuery();
                // Statements that report no row count return -1 from ExecuteNonQuery. This is
                // mapped to 0 so that only failures give -1.
                if (retValue == -1) retValue = 0;
            } catch (Exception ex) {
                // A message containing ORA-00942 (table or view does not exist) counts as success
                // with 0 rows, so dropping a table that is missing is not an error.
                if (ex.Message.Contains(ConnectionProvider.ORACLE_ERR_DROP_TABLE)) retValue = 0; // no error is reported for x exist tables
                else {
                    error = ex;
                    retValue = -1;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Executes the specified command with bound parameters and returns the resulting count of records being changed.
        /// </summary>
        /// <param name="command">The command to be executed.</param>
        /// <param name="parameters">The parameter names and values to be bound to the command.</param>
        /// <param name="error">A return object of the error occurred while query execution.</param>
        /// <returns>Returns the count of changed records, otherwise -1.</returns>
        private int ExecuteParameterCommand(string command, Dictionary<string, object> parameters, out Exception error) {
            base.ExecuteCommand(command, out error);
            int retValue = 0;

            try {
                if (Connection.State != ConnectionState.Open) m_connection.Open();
                OracleCommand oracleCommand = new OracleCommand(command, m_connection);
                // Parameters are bound by name, so the order they are added need not match their
                // order in the SQL text.
                oracleCommand.BindByName = true;
                // A null value is sent as DBNull, because a null parameter value would not be
                // passed as a database NULL.
                foreach (var param in parameters) oracleCommand.Parameters.Add(new OracleParameter(param.Key, param.Value ?? DBNull.Value));
                retValue = oracleCommand.ExecuteNonQuery();
                if (retValue == -1) retValue = 0;
            } catch (Exception ex) {
                // This uses the same ORA-00942 rule as ExecuteCommand: a missing table gives 0
                // instead of an error.
                if (ex.Message.Contains(ConnectionProvider.ORACLE_ERR_DROP_TABLE)) retValue = 0;
                else {
                    error = ex;
                    retValue = -1;
                }
            }

            return retValue;
        }

        /// <summary>
        /// Writes a backup file of the database file to the specified path.
        /// If a backup file of the same name exists it will be overwritten.
        /// </summary>
        /// <param name="filePath">The path to the backup file.</param>
        /// <param name="description">A descriptive text regarding the backup file.</param>
        /// <param name="error">A return object of the error occurred while query execution.</param>
        /// <returns>Determines whether the backup writings are successfully finished, in that case TRUE is returned.</returns>
        public override bool BackupTo(string filePath, string description, out Exception error) {
            var className = Data.AssemblyInfo[0] + ".ORACLE.ConnectionProvider";
            Logging.FunctionEntry(className, "CreateDatabase");

            error = null;
            BaseReaderWriter logger = new BaseReaderWriter();
            // The description file sits beside the backup as "<filePath>.description.txt" and is
            // opened before the copy, so failures can also be written into it.
            logger.OpenWriter(filePath + ".description.txt", true);
            try {
                string originFolder = m_connectionInfo.ServerDataFolder;
                // The tablespace and its data file are both named after the connecting user,
                // matching the naming used by CreateDatabase.
                string sourceDbfFile = m_connectionInfo.UserName;
                // The file is copied only while the tablespace is in backup mode. END BACKUP must
                // follow the copy, or the tablespace stays in backup mode.
                var beginCommand = "ALTER TABLESPACE \"" + sourceDbfFile + "\" BEGIN BACKUP";
                var retValue = ExecuteCommand(beginCommand, out error);
                // Only a result of 0 counts as success here, since ExecuteCommand maps a missing
                // row count to 0 and a failure to -1.
                if (retValue == 0) {
                    CoreLib.CreateDirectory(System.IO.Path.GetDirectoryName(filePath), true);
                    // An existing backup file at the same path is overwritten.
                    System.IO.File.Copy(System.IO.Path.Combine(originFolder, sourceDbfFile + ".dbf"), filePath, true);

                    var endCommand = "ALTER TABLESPACE \"" + m_connectionInfo.UserName + "\" END BACKUP";
                    retValue = ExecuteCommand(endCommand, out error);
                    if (retValue == 0) {
                        logger.WriteText(description);
                        logger.WriteNewLine();
                        logger.WriteText("Successfully backuped!");
                        logger.WriteNewLine();
                        return true;
                    }
                }
                // When BEGIN or END BACKUP fails, false is returned and error holds the database
                // error. No text is written to the description file in that case.
                return false;
            } catch (Exception ex) {
                error = ex;
                // A failed copy must not leave the tablespace in backup mode.
                ExecuteCommand("ALTER TABLESPACE \"" + m_connectionInfo.UserName + "\" END BACKUP", out Exception endError);
                if (logger != null) logger.WriteText(ex.Message);
                Data.GenerateError(className, "CreateDatabase", (int)CoreLib.ERROR_CODES.FILEIO_ERROR, ex, new object[] { filePath });
                return false;
            } finally {
                // The description file is closed on every path, so a partly written file is still
                // released.
                if (logger != null) logger.Close();
                Logging.FunctionExit(className, "CreateDatabase");
            }
        }

        /// <summary>
        /// Updates the version in the version table for the specified version table, key, update information.
        /// </summary>
        /// <param name="versionTable">The table including information of the version for the specified database.</param>
        /// <param name="versionKey">The key for the version table.</param>
        /// <param name="updateVersion">The new version for the specified version table.</param>
        /// <param name="updateDateTime">The timestamp for the update.</param>
        /// <param name="error">the error occurred while query execution.</param>
        /// <returns>Determines whether the database version has been successfully updated, in that case TRUE is returned.</returns>
        public override bool UpdateVersion(string versionTable, Guid versionKey, string updateVersion, DateTime updateDateTime, out Exception error) {
            error = null;
            // The version key is matched with REGEXP_LIKE against the RAW text of the Guid, so the
            // match is on a pattern rather than on equality. Only the version text is bound as a
            // parameter; the dates are inlined as SQL date literals.
            string sqlCommand = "UPDATE \"" + versionTable + "\" " +
                                " SET \"VER_Version\" = :pVersion, " +
                                "     \"VER_Date\" = '" + CoreLib.ToSqlDate(updateDateTime, (int)DatabaseType.ORACLE) + "', " +
                                "     \"VER_TimeStamp\" = '" + CoreLib.ToSqlDate(DateTime.Now, (int)DatabaseType.ORACLE) + "' " +
                " WHERE REGEXP_LIKE(VER_PK, '" + CoreLib.ToRAWString(versionKey) + "')";
            var parameters = new Dictionary<string, object> { { "pVersion", updateVersion } };
            // A negative result means failure. Zero rows updated still returns true.
            if (ExecuteParameterCommand(sqlCommand, parameters, out error) < 0) return false;
            return true;
        }

        /// <summary>
        /// Evaluates if the update specified by the Guid tag exists in the specied database.
        /// </summary>
        /// <param name="logTable">The table including information of the update history for the specified database.</param>
        /// <param name="logTag">The uId used for distinct identification of the sql update.</param>
        /// <returns>Determines whether the sql update specified by the Guid tag has been performed yet or not.</returns>
        public override bool ExistSqlUpdate(string logTable, Guid logTag) {
            // ROWNUM = 1 stops at the first matching log entry, because only whether an entry
            // exists matters here.
            string sqlCommand = "SELECT \"L_Reference_REF\" FROM \"" + logTable + "\" WHERE REGEXP_LIKE(\"L_Reference_REF\", '" + CoreLib.ToRAWString(logTag) + "') AND (ROWNUM = 1)";
            Exception error;
            // Query errors are discarded, so a missing or unreadable log table reports that the
            // update does not exist.
            if (ExecuteScalar(sqlCommand, out error) != null) return true;
            return false;
        }

        /// <summary>
        /// Writes the sql update information to the log table of the specified database.
        /// </summary>
        /// <param name="logTable">The table including information of the update history for the specified database.</param>
        /// <param name="logTag">The uId used for distinct identification of the sql update.</param>
        /// <param name="logKey">The key for the log table.</param>
        /// <param name="logDescr">Additional descirption, heading of the sql update.</param>
        /// <param name="version">The version for the specified sql update and (the update transition).</param>
        /// <param name="logSql">The sql commands to be appended to the log table.</param>
        /// <returns>Determines whether the sql update and its related informations have been commited successfully.</returns>
        public override bool CloseSqlUpdate(string logTable, Guid logTag, string logKey, string logDescr, string logVersion, string logSql) {
            // Each log row gets a new Guid as its key and the fixed type 'SQL-UPD'. The update tag
            // is stored in L_Reference_REF, which ExistSqlUpdate later searches.
            string sqlCommand = "INSERT INTO \"" + logTable + "\" (\"L_PK\", \"L_Reference_REF\", \"L_Key\", \"L_Type\", \"L_DateTime\", \"L_Appendix\", " +
                                           "\"L_Version\", \"L_Memo\") VALUES ('" + CoreLib.ToRAWString(Guid.NewGuid()) + "', '" + CoreLib.ToRAWString(logTag) + "', " +
                                           ":pKey, 'SQL-UPD', '" + CoreLib.ToSqlDate(DateTime.Now, (int)DatabaseType.ORACLE) + "', :pDescr, :pVersion, :pMemo)";
            // Free text such as the description and the SQL memo is bound as parameters, so quotes
            // in it do not break the statement.
            var parameters = new Dictionary<string, object> {
                { "pKey", logKey },
                { "pDescr", logDescr },
                { "pVersion", logVersion },
                { "pMemo", logSql } };
            Exception error;
            if (ExecuteParameterCommand(sqlCommand, parameters, out error) < 0) return false;
            return true;
        }

        /// <summary>
        /// Gets the type of the <see cref="ConnectionProvider"/> class for the specific data type.
        /// </summary>
        /// <returns>The <see cref="ConnectionProvider"/> type.</returns>
        public Type GetType() {
            return typeof(ConnectionProvider);
        }

        /// <summary>
        /// Builds a parameterised INSERT from the field mapping. Only fields with Index &gt;= 0 are
        /// included, and each parameter is named after its column. When no field qualifies, null is
        /// returned.
        /// </summary>
        public override DbCommand CreateInsertCommand(string table, Dictionary<string, DataReader.FieldProperty> fieldMapping, string schemaType = null) {
            OracleCommand insertCommand = new OracleCommand();
            insertCommand.Connection = m_connection;
            insertCommand.CommandType = CommandType.Text;
            // (1) Retrieve the fields from the mapping
            OracleDbType oracleDataType;
            string sqlCommandFields = null, sqlCommandValues = null;
            foreach (var fld in fieldMapping.Where(r => r.Value.Index >= 0)) {
                // Types not listed below default to NVarchar2. Booleans are sent as Int32 and
                // Guids as Raw.
                oracleDataType = OracleDbType.NVarchar2;
                switch (fld.Value.Type.ToUpperInvariant()) {
                    case "REC_GUID":
                    case "GUID": oracleDataType = OracleDbType.Raw; break;
                    case "DECIMAL_TYPE":
                    case "SYS_TYPE":
                    case "DECIMAL":
                    case "FLOAT":
                        oracleDataType = OracleDbType.Decimal; break;
                    case "SHAPE_TYPE":
                    case "NTEXT": oracleDataType = OracleDbType.NVarchar2; break;
                    case "SORT_TYPE":
                    case "INT": oracleDataType = OracleDbType.Int32; break;
                    case "BIGINT":
                    case "LONG": oracleDataType = OracleDbType.Int64; break;
                    case "SMALLDATETIME":
                    case "DATETIME": oracleDataType = OracleDbType.Date; break;
                    case "BIT":
                    case "BOOL": oracleDataType = OracleDbType.Int32; break;
                    case "SONAR_TYPE":
                    case "VARBINARY": oracleDataType = OracleDbType.Blob; break;
                    case "BITMASK_TYPE":
                    case "CHAR": oracleDataType = OracleDbType.Char; break;
                }

                // Every entry ends with ", ", and the trailing separator is cut off after the
                // loop. For example, fields A and B give "\"A\", \"B\"" and ":A, :B".
                sqlCommandFields += "\"" + fld.Value.Name + "\", ";
                sqlCommandValues += ":" + fld.Value.Name + ", ";

                OracleParameter parameter = new OracleParameter(fld.Value.Name, oracleDataType);
                parameter.SourceColumn = fld.Value.Name;
                if (fld.Value.Length.HasValue) parameter.Size = fld.Value.Length.Value;
                insertCommand.Parameters.Add(parameter);
            }
            if (!string.IsNullOrEmpty(sqlCommandFields) && !string.IsNullOrEmpty(sqlCommandValues)) {
                // (2) Build the commands
                sqlCommandFields = sqlCommandFields.Substring(0, sqlCommandFields.Length - 2);
                sqlCommandValues = sqlCommandValues.Substring(0, sqlCommandValues.Length - 2);

                // The table is qualified by schemaType when one is given.
                insertCommand.CommandText = "INSERT INTO " + (string.IsNullOrEmpty(schemaType) ? "" : "\"" + schemaType + "\".") + "\"" + table + "\" (" + sqlCommandFields + ") VALUES (" + sqlCommandValues + ")";
                return insertCommand;
            }
            return null;
        }

        /// <summary>
        /// Builds a parameterised UPDATE in the same way as CreateInsertCommand, with one
        /// "\"col\"=:col" pair per mapped field.
        /// </summary>
        public override DbCommand CreateUpdateCommand(string table, Dictionary<string, DataReader.FieldProperty> fieldMapping, string schemaType = null, string where = null) {
            OracleCommand updateCommand = new OracleCommand();
            updateCommand.Connection = m_connection;
            updateCommand.CommandType = CommandType.Text;
            // (1) Retrieve the fields from the mapping
            OracleDbType oracleDataType;
            string sqlCommandFields = null;
            foreach (var fld in fieldMapping.Where(r => r.Value.Index >= 0)) {
                oracleDataType = OracleDbType.NVarchar2;
                switch (fld.Value.Type.ToUpperInvariant()) {
                    case "REC_GUID":
                    case "GUID": oracleDataType = OracleDbType.Raw; break;
                    case "DECIMAL_TYPE":
                    case "SYS_TYPE":
                    case "DECIMAL":
                    case "FLOAT":
                        oracleDataType = OracleDbType.Decimal; break;
                    case "SHAPE_TYPE":
                    case "NTEXT": oracleDataType = OracleDbType.NVarchar2; break;
                    case "SORT_TYPE":
                    case "INT": oracleDataType = OracleDbType.Int32; break;
                    case "BIGINT":
                    case "LONG": oracleDataType = OracleDbType.Int64; break;
                    case "SMALLDATETIME":
                    case "DATETIME": oracleDataType = OracleDbType.Date; break;
                    case "BIT":
                    case "BOOL": oracleDataType = OracleDbType.Int32; break;
                    case "VARBINARY":
                    case "SONAR_TYPE": oracleDataType = OracleDbType.Blob; break;
                    case "BITMASK_TYPE":
                    case "CHAR": oracleDataType = OracleDbType.Char; break;
                }

                sqlCommandFields += "\"" + fld.Value.Name + "\"=:" + fld.Value.Name + ", ";

                OracleParameter parameter = new OracleParameter(fld.Value.Name, oracleDataType);
                parameter.SourceColumn = fld.Value.Name;
                if (fld.Value.Length.HasValue) parameter.Size = fld.Value.Length.Value;
                updateCommand.Parameters.Add(parameter);
            }
            if (!string.IsNullOrEmpty(sqlCommandFields)) {
                // (2) Build the commands
                sqlCommandFields = sqlCommandFields.Substring(0, sqlCommandFields.Length - 2);

                updateCommand.CommandText = "UPDATE \"" + table + "\" SET " + sqlCommandFields;
                // Without a where clause, the UPDATE applies to every row of the table. The clause
                // is inserted as raw SQL inside parentheses.
                if (!string.IsNullOrEmpty(where)) updateCommand.CommandText += " WHERE (" + where + ")";
                return updateCommand;
            }
            return null;
        }

        /// <summary>
        /// Creates a parameter in which the names and values are required to be set for the SQL query/ command execution.
        /// </summary>
        /// <param name="fieldName">The name of the field.</param>
        /// <param name="dataType">The data type of the field (being a defined native data type internally).</param>
        /// <param name="size">The proposed size of the field (if null, the size is not set at the parameter).</param>
        /// <returns></returns>
        public override DbParameter CreateParameter(string fieldName, int dataType, int? size = null) {
            // dataType must already be an OracleDbType value. It is cast without any check.
            OracleParameter retValue = new OracleParameter(fieldName, (OracleDbType)dataType);
            retValue.SourceColumn = fieldName;
            if (size != null) retValue.Size = size.Value;
            return retValue;
        }
    }

    /// <summary>
    /// Represents a wrapper for a generic database data reader.
    /// </summary>
    public class DataReader : BaseReader {

        /// <summary>
        /// Initializes a new instance of the <see cref="DataReader"/> class.
        /// </summary>
        /// <param name="connector">The connector instance.</param>
        public DataReader(DataConnector connector) : base(connector) { }

        /// <summary>
        /// Prepares the SELECT queries based {0} parameter in the ANSI SQL-esque format "\"{0}\"".
        /// Imperative: Specifying {0} is mandatory!!
        /// </summary>
        /// <param name="table">The name of the table.</param>
        /// <param name="selectSql">The prepared sql query containing allways {0} parameter.</param>
        /// <param name="error">The throws exception if any.</param>
        /// <returns>Determines whether the selection has been successfully prepared.</returns>
        public override bool Prepare(string table, string selectSql, out Exception error) {

            bool closeConnection = false;
            error = null;
            try {
                // (1) Open the database connection
                if (m_connector.Connection.State != ConnectionState.Open) {
                    m_connector.Open();
                    closeConnection = true;
                }

                // (2) If the selectSQL is empty read all records
                if (string.IsNullOrEmpty(selectSql)) selectSql = "SELECT * FROM {0}";

                // (3) Setup query command and execute the command as Reader
                OracleCommand selectCommand = (OracleCommand)m_connector.Connection.CreateCommand();
                // The table name is quoted and put in place of {0}. Without a table, selectSql is
                // used as it stands and must contain no format placeholders.
                if (!string.IsNullOrEmpty(table)) m_command = String.Format(selectSql,"\"" + table + "\"");
                else m_command = selectSql;
                // Quoted square brackets are turned into braces, so "'[geometry]'" becomes
                // "'{geometry}'".
                m_command = m_command.Replace("'[", "'{").Replace("]'", "}'");        // geometry in sqlHelper are referred to as [geometry] which leads to errors
                selectCommand.CommandType = CommandType.Text;
                selectCommand.CommandText = m_command;
                m_dataReader = selectCommand.ExecuteReader(closeConnection ? CommandBehavior.CloseConnection : CommandBehavior.Default);
                return true;    // completed successfully
            } catch (Exception ex) {
                error = ex;
                m_command = null;
                m_dataReader = null;
                // On failure, the reader state is cleared so GetValue returns null instead of
                // reading from an earlier query.
                m_fieldCount = 0;
            } finally {
                if (closeConnection && m_dataReader == null)
                    m_connector.Close();
            }
            return false;
        }

        /// <summary>
        /// Prepares the SELECT queries based {0} parameter in the ANSI SQL-esque format "\"{0}\"" and maps the fields from the fields objekt into the reader objekt.
        /// </summary>
        /// <param name="table">The name of the table.</param>
        /// <param name="selectSql">The prepared sql query containing allways {0} parameter.</param>
        /// <param name="fields">The mapping fields object between the database fields and some local objekts.</param>
        /// <param name="error">The throws exception if any.</param>
        /// <returns>Determines whether the selection has been successfully prepared.</returns>
        public override bool PrepareMapping(string table, string selectSql, Dictionary<string, FieldProperty> fields, out Exception error) {

            // The caller's dictionary is kept and filled in place. Keys are expected in upper
            // case.
            m_fields = fields;

            // (1) Indicates whether the fields are partly selected by the query
            bool allFields = fields.Count() <= 0;

            bool closeConnection = false;
            error = null;
            try {
                // (1) Open the database connection
                if (m_connector.Connection.State != ConnectionState.Open) {
                    m_connector.Open();
                    closeConnection = true;
                }

                // (2) If the selectSQL is empty read all records
                if (string.IsNullOrEmpty(selectSql)) selectSql = "SELECT * FROM {0}";

                // (3) Setup query command and execute the command as Reader
                OracleCommand selectCommand = (OracleCommand)m_connector.Connection.CreateCommand();
                if (!string.IsNullOrEmpty(table)) m_command = String.Format(selectSql,"\"" + table + "\"");
                else m_command = selectSql;
                m_command = m_command.Replace("'[", "'{").Replace("]'", "}'");        // geometry in sqlHelper are referred to as [geometry] which leads to errors
                selectCommand.CommandType = CommandType.Text;
                selectCommand.CommandText = m_command;
                m_dataReader = selectCommand.ExecuteReader(closeConnection ? CommandBehavior.CloseConnection : CommandBehavior.Default);
                m_fieldCount = m_dataReader.FieldCount;

                // (4) Map the fields to the internally handled values
                for (int i = 0; i < m_fieldCount; i++) {
                    // (1) Retrieve the name of the field
                    var fld = m_dataReader.GetName(i);
                    // A column that is in the mapping gets its reader position. Unknown columns
                    // are added with index -2 when only some fields were requested, so GetValue
                    // skips them.
                    if (fields.ContainsKey(fld.ToUpperInvariant()))
                        fields[fld.ToUpperInvariant()].Index = i;
                    else if (allFields) fields.Add(fld.ToUpperInvariant(), new FieldProperty() { Name = fld, Type = null, Length = null, Index = i });
                    else fields.Add(fld.ToUpperInvariant(), new FieldProperty() { Name = fld, Type = null, Length = null, Index = -2 });
                }
                return true;    // completed successfully
            } catch (Exception ex) {
                error = ex;
                m_command = null;
                m_dataReader = null;
                m_fieldCount = 0;
            } finally {
                if (closeConnection && m_dataReader == null) m_connector.Close();
            }
            return false;
        }

        /// <summary>
        /// Retrieves the value from the field name.
        /// </summary>
        /// <param name="fieldName">The propably mapped name of the field to be retrieved.</param>
        /// <returns>Determines the value of the raw data field, NULL if the watch for the field cannot be realised.</returns>
        public override object GetValue(string fieldName) {
            // The field name is looked up in upper case. Unknown names, a missing reader and
            // unmapped columns with a negative index all return null.
            if ((m_dataReader != null) && (!string.IsNullOrEmpty(fieldName)) && m_fields.ContainsKey(fieldName.ToUpperInvariant())) {
                int idx = m_fields[fieldName.ToUpperInvariant()].Index;
                if ((idx >= 0) && (idx < m_fieldCount))
                    try {
                        var val = m_dataReader.GetValue(idx);
                        if (val != DBNull.Value) {
                            // A name ending in "_ID" is returned as a Guid built from the value's
                            // text. Any other non-NULL value is returned as it is.
                            if (fieldName.EndsWith("_ID")) return new Guid(val is null ? "" : val.ToString());
                            return val;
                        }
                    } catch (Exception) { }
            }
            return null;
        }
    }
}
