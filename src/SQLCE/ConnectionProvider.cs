/*
 * Opens and manages a SQL Server Compact (.sdf) database file and runs commands against it. The
 * constructor resolves the data folder and file name into a connection string and fills
 * m_connectionInfo. The Connection property creates one SqlCeConnection lazily and keeps it until
 * Reset or Dispose drops it, and the query, command and transfer methods all run over that shared
 * connection. The static helpers create or delete database files on their own connection strings.
 * The command builders produce parameterised INSERT and UPDATE statements from a field map whose
 * Index values mark which columns take part.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlServerCe;
using System.IO;
using System.Linq;
using TORLATIX.Core;

namespace TORLATIX.Data.SQLCE
{
    /// <summary>
    /// Wraps one database file. The connection string and m_connectionInfo are set up in the
    /// constructor and rebuilt by ChangeDatabase, while the live connection is held in
    /// m_connection.
    /// </summary>
    public class ConnectionProvider : BaseProvider, IDisposable
    {
        #region Constants

        private const string CLASS_NAME = "TORLATIX.Data.SQLCE.ConnectionProvider";
        public const string OPTION_READONLY = "READONLY";
        public const string OPTION_EXCLUSIVE = "EXCLUSIVE";
        public const string OPTION_PROVIDER = "System.Data.SqlServerCe.4.0";
        public const string OPTION_FILESHAREDREAD = "SHAREDREAD";

        #endregion

        #region Variables

        /// <summary>
        /// Created on first access to Connection and shared by Proceed, ExecuteScalar and
        /// ExecuteCommand; the command builders attach their commands to it directly.
        /// </summary>
        private SqlCeConnection m_connection;

        #endregion

        #region Methods

        /// <summary>
        /// Writes the rows of col straight into the table through an updatable TableDirect result
        /// set. It returns true when every row was handled and false when any exception occurred,
        /// because the empty catch discards the exception.
        /// </summary>
        public override bool Proceed(DbDataTransferCollection col)
        {
            bool ret = false;

            SqlCeConnection conn = Connection as SqlCeConnection;
            // Records whether this call opened the connection, so that only a connection it opened
            // is closed again at the end and a caller's open connection stays open.
            bool closeConn = conn.State == ConnectionState.Closed;

            if (closeConn)
            {
                conn.Open();
            }

            try
            {
                DbDataTransferType colType = col.TransferType;

                // Reads the index columns of the table and takes the name of the first index
                // starting with "PK_", or null when none matches; that name becomes the IndexName
                // of the TableDirect command.
                string pkIndex = conn.GetSchema("IndexColumns", new string[] { null, null, col.TableName, null })
                    .AsEnumerable().FirstOrDefault(t => t.Field<string>("INDEX_NAME").StartsWith("PK_"))?.Field<string>("INDEX_NAME");

                using (SqlCeCommand cmd = conn.CreateCommand())
                {
                    cmd.CommandText = col.TableName;
                    cmd.CommandType = CommandType.TableDirect;
                    cmd.IndexName = pkIndex;

                    using (SqlCeResultSet rs = cmd.ExecuteResultSet(ResultSetOptions.Scrollable | ResultSetOptions.Updatable))
                    {
                        // Maps each result-set ordinal to the position of the same column name in
                        // col.FieldNames. For example, table columns (ID, Name, Qty) with
                        // FieldNames [Qty, ID] give {0→1, 2→0}, so Name is never set on inserted
                        // records.
                        Dictionary<int, int> colIndex = new Dictionary<int, int>();
                        for (int i = 0; i < rs.FieldCount; i++)
                        {
                            int j = col.FieldNames.IndexOf(rs.GetName(i));
                            if (j >= 0)
                            {
                                colIndex.Add(i, j);
                            }
                        }

                        foreach (var tableData in col)
                        {
                            object[] row = tableData.GetValues();
                            // A row marked Default takes the transfer type of the whole
                            // collection. Only rows whose resulting type is Add are inserted; rows
                            // of any other type are passed over.
                            var tableType = tableData.TransferType == DbDataTransferType.Default ? colType : tableData.TransferType;
                            if (tableType == DbDataTransferType.Add)
                            {
                                SqlCeUpdatableRecord rec = rs.CreateRecord();
                                foreach (var indexes in colIndex)
                                {
                                    // row is indexed by FieldNames position, so GetValues must
                                    // return values in the same order as col.FieldNames.
                                    rec.SetValue(indexes.Key, row[indexes.Value]);
                                }
                                rs.Insert(rec);
                            }
                        }
                    }
                }
                ret = true;
            }
            catch
            {
            }

            if (closeConn)
            {
                conn.Close();
            }
            return ret;
        }
        #endregion
        #region Constructors

        /// <summary>
        /// Builds the connection string and connection details without opening anything. The
        /// options string selects the access mode by substring, case-insensitively.
        /// </summary>
        public ConnectionProvider(string dataSource, string databaseName, string userName = null, string password = null,
            bool integratedSecurity = false, bool isEncrypted = false, string options = null)
        {
            m_providerName = OPTION_PROVIDER;

            string dataPath;
            // A path counts as absolute when it starts with a UNC prefix or has a drive colon in
            // position 1, as in "C:\Data". Substring needs dataSource to have at least two
            // characters.
            if (dataSource.Substring(0, 2).Equals(@"\\") ||
                dataSource.Substring(1, 1).Equals(":"))
            {
                dataPath = dataSource;
            }
            else
            {
                // A relative dataSource is resolved against the folder holding the executing
                // assembly; for example, "Data" next to an assembly in C:\App becomes C:\App\Data.
                string basePath = Path.GetDirectoryName(new Uri(System.Reflection.Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                dataPath = Path.GetFullPath(Path.Combine(basePath, dataSource));
            }


            // A null or empty databaseName leaves filePath equal to the folder itself, and no
            // extension is added. A name such as "Sales" becomes ...\Sales.sdf, while "Sales.SDF"
            // is kept as given.
            string filePath = Path.Combine(dataPath, databaseName ?? "");
            if (!string.IsNullOrEmpty(databaseName) && !filePath.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase))
            {
                filePath = filePath + ".sdf";
            }

            // http://technet.microsoft.com/en-us/library/ff929376.aspx
            m_connectionString = "Data Source=" + filePath
                                + ";Persist Security Info=True"
                                + ";SSCE:Max Database Size=4091"
                                + ";Encrypt=False"
                                + ";";

            // Only the first matching option applies, in the order READONLY, EXCLUSIVE,
            // SHAREDREAD; for example, "EXCLUSIVE,READONLY" gives read-only mode. Read-only mode
            // also points temporary files at the system temp folder, and all three modes mark the
            // connection info as read-only.
            if ((options ?? "").ToUpperInvariant().Contains(OPTION_READONLY))
            {
                m_connectionString = m_connectionString + "Mode=Read Only" + ";Temp Path=" + Path.GetTempPath() + ";";
                m_connectionInfo.ReadOnly = true;
            }
            else if ((options ?? "").ToUpperInvariant().Contains(OPTION_EXCLUSIVE))
            {
                m_connectionString = m_connectionString + "Mode=Exclusive" + ";";
                m_connectionInfo.ReadOnly = true;
            }
            else if ((options ?? "").ToUpperInvariant().Contains(OPTION_FILESHAREDREAD))
            {
                m_connectionString = m_connectionString + "File Mode=Shared Read" + ";";
                m_connectionInfo.ReadOnly = true;
            }

            m_connectionInfo.DatabaseType = DatabaseType.SQLCE;
            m_connectionInfo.DataSource = dataPath;
            // DatabaseName holds only the file name with its extension, such as "Sales.sdf", and
            // DataSource holds the folder. ChangeDatabase, BackupTo and FileLocation rebuild or
            // use the path from these two.
            if (!string.IsNullOrEmpty(databaseName))
            {
                m_connectionInfo.DatabaseName = Path.GetFileName(filePath);
            }
            else
            {
                m_connectionInfo.DatabaseName = null;
            }
            m_connectionInfo.UserName = userName;
            m_connectionInfo.Password = password;
            m_connectionInfo.Encrypted = isEncrypted;

            m_connectionInfo.Options = options;
            // With a database name, the folder and extension come from the resolved file path.
            // Without one, the folder is the whole path and no extension is recorded.
            if (!string.IsNullOrEmpty(databaseName))
            {
                m_connectionInfo.ServerDataFolder = Path.GetDirectoryName(filePath);
                m_connectionInfo.FileBaseExtension = Path.GetExtension(filePath);
            }
            else
            {
                m_connectionInfo.ServerDataFolder = filePath;
                m_connectionInfo.FileBaseExtension = null;
            }
            m_connectionInfo.ConnectionString = m_connectionString;
        }

        /// <summary>
        /// Is this provider entity capable
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public override bool EntityCapable => true;

        /// <summary>
        /// Getting the connection (SQLCE|SQLite|SQLServer)
        /// </summary>
        [System.ComponentModel.ReadOnly(true)]
        public override DbConnection Connection
        {
            // Creates the SqlCeConnection once and then returns the same instance on every later
            // access. The connection is not opened here; callers open it when needed.
            get
            {
                try
                {
                    // connection creation
                    if (m_connection == null)
                    {
                        m_connection = new SqlCeConnection(m_connectionString);
                    }
                }
                catch (Exception ex)
                {
                    // A failure to create the connection is rethrown as the error that
                    // Data.GenerateError builds, with the connection string attached.
                    throw Data.GenerateError("SQLCE.ConnectionProvider", "Connection", DataErrors.CannotCreateConnection,
                        ex, m_connectionString);
                }

                return m_connection;
            }
        }

        /// <summary>
        /// Resetting the connection
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            // Dropping the reference makes the next Connection access build a new connection from
            // the current m_connectionString, for example after ChangeDatabase has rebuilt it.
            m_connection = null;
        }

        /// <summary>
        /// Changing database
        /// </summary>
        /// <param name="databaseName">new database name</param>
        public override void ChangeDatabase(string databaseName)
        {
            base.ChangeDatabase(databaseName);

            // An empty name leaves the connection string and database name unchanged here.
            if (!string.IsNullOrEmpty(databaseName))
            {
                // The new name is resolved inside the existing DataSource folder, and ".sdf" is
                // added when it is missing, as in the constructor.
                string fileData = Path.Combine(m_connectionInfo.DataSource, databaseName); // including place itself
                if (!fileData.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase))
                {
                    fileData = fileData + ".sdf";
                }

                m_connectionString = "Data Source=" + fileData
                                    + ";Persist Security Info=True"
                                    + ";SSCE:Max Database Size=4091"
                                    + ";Encrypt=False"
                                    + ";";

                // Only the READONLY and EXCLUSIVE modes are reapplied from the stored options
                // here; the base settings match the constructor.
                if ((m_connectionInfo.Options ?? "").ToUpperInvariant().Contains(OPTION_READONLY))
                {
                    m_connectionString = m_connectionString + "Mode=Read Only" + ";Temp Path=" + Path.GetTempPath() + ";";
                    m_connectionInfo.ReadOnly = true;
                }
                else if ((m_connectionInfo.Options ?? "").ToUpperInvariant().Contains(OPTION_EXCLUSIVE))
                {
                    m_connectionString = m_connectionString + "Mode=Exclusive" + ";";
                    m_connectionInfo.ReadOnly = true;
                }
                
                m_connectionInfo.DatabaseName = Path.GetFileName(fileData);
                m_connectionInfo.ConnectionString = m_connectionString;
            }
        }

        /// <summary>
        /// Disposing all instances allocating the memory for this object
        /// </summary>
        /// <param name="disposing">parameter for regular disposing</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_connection != null)
                {
                    // Errors from Close are ignored so that Dispose still runs and the field is
                    // still cleared.
                    if (m_connection.State != ConnectionState.Closed)
                    {
                        try
                        {
                            m_connection.Close();
                        }
                        catch (Exception)
                        {
                            // do nothing
                        }
                    }
                    m_connection.Dispose();
                }
            }

            // The reference is cleared whether or not disposing is true.
            m_connection = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Checking for connection and initializing its properties by server connection possibilities
        /// </summary>
        public override void CheckConnection()
        {
            // Reports its outcome only through m_checkState and m_connectionInfo.ServerError,
            // never by throwing. The fields are cleared first, so a failed check leaves them
            // empty.
            base.CheckConnection();

            m_connectionInfo.ServerVersion = "";
            m_connectionInfo.ServerSchema = null;
            m_connectionInfo.ServerDataFolder = null;
            m_connectionInfo.Workstation = "";
            m_connectionInfo.ConnectionState = ConnectionState.Closed;
            m_connectionInfo.ServerError = null;

            try
            {
                string errorMsg = Core.Translation.Msg(CLASS_NAME, "MsgInvalidDataFile", "Invalid data file or data file not accessible!");

                // Takes the file path back out of the connection string, so the check follows any
                // change made by ChangeDatabase.
                string fileData = Data.GetPartFromConnectionString(m_connectionString, "Data Source=");
                // A missing file raises an exception that the catch below turns into
                // CannotConnect.
                if (!File.Exists(fileData))
                {
                    throw new FileNotFoundException(errorMsg);
                }

                // The file is known to exist at this point, so dataPath is always its folder, and
                // write access is checked on that folder.
                string dataPath = File.Exists(fileData) ? Path.GetDirectoryName(fileData) : fileData;
                if (!CoreLib.CheckWriteAccess(dataPath))
                {
                    throw new Exception(Core.Translation.Msg(CLASS_NAME, "MsgInvalidDataDirectory", "Invalid data directory or data directory not accessible!"));
                }

                m_connectionInfo.ServerDataFolder = dataPath;
                m_connectionInfo.Workstation = Environment.MachineName;

                // Opens a separate short-lived connection only to read the server version and the
                // connection state, then closes it; m_connection is not touched.
                if (fileData != dataPath)
                {
                    if (File.Exists(fileData))
                    {
                        SqlCeConnection c = new SqlCeConnection(m_connectionString);
                        c.Open();
                        m_connectionInfo.ServerVersion = c.ServerVersion;
                        m_connectionInfo.ServerSchema = null;
                        m_connectionInfo.ConnectionState = c.State;
                        c.Close();
                    }
                    else
                    {
                        throw new Exception(errorMsg);
                    }
                }
                // Reached only when the file exists, its folder is writable and the test open
                // succeeded.
                m_checkState = CheckStateType.Successful;
            }
            catch (Exception ex)
            {
                m_connectionInfo.ServerError = ex;
                m_checkState = CheckStateType.CannotConnect;
            }
        }

        /// <summary>
        /// Creating a new database together with all dependant database objects
        /// </summary>
        /// <param name="dataSource">dataSource on server</param>
        /// <param name="databaseName">database name</param>
        /// <param name="userName">user of server</param>
        /// <param name="password">password of server</param>
        /// <param name="error">error details</param>
        /// <returns>true if ok else false</returns>
        public static bool CreateDatabase(string dataSource, string databaseName, string onFolder, string userName, string password, out Exception error)
        {
            // Static, so it works without an instance and builds its own connection string.
            string className = Data.AssemblyInfo[0] + ".SQLCE.ConnectionProvider";
            Core.Logging.FunctionEntry(className, "CreateDatabase");

            error = null;

            // When onFolder is empty, the file goes under dataSource. When both are empty,
            // databaseName alone is used as the path, relative to the current directory.
            if (string.IsNullOrEmpty(onFolder))
            {
                onFolder = dataSource;
            }
            string filePath =
                string.IsNullOrEmpty(onFolder) ? databaseName : Path.Combine(onFolder, databaseName);
            if (!filePath.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase))
            {
                filePath = filePath + ".sdf";
            }

            string connectionString = "Data Source=" + filePath
                                        + ";Persist Security Info=True"
                                        + ";SSCE:Max Database Size=4091"
                                        + ";Encrypt=False"
                                        + ";";
            SqlCeEngine engine = null;
            try
            {
                // Any existing file at the target path is deleted first, so an existing database
                // there is replaced by an empty one.
                CoreLib.DeleteFile(filePath);
                engine = new SqlCeEngine(connectionString);
                engine.CreateDatabase();
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                // The error is built and logged but not thrown; the caller receives it through
                // error and a false return.
                Data.GenerateError(className, "CreateDatabase", DataErrors.CannotCreateDatabase, ex, connectionString);
            }
            finally
            {
                // The engine is disposed on both the success and the failure path, and the exit is
                // logged after the return value is set.
                engine?.Dispose();engine = null;
                Core.Logging.FunctionExit(className, "CreateDatabase");
            }
            return false;
        }

        /// <summary>
        /// Dropping the database with all dependant database objects files
        /// </summary>
        /// <param name="dataSource">dataSource on server</param>
        /// <param name="databaseName">database name</param>
        /// <param name="error">error details</param>
        /// <returns>true if ok else false</returns>
        public static bool DropDatabase(string dataSource, string databaseName, string userName, string password, out Exception error)
        {
            string className = Data.AssemblyInfo[0] + ".SQLCE.ConnectionProvider";
            Core.Logging.FunctionEntry(className, "DropDatabase");

            error = null;

            // With no databaseName, dataSource itself is taken as the file path; ".sdf" is added
            // in either case when it is missing.
            string filePath = dataSource;
            if (!string.IsNullOrEmpty(databaseName))
            {
                filePath = Path.Combine(dataSource, databaseName);
            }
            if (!filePath.EndsWith(".sdf", StringComparison.OrdinalIgnoreCase))
            {
                filePath = filePath + ".sdf";
            }
            try
            {
                // Returns whatever CoreLib.DeleteFile reports; only an exception sets error.
                return CoreLib.DeleteFile(filePath);
            }
            catch (Exception ex)
            {
                error = ex;
                Data.GenerateError(className, "DropDatabase", DataErrors.CannotCreateDatabase, ex, filePath);
            }
            finally
            {
                Core.Logging.FunctionExit(className, "DropDatabase");
            }
            return false;
        }

        /// <summary>
        /// Renaming always returns false and leaves error null.
        /// </summary>
        public static bool RenameDatabase(string dataSource, string oldName, string newName, string userName, string password, out Exception error)
        {
            error = null;
            return false;
        }

        /// <summary>
        /// Getting the scalar for given query
        /// </summary>
        /// <param name="query">SQL query</param>
        /// <param name="error">error details</param>
        /// <returns>null if error or not found value else value</returns>
        public override object ExecuteScalar(string query, out Exception error)
        {
            base.ExecuteScalar(query, out error);

            object result = null;

            try
            {
                // Reading Connection creates m_connection if needed, so the direct field use below
                // is non-null. The connection is left open afterwards.
                if (Connection.State != ConnectionState.Open)
                {
                    m_connection.Open();
                }
                using (SqlCeCommand command = new SqlCeCommand(query, m_connection))
                {
                    result = command.ExecuteScalar();
                }
                // SQL NULL is turned into null, so a null result can mean no row, a NULL value or
                // an error; only error tells these cases apart.
                if (result == DBNull.Value)
                {
                    result = null;
                }
            }
            catch (Exception ex)
            {
                error = ex;
            }
            return result;
        }

        /// <summary>
        /// Executing the command for given query
        /// </summary>
        /// <param name="command">SQL query</param>
        /// <param name="error">error details</param>
        /// <returns>-1 if error fount else number of affected row(s)</returns>
        public override int ExecuteCommand(string command, out Exception error)
        {
            base.ExecuteCommand(command, out error);

            int result = 0;

            try
            {
                if (Connection.State != ConnectionState.Open)
                {
                    m_connection.Open();
                }
                using (SqlCeCommand sqlCommand = new SqlCeCommand(command, m_connection))
                {
                    result = sqlCommand.ExecuteNonQuery();
                }
                // ExecuteNonQuery gives -1 for statements that affect no rows, such as DDL.
                // Mapping it to 0 leaves -1 to mean only that an exception occurred.
                if (result == -1)
                {
                    result = 0;
                }
            }
            catch (Exception ex)
            {
                error = ex;
                result = -1;
            }
            return result;
        }

        /// <summary>
        /// Backup of database
        /// </summary>
        /// <param name="filePath">backup folder path</param>
        /// <param name="description">description of backup</param>
        /// <param name="error">error details</param>
        /// <returns>true if ok else false</returns>
        public override bool BackupTo(string filePath, string description, out Exception error)
        {
            string className = Data.AssemblyInfo[0] + ".SQLCE.ConnectionProvider";
            Core.Logging.FunctionEntry(className, "BackupTo");

            error = null;

            Core.BaseReaderWriter writer = new Core.BaseReaderWriter();
            // The description file is named after the backup path, for example backup.sdf gives
            // backup.sdf.description.txt. It is opened before the try block, so it also receives
            // the error message on failure.
            writer.OpenWriter(filePath + ".description.txt", true);
            try
            {
                string databaseFile = m_connectionInfo.DataSource;
                string databaseName = m_connectionInfo.DatabaseName;

                CoreLib.CreateDirectory(Path.GetDirectoryName(filePath), true);
                // Copies the current database file, made from the DataSource folder and the
                // DatabaseName file name, over any existing file at filePath.
                File.Copy(Path.Combine(databaseFile, databaseName), filePath, true);
                writer.WriteText(description);
                writer.WriteNewLine();
                writer.WriteText("Successfully backuped!");
                writer.WriteNewLine();
                return true;
            }
            catch (Exception ex)
            {
                error = ex;
                writer?.WriteText(ex.Message);
                Data.GenerateError(className, "BackupTo", 12, ex, filePath);
            }
            finally
            {
                // The writer is closed on both success and failure, after the return value has
                // been decided.
                writer?.Close();
                Core.Logging.FunctionExit(className, "BackupTo");
            }
            return false;
        }

        /// <summary>
        /// Getting the file location for the database (or database server)
        /// </summary>
        /// <param name="databaseName">database name</param>
        /// <param name="error">error details</param>
        /// <returns>null if not found else file location</returns>
        public override string FileLocation(string databaseName, out Exception error)
        {
            error = null;
            string ret = null;

            try
            {
                return m_connectionInfo.DataSource;
            }
            catch (Exception ex)
            {
                error = ex;
            }
            return ret;
        }

        public override bool UpdateVersion(string versionTable, Guid versionKey, string updateVersion, DateTime updateDateTime, out Exception error)
        {
            error = null;

            // Text values are quote-escaped. The table name is placed inside brackets and the Guid
            // is inserted in its default string form.
            string sql = "UPDATE [" + versionTable + "] " +
                   " SET [VER_Version] = '" + EscapeSqlText(updateVersion) + "'," +
                   "     [VER_Date] = '" + CoreLib.ToSqlDate(updateDateTime) + "'," +
                   "     [VER_TimeStamp] = '" + CoreLib.ToSqlDate(DateTime.Now) + "' " +
                   " WHERE ([VER_PK] = '" + versionKey + "')";
            // Succeeds only when at least one row was updated. No matching VER_PK (0 rows) and an
            // error (-1) both give false.
            if (ExecuteCommand(sql, out error) > 0)
            {
                return true;
            }
            return false;
        }

        public override bool ExistSqlUpdate(string logTable, Guid logTag)
        {
            // Any log row carrying the tag counts as existing. A query error also yields null and
            // therefore false.
            string sql = "SELECT TOP 1 [L_Reference_REF] FROM [" + logTable + "] WHERE [L_Reference_REF] = '" + logTag + "'";
            Exception error;
            if (ExecuteScalar(sql, out error) != null)
            {
                return true;
            }
            return false;
        }

        public override bool CloseSqlUpdate(string logTable, Guid logTag, string logKey, string logDescr, string logVersion, string logSql)
        {
            // Each call adds a new log row with a fresh primary key and the fixed type 'SQL-UPD',
            // stamped with the current local time.
            string sql = "INSERT INTO [" + logTable + "] " +
                    "([L_PK], [L_Reference_REF], [L_Key], [L_Type], [L_DateTime], [L_Appendix], [L_Version], [L_Memo]) " +
                    "VALUES ('" + Guid.NewGuid() + "', '" + logTag + "', '" + EscapeSqlText(logKey) + "', 'SQL-UPD', '" + CoreLib.ToSqlDate(DateTime.Now) + "', " +
                                "'" + EscapeSqlText(logDescr) + "', '" + EscapeSqlText(logVersion) + "', '" + EscapeSqlText(logSql) + "')";
            Exception error;
            // Only an error (-1) gives false; an insert that affected 0 rows still reports true.
            if (ExecuteCommand(sql, out error) < 0)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Escaping a text value for use inside a quoted SQL literal
        /// </summary>
        /// <param name="value">text value</param>
        /// <returns>escaped text value</returns>
        private static string EscapeSqlText(string value)
        {
            // Doubles single quotes, so O'Brien becomes O''Brien inside a quoted literal. Null
            // stays null and then concatenates as an empty literal ''.
            return value?.Replace("'", "''");
        }

        /// <summary>
        /// Getting the type for current object
        /// </summary>
        /// <returns>type of current object</returns>
        public override Type GetType()
        {
            // Always reports ConnectionProvider, even for a subclass instance.
            return typeof(ConnectionProvider);
        }

        /// <summary>
        /// Builds a parameterised INSERT but does not execute it. The caller sets the parameter
        /// values, and null is returned when no field is mapped.
        /// </summary>
        public override DbCommand CreateInsertCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            // Uses the m_connection field as it is now; the Connection property is not read here.
            cmd.Connection = m_connection;
            cmd.CommandType = CommandType.Text;

            SqlDbType colType;
            string colNames = null;
            string colValues = null;
            // Only fields with Index >= 0 take part. PrepareMapping gives Index -2 to columns
            // outside a non-empty field map, so those are left out.
            foreach (var colField in fieldMapping.Where(r => r.Value.Index >= 0))
            {
                // Any type name not listed below, including a null one, becomes NVarChar.
                colType = SqlDbType.NVarChar;
                switch ((colField.Value.Type ?? "").ToUpperInvariant())
                {
                    case "REC_GUID":
                    case "GUID":
                        colType = SqlDbType.UniqueIdentifier;
                        break;
                    case "CHAR":
                    case "BITMASK_TYPE":
                        colType = SqlDbType.Char;
                        break;
                    case "NTEXT":
                    case "SHAPE_TYPE":
                        colType = SqlDbType.NText;
                        break;
                    case "INT":
                    case "SORT_TYPE":
                        colType = SqlDbType.Int;
                        break;
                    case "LONG":
                    case "BIGINT":
                        colType = SqlDbType.BigInt;
                        break;
                    case "DECIMAL":
                    case "DECIMAL_TYPE":
                    case "FLOAT":
                    case "SYS_TYPE":
                        colType = SqlDbType.Decimal;
                        break;
                    case "DATETIME":
                    case "SMALLDATETIME":
                        colType = SqlDbType.DateTime;
                        break;
                    case "BOOL":
                    case "BIT":
                        colType = SqlDbType.Bit;
                        break;
                    case "VARBINARY":
                    case "SONAR_TYPE":
                        colType = SqlDbType.VarBinary;
                        break;
                }
                // Column and placeholder lists carry a trailing ", " that is cut off below. For
                // example, fields Name and Qty give INSERT INTO [T] (Name, Qty) VALUES (@Name,
                // @Qty).
                colNames = colNames + colField.Value.Name + ", ";
                colValues = colValues + "@" + colField.Value.Name + ", ";
        
                // Each parameter is named after its field, so its "@" name matches the placeholder
                // written into the values list.
                DbParameter dbParam = CreateParameter(colField.Value.Name, (int)colType, colField.Value.Length);
                cmd.Parameters.Add(dbParam);
            }

            if (!string.IsNullOrEmpty(colNames) && !string.IsNullOrEmpty(colValues))
            {
                colNames = colNames.Substring(0, colNames.Length - 2);
                colValues = colValues.Substring(0, colValues.Length - 2);
                cmd.CommandText = "INSERT INTO [" + table + "] (" + colNames + ") " +
                                  "VALUES (" + colValues + ")";
                return cmd;
            }

            return null;
        }

        /// <summary>
        /// Works like CreateInsertCommand but builds SET pairs instead of column and value lists.
        /// </summary>
        public override DbCommand CreateUpdateCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null, string where = null)
        {
            SqlCeCommand cmd = new SqlCeCommand();
            cmd.Connection = m_connection;
            cmd.CommandType = CommandType.Text;

            SqlDbType colType;
            string colNames = null;
            foreach (var colField in fieldMapping.Where(r => r.Value.Index >= 0))
            {
                colType = SqlDbType.NVarChar;
                switch ((colField.Value.Type ?? "").ToUpperInvariant())
                {
                    case "REC_GUID":
                    case "GUID":
                        colType = SqlDbType.UniqueIdentifier;
                        break;
                    case "CHAR":
                    case "BITMASK_TYPE":
                        colType = SqlDbType.Char;
                        break;
                    case "NTEXT":
                    case "SHAPE_TYPE":
                        colType = SqlDbType.NText;
                        break;
                    case "INT":
                    case "SORT_TYPE":
                        colType = SqlDbType.Int;
                        break;
                    case "LONG":
                    case "BIGINT":
                        colType = SqlDbType.BigInt;
                        break;
                    case "DECIMAL":
                    case "DECIMAL_TYPE":
                    case "FLOAT":
                    case "SYS_TYPE":
                        colType = SqlDbType.Decimal;
                        break;
                    case "DATETIME":
                    case "SMALLDATETIME":
                        colType = SqlDbType.DateTime;
                        break;
                    case "BOOL":
                    case "BIT":
                        colType = SqlDbType.Bit;
                        break;
                    case "VARBINARY":
                    case "SONAR_TYPE":
                        colType = SqlDbType.VarBinary;
                        break;
                }
                // Each mapped field adds "Name=@Name, "; the last separator is removed below.
                colNames = colNames + colField.Value.Name + "=" + "@" + colField.Value.Name + ", ";

                DbParameter dbParam = CreateParameter(colField.Value.Name, (int)colType, colField.Value.Length);
                cmd.Parameters.Add(dbParam);
            }

            if (!string.IsNullOrEmpty(colNames))
            {
                colNames = colNames.Substring(0, colNames.Length - 2);
                cmd.CommandText = "UPDATE [" + table + "] SET " + colNames;
                // The where text is appended unchanged inside parentheses. Without it, the UPDATE
                // applies to every row of the table.
                if (!string.IsNullOrEmpty(where))
                {
                    cmd.CommandText = cmd.CommandText + " WHERE (" + where + ")";
                }
                return cmd;
            }

            return null;
        }

        public override DbParameter CreateParameter(string fieldName, int dataType, int? size = null)
        {
            // The int dataType is cast straight back to SqlDbType, so callers pass SqlDbType
            // values as int, as the command builders do.
            SqlCeParameter dbParam = new SqlCeParameter("@" + fieldName, (SqlDbType)dataType);
            dbParam.SourceColumn = fieldName;
            // Size is set only when given, so a field with a null Length leaves the parameter size
            // to the provider.
            if (size != null)
            {
                dbParam.Size = (int)size;
            }
            return dbParam;
        }
        #endregion
    }
}
