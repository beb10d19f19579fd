/*
 * Opens, configures and maintains SQLite database files for the data layer, and rebuilds older
 * project files into new ones. Each instance derives a connection string from a folder plus
 * database name, or takes a ready one, and stores the details in the inherited m_connectionInfo.
 * It creates the SQLiteConnection lazily on first use, and ChangeDatabase, Reset and Dispose drop
 * it so the next access builds a fresh one. The query, version-log and backup methods all go
 * through that shared connection and report failures through out parameters rather than throwing.
 * Static helpers create, delete or convert database files without an instance.
 */
using TORLATIX.Core;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using System.Reflection;

namespace TORLATIX.Data.SQLITE
{
    /// <summary>
    /// Provider for file-based SQLite databases; it keeps a single connection object per instance
    /// in m_connection, created on demand from m_connectionString.
    /// </summary>
    public class ConnectionProvider : TORLATIX.Data.BaseProvider, IDisposable
    {
        /// <summary>
        /// Scope key passed to Translation.Msg so the messages of this class are looked up under
        /// one name.
        /// </summary>
        private const string CLASS_NAME = "TORLATIX.Data.SQLITE.ConnectionProvider";

        #region Definitions
        /// <summary>
        /// Options e.g. read only etc ...
        /// </summary>
        public const string OPTION_READONLY                  = "READONLY";
        /// <summary>
        /// Matched as a case-insensitive substring of the options string, but it adds nothing to
        /// the connection string.
        /// </summary>
        public const string OPTION_EXCLUSIVE                 = "EXCLUSIVE";
        /// <summary>
        /// Provider invariant name stored in m_providerName by both constructors.
        /// </summary>
        public const string OPTION_PROVIDER                  = "System.Data.SQLite";
        #endregion

        /// <summary>
        /// Created only by the Connection getter; ChangeDatabase, Reset and Dispose set it back to
        /// null so the next access rebuilds it.
        /// </summary>
        private SQLiteConnection m_connection                   = null;

        #region Member of DbConnection
        /// <summary>
        /// Returns an unopened connection; the caller owns it and must open and dispose it.
        /// </summary>
        public static DbConnection CreateConnection(string connectionString)
        {
            return new SQLiteConnection(connectionString);
        }
        /// <summary>
        /// Wraps the path in double quotes so paths with spaces or semicolons survive parsing; for
        /// C:\a b\x.db3 the result starts with Data source="C:\a b\x.db3".
        /// </summary>
        public static string CreateConnectionString(string dbFile)
        {
            return "Data source=\"" + dbFile + "\";Version=3;BinaryGuid=False;UseUTF16Encoding=True;";
        }
        /// <summary>
        /// Decides from the stored version string whether ConvertVC500Db should run, opening the
        /// file just long enough to read it.
        /// </summary>
        public static bool IsConvertVC500DbRequired(string dbFile)
        {
            using (var connection = new SQLiteConnection(ConnectionProvider.CreateConnectionString(dbFile), true))
            {
                connection.Open();
                Version version = null;
                var dtTables = new DataTable();
                var dtViews = new DataTable();
                using (var cmd = connection.CreateCommand())
                {
                    // Reads the schema catalogue so the version table can be looked for by name
                    // before querying it.
                    cmd.CommandText = "SELECT * FROM sqlite_master WHERE type='table'";
                    using (var sda = new SQLiteDataAdapter(cmd))
                    {
                        sda.Fill(dtTables);
                    }
                    cmd.CommandText = "SELECT * FROM sqlite_master WHERE NOT type='table'";
                    using (var sda = new SQLiteDataAdapter(cmd))
                    {
                        sda.Fill(dtViews);
                    }

                    // An empty command text marks that no version table was found, so no scalar
                    // query is run.
                    cmd.CommandText = string.Empty;
                    // USRVER is checked first, so it wins when both version tables exist.
                    if (dtTables.AsEnumerable().Any(t => t.Field<string>("name") == "USRVER"))
                    {
                        cmd.CommandText = "SELECT VER_Version FROM USRVER";
                    }
                    else if (dtTables.AsEnumerable().Any(t => t.Field<string>("name") == "METAVER"))
                    {
                        cmd.CommandText = "SELECT VER_Version FROM METAVER";
                    }
                    if (cmd.CommandText != string.Empty)
                    {
                        // A null or unparsable value leaves version null instead of throwing.
                        Version.TryParse(Convert.ToString(cmd.ExecuteScalar()), out version);
                    }
                }

                connection.Close();

                return (version?.Revision <= 50);
            }
        }
        /// <summary>
        /// Rebuilds the database file by reading every eligible table into memory, creating a new
        /// file from the stored DDL, copying rows in batches, and swapping the files. It returns
        /// true once the swap is done, and exceptions from SQLite or file IO propagate to the
        /// caller.
        /// </summary>
        public static bool ConvertVC500Db(string dbFile, Action<string> notificationMessage)
        {
            bool converted = false;
            //read whole, manipulate in memory and write to new file
            using (var connection = new SQLiteConnection(ConnectionProvider.CreateConnectionString(dbFile), true))
            {
                // The source stays open until all rows are read and the new file is written, and
                // it is closed before the file swap.
                connection.Open();
                var dtTables = new DataTable();
                var dtViews = new DataTable();
                using (var cmd = connection.CreateCommand())
                {
                    cmd.CommandText = "SELECT * FROM sqlite_master WHERE type='table'";
                    using (var sda = new SQLiteDataAdapter(cmd))
                    {
                        // Rows of type table carry each table's name and its CREATE statement in
                        // the sql column, reused later to recreate it.
                        sda.Fill(dtTables);
                    }
                    cmd.CommandText = "SELECT * FROM sqlite_master WHERE NOT type='table'";
                    using (var sda = new SQLiteDataAdapter(cmd))
                    {
                        // Everything that is not a table, such as views, indexes and triggers, is
                        // replayed after the data has been copied.
                        sda.Fill(dtViews);
                    }
                }

                if (notificationMessage != null)
                {
                    notificationMessage(TORLATIX.Core.Translation.Msg(CLASS_NAME, "SQLiteConvert_1", "Starting conversion of SQLite project"));
                }

                // Per table name: the rows as object arrays and the column names in reader order.
                // Both are filled in the same pass so their indexes line up.
                var data = new Dictionary<string, List<object[]>>();
                var fields = new Dictionary<string, List<string>>();
                foreach (DataRow row in dtTables.Rows)
                {
                    var tableName = row.Field<string>("name");
                    // Any table whose name contains an underscore, including SQLite's own sqlite_
                    // tables, is neither read nor recreated.
                    if (tableName.Contains("_"))
                        continue;
                    var table = new List<object[]>();
                    using (var cmd = connection.CreateCommand())
                    {
                        if (tableName == "SECOBS")
                        {
                            // This first query only serves to learn the column names of SECOBS, so
                            // the column list can be rebuilt with one expression swapped in.
                            cmd.CommandText = "SELECT * FROM SECOBS";
                            var fieldNames = new List<string>();
                            using (var reader = cmd.ExecuteReader())
                            {
                                for (int i = 0; i < reader.FieldCount; i++)
                                {
                                    var fieldName = reader.GetName(i);
                                    //this field has been modified, converted as string and need to be converted back
                                    if (fieldName == "OBS_AtJoint")
                                    {
                                        // The stored value is read through SQLite printf as hex
                                        // text, with NULL replaced by 999 first. So NULL becomes
                                        // "3e7", 0 becomes "0", and 1 becomes "1".
                                        fieldName = "printf('%x',ifnull(OBS_AtJoint,999)) AS tempP1";
                                    }
                                    fieldNames.Add(fieldName);
                                }
                            }
                            // The rebuilt list keeps the original column order, so tempP1 sits at
                            // the position OBS_AtJoint had.
                            cmd.CommandText = "SELECT " + string.Join(",", fieldNames) + " FROM SECOBS";
                        }
                        else
                        {
                            cmd.CommandText = "SELECT * FROM " + tableName;
                        }
                        using (var reader = cmd.ExecuteReader())
                        {
                            var names = new List<string>();
                            for (int i = 0; i < reader.FieldCount; i++)
                            {
                                var fieldName = reader.GetName(i);
                                // Restores the real column name so the later INSERT targets
                                // OBS_AtJoint and not the alias.
                                if (fieldName == "tempP1")
                                {
                                    fieldName = "OBS_AtJoint";
                                }
                                names.Add(fieldName);
                            }
                            // Add throws on a duplicate key, but table names in sqlite_master are
                            // unique.
                            fields.Add(tableName, names);
                            while (reader.Read())
                            {
                                // FieldCount equals names.Count here, so every column index has a
                                // slot.
                                object[] values = new object[reader.FieldCount];
                                for (int i = 0; i < names.Count; i++)
                                {
                                    try
                                    {
                                        // A value the provider cannot convert is reported through
                                        // ProgressNotification and left as null in the array;
                                        // reading goes on with the next column.
                                        values[i] = reader.GetValue(i);
                                    }
                                    catch (Exception ex)
                                    {
                                        var err = new TORLATIXGeneralException(TORLATIX.Core.Translation.Msg(CLASS_NAME, "SQLiteConvert_Err1", "Invalid data found in {0} of table {1}. Unable to convert value.", names[i], tableName), ex);
                                        ProgressNotification.ProgressException(null, err);
                                    }
                                }
                                // Turns the hex text back into the stored form: "3e7" (the NULL
                                // marker) back to null, and "0" or "1" to integers. Any other text
                                // stays as the hex string.
                                if(tableName == "SECOBS")
                                {
                                    //special case: convert "OBS_AtJoint" from string to int
                                    int ordinal = reader.GetOrdinal("tempP1");
                                    string prefix = Convert.ToString(values[ordinal]);
                                    if (prefix == "3e7")
                                    {
                                        values[ordinal] = null;
                                    }
                                    else if (prefix == "0")
                                    {
                                        values[ordinal] = 0;
                                    }
                                    else if (prefix == "1")
                                    {
                                        values[ordinal] = 1;
                                    }
                                }
                                table.Add(values);
                            }
                        }
                        data.Add(tableName, table);
                    }
                }

                if (notificationMessage != null)
                {
                    notificationMessage(TORLATIX.Core.Translation.Msg(CLASS_NAME, "SQLiteConvert_2", "Data read. Creating target database."));
                }

                // The new file is written next to the original under a random GUID name with the
                // .$$$ extension, so it cannot clash with the original file.
                string tempDb = Path.Combine(Path.GetDirectoryName(dbFile), Guid.NewGuid().ToString() + ".$$$");
                using (var tempConnection = new SQLiteConnection(ConnectionProvider.CreateConnectionString(tempDb), true))
                {
                    tempConnection.Open();
                    // Iterates dtTables in the same order and with the same underscore filter as
                    // the read pass, so every key looked up below exists.
                    foreach (DataRow row in dtTables.Rows)
                    {
                        var tableName = row.Field<string>("name");
                        if (tableName.Contains("_"))
                            continue;

                        var fieldNames = fields[tableName];
                        var tableData = data[tableName];
                        // The original CREATE TABLE text is replayed verbatim, so column types,
                        // constraints and defaults match the source.
                        string sql = row.Field<string>("sql");
                        using (var cmd = tempConnection.CreateCommand())
                        {
                            //create table(s)
                            cmd.CommandText = sql;
                            // The table must exist before any batch insert, and views are created
                            // only after all tables.
                            cmd.ExecuteNonQuery();

                            //insert records
                            int pageSize = 10;
                            for (int i = 0; i < tableData.Count;)
                            {
                                // Rows go in batches of up to ten per INSERT; with 23 rows, i
                                // takes the values 0, 10 and 20, and runCount is 10, 10 and then
                                // 3.
                                var runCount = Math.Min(pageSize, tableData.Count - i);
                                // Row 0 gives only the initial parameter values; the second inner
                                // loop replaces each with the real row's value.
                                var dtInsert = tableData[0];
                                // Builds one multi-row VALUES clause with names of the form
                                // @p{field}_{row}. For fields A and B and runCount 2 this gives
                                // (@pA_0,@pB_0), (@pA_1,@pB_1).
                                cmd.CommandText = "INSERT INTO " + tableName + " (" + string.Join(",", fieldNames) + ") VALUES " + string.Join(", ", Enumerable.Range(0, runCount).Select(index => "(" + string.Join(",", fieldNames.Select(t => string.Format("@p{0}_{1}", t, index))) + ")"));
                                for (int z = 0; z < runCount; z++)
                                {
                                    for (int k = 0; k < fieldNames.Count; k++)
                                    {
                                        string fieldName = fieldNames[k];
                                        var p = cmd.CreateParameter();
                                        // Parameters are added row by row and column by column, so
                                        // the parameter for row z and column k sits at index z *
                                        // fieldNames.Count + k.
                                        p.ParameterName = string.Format("p{0}_{1}", fieldName, z);
                                        p.Value = dtInsert[k];
                                        cmd.Parameters.Add(p);
                                    }
                                    for (int k = 0; k < fieldNames.Count; k++)
                                    {
                                        // Takes the value from tableData[i + z], the z-th row of
                                        // the current batch.
                                        cmd.Parameters[z * fieldNames.Count + k].Value = tableData[i + z][k];
                                    }
                                }
                                cmd.ExecuteNonQuery();
                                // Parameters are cleared because each batch recreates them under
                                // the same names.
                                cmd.Parameters.Clear();
                                // Stepping by pageSize is exact for all but the last batch; the
                                // last batch ends the loop because i then exceeds the row count.
                                i += pageSize;
                            }
                        }

                        if (notificationMessage != null)
                        {
                            notificationMessage(TORLATIX.Core.Translation.Msg(CLASS_NAME, "SQLiteConvert_3", "Data for table {0} transferred", tableName));
                        }
                    }

                    using (var cmd = tempConnection.CreateCommand())
                    {
                        //create view(s)
                        foreach (DataRow row in dtViews.Rows)
                        {
                            // Entries with no sql, such as automatic indexes, give an empty string
                            // and are skipped.
                            string sql = Convert.ToString(row["sql"]);
                            if (!string.IsNullOrEmpty(sql))
                            {
                                cmd.CommandText = sql;
                                cmd.ExecuteNonQuery();
                            }
                        }   
                    }
                    tempConnection.Close();

                    if (notificationMessage != null)
                    {
                        notificationMessage(TORLATIX.Core.Translation.Msg(CLASS_NAME, "SQLiteConvert_4", "SQLite project converted"));
                    }
                }

                //finalize
                connection.Close();
                // A copy of the original is kept as dbFile plus .$$$, but only if no such copy
                // exists, so an earlier copy is never overwritten.
                if(!File.Exists(dbFile + ".$$$"))
                    File.Copy(dbFile, dbFile + ".$$$");
                File.Delete(dbFile);
                // The original is deleted before the rebuilt file is copied into its place, and
                // the temporary file is removed afterwards.
                File.Copy(tempDb, dbFile);
                File.Delete(tempDb);
                converted = true;
            }

            return converted;
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Constuctor
        /// </summary>
        public ConnectionProvider(string dataSource, string databaseName, string userName = null, string password = null, bool integratedSecurity = false, bool isEncrypted = false, string options = null)
        {
            // Builds the connection string and the connection info from a folder and an optional
            // database name. A relative folder is resolved against the folder of the executing
            // assembly.
            m_providerName = ConnectionProvider.OPTION_PROVIDER;

            //set the data source
            string dataPath = dataSource;
            // UNC paths (starting with \\) and drive paths (second character ':') count as
            // absolute and are used as given.
            if (dataSource.StartsWith(@"\\", StringComparison.Ordinal) || (dataSource.Length > 1 && dataSource.Substring(1, 1).Equals(@":")))
            {
                dataPath = dataSource;
            }
            else
            {
                //make it absolut => consider that the assembly is located here in server\
                dataPath = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath), dataSource));
            }

            //build the connection string
            string dbName = Path.Combine(dataPath, databaseName??"");
            // ".db3" is appended only for a named database; name "proj" gives ...\data\proj.db3,
            // and "proj.DB3" is kept as is.
            if (!string.IsNullOrEmpty(databaseName))
            {
                if (!dbName.EndsWith(".db3", StringComparison.OrdinalIgnoreCase))
                {
                    dbName += ".db3";
                }
            }
            // Unlike CreateConnectionString, the path is not quoted here.
            m_connectionString = "Data Source=" + dbName + ";Version=3;BinaryGuid=False;UseUTF16Encoding=True;";
            // READONLY is tested first, so when the options hold both words the connection is
            // read-only.
            if ((options ?? "").ToUpperInvariant().Contains(OPTION_READONLY))
            {
                m_connectionString += "Read Only=True;";
                m_connectionInfo.ReadOnly = true;
            }
            else if ((options ?? "").ToUpperInvariant().Contains(OPTION_EXCLUSIVE))
            {
                //DO NOT use EXCLUSIVE in connection string !!!
                //sqlite manager has no write access since locks  
            }

            m_connectionInfo.DatabaseType = DatabaseType.SQLITE;
            m_connectionInfo.DataSource = dataPath;
            // Without a database name, the connection info points at the folder itself and records
            // no database name or file extension.
            if (!string.IsNullOrEmpty(databaseName))
                m_connectionInfo.DatabaseName = Path.GetFileName(dbName);
            else
                m_connectionInfo.DatabaseName = null;
            m_connectionInfo.UserName = userName;
            m_connectionInfo.Password = password;
            m_connectionInfo.Encrypted = isEncrypted;
            m_connectionInfo.Options = options;
            if (!string.IsNullOrEmpty(databaseName))
            {
                m_connectionInfo.ServerDataFolder = Path.GetDirectoryName(dbName);
                m_connectionInfo.FileBaseExtension = Path.GetExtension(dbName);
            }
            else
            {
                m_connectionInfo.ServerDataFolder = dbName;
                m_connectionInfo.FileBaseExtension = null;
            }
            m_connectionInfo.ConnectionString = m_connectionString;
        }

        /// <summary>
        /// Direct Connection
        /// </summary>
        /// <param name="connectionString"></param>
        public ConnectionProvider(string connectionString)
        {
            // Takes the string as given; DataSource and DatabaseName in the connection info stay
            // unset, and anything that reads them gets no value from here.
            m_providerName = ConnectionProvider.OPTION_PROVIDER;

            m_connectionInfo.DatabaseType = DatabaseType.SQLITE;
            m_connectionString = connectionString;
            m_connectionInfo.ConnectionString = connectionString;
        }
        #endregion

        #region Properties

        /// <summary>
        /// Always true for this provider.
        /// </summary>
        [ReadOnly(true)]
        public override bool EntityCapable => true;

        /// <summary>
        /// SQLite ADO.Net Connection Object
        /// </summary>
        [ReadOnly(true)]
        public override DbConnection Connection
        {
            // Creates the connection on first access but does not open it. Callers such as
            // ExecuteScalar open it when its state is not Open.
            get
            {
                try
                {
                    if (m_connection == null)
                    {
                        m_connection = new SQLiteConnection(m_connectionString, true);
                    }
                }
                catch (Exception exc)
                {
                    // A malformed connection string surfaces here as a data error carrying the
                    // connection string.
                    throw Data.GenerateError("SQLite.ConnectionProvider", "Connection", (int)ErrorsBase.ErrorCode.ERR_DATA_UNABLE_TO_CONFIGURE_CONNECTION, exc, m_connectionString);
                }
                return m_connection;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Reset the connection
        /// </summary>
        public override void Reset()
        {
            // Drops the reference without closing it, so the next Connection access builds a new
            // object from the current connection string.
            base.Reset();
            m_connection = null;
        }

        /// <summary>
        /// Change the datasbase
        /// </summary>
        /// <param name="databaseName"></param>
        public override void ChangeDatabase(string databaseName)
        {
            // Does nothing more than the base call when the name is null or empty.
            base.ChangeDatabase(databaseName);

            if (!string.IsNullOrEmpty(databaseName))
            {
                //Change the database
                string fileName = Path.Combine(m_connectionInfo.DataSource, databaseName);
                if (!fileName.EndsWith(".db3", StringComparison.OrdinalIgnoreCase))
                {
                    fileName += ".db3";
                }
                m_connectionString = "Data Source=" + fileName + ";Version=3;BinaryGuid=False;UseUTF16Encoding=True;";
                // Applies the same option rules as the constructor, taken from the options stored
                // at construction.
                if ((m_connectionInfo.Options ?? "").ToUpperInvariant().Contains(OPTION_READONLY))
                {
                    //For read only operations (EE configastions, etc ..)
                    m_connectionString += "Read Only=True;";
                    m_connectionInfo.ReadOnly = true;
                }
                else if ((m_connectionInfo.Options ?? "").ToUpperInvariant().Contains(OPTION_EXCLUSIVE))
                {
                    //DO NOT use EXCLUSIVE in connection string !!!
                    //sqlite manager has no write access since locks  
                }
                m_connectionInfo.DatabaseName = Path.GetFileName(fileName);
                m_connectionInfo.ConnectionString = m_connectionString;

                // The old connection is closed and disposed so that the next Connection access
                // opens the new file.
                if (m_connection != null)
                {
                    if (m_connection.State != ConnectionState.Closed)
                    {
                        m_connection.Close();
                    }
                    m_connection.Dispose();
                    m_connection = null;
                }
            }
        }

        /// <summary>
        /// Close errors are swallowed so that disposal always finishes and the base class is still
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_connection != null)
                {
                    if (m_connection.State != ConnectionState.Closed)
                    {
                        try
                        {
                            m_connection.Close();
                        }
                        catch (Exception)
                        {
                            //Nothing todo
                        }
                    }
                    m_connection.Dispose();
                }
            }
            // Cleared on both paths, so a call from a finalizer also leaves no reference behind.
            m_connection = null;

            base.Dispose(disposing);
        }


        #region Check routines

        /// <summary>
        /// Check the Connection
        /// </summary>
        public override void CheckConnection()
        {
            // Fills the connection info with server details and sets m_checkState to Successful or
            // CannotConnect; failures are stored in ServerError and not thrown.
            base.CheckConnection();

            // Fields are cleared first, so after a failed check they stay empty except
            // ServerError.
            m_connectionInfo.ServerVersion = "";
            m_connectionInfo.ServerSchema = null;
            m_connectionInfo.ServerDataFolder = null;
            m_connectionInfo.Workstation = "";
            m_connectionInfo.ConnectionState = ConnectionState.Closed;
            m_connectionInfo.ServerError = null;
            try
            {
                // A path ending in .db3 is treated as a file and its folder is checked; any other
                // value is treated as the folder itself.
                string dataSource = Data.GetPartFromConnectionString(m_connectionString, "Data Source=");
                string dataFolder = "";
                if (dataSource.EndsWith(".db3", StringComparison.OrdinalIgnoreCase))
                {
                    dataFolder = Path.GetDirectoryName(dataSource);
                }
                else
                {
                    dataFolder = dataSource;
                }

                // Writeable?
                if (!CoreLib.CheckWriteAccess(dataFolder))
                {
                    throw new Exception(Translation.Msg(CLASS_NAME, "MsgInvalidDataDirectory", "Invalid data directory or data directory not accessible!"));
                }
                m_connectionInfo.ServerDataFolder = dataFolder;
                m_connectionInfo.Workstation = Environment.MachineName;
                // When only a folder is known, no file is opened and the check passes once the
                // folder is writable.
                if (dataSource != dataFolder)
                {
                    if (File.Exists(dataSource))
                    {
                        using (SQLiteConnection conn = new SQLiteConnection(m_connectionString, true))
                        {
                            conn.Open();

                            // Only the file connection supplies ServerVersion and the state; the
                            // connection is closed again at once.
                            m_connectionInfo.ServerVersion = conn.ServerVersion;
                            m_connectionInfo.ServerSchema = null;
                            m_connectionInfo.ConnectionState = conn.State;
                            conn.Close();
                        }
                    }
                    else
                    {
                        // Invalid DB File
                        throw new Exception(Translation.Msg(CLASS_NAME, "MsgInvalidDataFile", "Invalid data file or data file not accessible!"));
                    }
                }
                m_checkState = CheckStateType.Successful;
            }
            catch (Exception exc)
            {
                m_connectionInfo.ServerError = exc;
                m_checkState = CheckStateType.CannotConnect;
            }
        }

        #endregion

        /// <summary>
        /// Create a new database file
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="databaseName"></param>
        /// <param name="onFolder"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool CreateDatabase(string dataSource, string databaseName, string onFolder, string userName, string password, out System.Exception error)
        {
            // Deletes any existing file at the target and creates an empty one. The user name and
            // password are not used.
            string className = Data.AssemblyInfo[0] + ".SQLITE.ConnectionProvider";

            Logging.FunctionEntry(className, "CreateDatabase");
            error = null;
            if(string.IsNullOrEmpty(onFolder))
            {
                // An empty onFolder falls back to dataSource; if both are empty, databaseName is
                // used as a path relative to the working folder.
                onFolder = dataSource;
            }
            string db3File = string.IsNullOrEmpty(onFolder) ? databaseName : Path.Combine(onFolder, databaseName);
            if (!db3File.EndsWith(".db3", StringComparison.OrdinalIgnoreCase))
            {
                db3File += ".db3";
            }
            try
            {
                // Any existing file of that name is deleted first, so its data is lost.
                CoreLib.DeleteFile(db3File);
                SQLiteConnection.CreateFile(db3File);
                return true;
            }
            catch (System.Exception exc)
            {
                error = exc;
                // The error built here is not thrown; the caller sees it only through the false
                // result and the out parameter.
                Data.GenerateError(className, "CreateDatabase", (int)ErrorsBase.ErrorCode.ERR_DATA_UNABLE_CREATE_DATABASE, exc, db3File);
            }
            finally
            {
                Logging.FunctionExit(className, "CreateDatabase");
            }
            return false;
        }

        /// <summary>
        /// DropDatabase
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="databaseName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool DropDatabase(string dataSource, string databaseName, string userName, string password, out System.Exception error)
        {
            // Deletes the database file and returns what CoreLib.DeleteFile reports.
            string className = Data.AssemblyInfo[0] + ".SQLITE.ConnectionProvider";

            Logging.FunctionEntry(className, "DropDatabase");
            error = null;
            string source = dataSource;
            // Without a database name, dataSource itself is taken as the file path and gets .db3
            // appended if it is missing.
            if (!string.IsNullOrEmpty(databaseName))
            {
                source = Path.Combine(dataSource, databaseName);
            }
            if (!source.EndsWith(".db3", StringComparison.OrdinalIgnoreCase))
            {
                source += ".db3";
            }
            try
            {
                return CoreLib.DeleteFile(source);
            }
            catch (System.Exception exc)
            {
                error = exc;
                Data.GenerateError(className, "DropDatabase", (int)ErrorsBase.ErrorCode.ERR_DATA_UNABLE_CREATE_DATABASE, exc, source);
            }
            finally
            {
                Logging.FunctionExit(className, "DropDatabase");
            }
            return false;
        }

        /// <summary>
        /// Rename a database
        /// </summary>
        /// <param name="dataSource"></param>
        /// <param name="oldName"></param>
        /// <param name="newName"></param>
        /// <param name="userName"></param>
        /// <param name="password"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public static bool RenameDatabase(string dataSource, string oldName, string newName, string userName, string password, out System.Exception error)
        {
            // Always returns false and sets no error.
            error = null;
            return false;
        }

        /// <summary>
        /// Execute a scalar query
        /// </summary>
        /// <param name="query"></param>
        /// <param name="error"></param>
        /// <returns>Returns object or null if no data found</returns>
        public override object ExecuteScalar(string query, out System.Exception error)
        {
            // Runs a scalar query on the shared connection and leaves it open for later calls.
            base.ExecuteScalar(query, out error);

            object result = null;
            try
            {
                // The getter creates m_connection if needed, so m_connection is not null on the
                // next line.
                if (this.Connection.State != ConnectionState.Open)
                {
                    m_connection.Open();
                }
                using (SQLiteCommand command = new SQLiteCommand(query, m_connection))
                {
                    result = command.ExecuteScalar();
                }
                //DBNull is returned as null
                if (result == DBNull.Value)
                {
                    result = null;
                }
            }
            catch (System.Exception exc)
            {
                error = exc;
            }
            return result;
        }

        /// <summary>
        /// Execute a command NON query
        /// </summary>
        /// <param name="command"></param>
        /// <param name="error"></param>
        /// <returns>Rows affected</returns>
        public override Int32 ExecuteCommand(string command, out System.Exception error)
        {
            // Returns the affected row count, with -1 reserved for failure. UpdateVersion and
            // CloseSqlUpdate test for values below 0.
            base.ExecuteCommand(command, out error);

            Int32 rowsAffected = 0;
            try
            {
                if (this.Connection.State != ConnectionState.Open)
                {
                    m_connection.Open();
                }
                using (SQLiteCommand sqlCommand = new SQLiteCommand(command, m_connection))
                {
                    rowsAffected = sqlCommand.ExecuteNonQuery();
                }
                // A statement that reports -1, as some non-DML statements do, is returned as 0 so
                // -1 always means an exception.
                if (rowsAffected == -1)
                {
                    rowsAffected = 0;
                }
            }
            catch (System.Exception exc)
            {
                error = exc;
                rowsAffected = -1;
            }
            return rowsAffected;
        }

        #region Backup on File Level

        /// <summary>
        /// Copy the database file to a backup location
        /// </summary>
        /// <param name="filePath"></param>
        /// <param name="description"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public override bool BackupTo(string filePath, string description, out System.Exception error)
        {
            // Copies DataSource\DatabaseName to filePath, overwriting it, and writes a companion
            // filePath.description.txt with the description and the outcome.
            string className = Data.AssemblyInfo[0] + ".SQLITE.ConnectionProvider";
            Logging.FunctionEntry(className, "BackupTo");
            error = null;
            BaseReaderWriter writer = new BaseReaderWriter();
            // The description file is opened before the try block, so it exists and gets the error
            // message even when the copy fails.
            writer.OpenWriter(filePath + ".description.txt", true);

            try
            {
                var dataSource = m_connectionInfo.DataSource;
                var fileName = m_connectionInfo.DatabaseName;

                CoreLib.CreateDirectory(Path.GetDirectoryName(filePath), true);

                // Needs DataSource and DatabaseName from the first constructor; an instance built
                // from a plain connection string lacks them.
                File.Copy(Path.Combine(dataSource, fileName), filePath, true);

                writer.WriteText(description);
                writer.WriteNewLine();
                writer.WriteText("Successfully backuped!");
                writer.WriteNewLine();

                return true;
            }
            catch (System.Exception exc)
            {
                error = exc;
                if (writer != null)
                {
                    writer.WriteText(exc.Message);
                }
                Data.GenerateError(className, "BackupTo", (int)ErrorsBase.ErrorCode.ERR_DATA_UNABLE_WRITE_BACKUP_FILE, exc, filePath);
            }
            finally
            {
                if (writer != null)
                    writer.Close();
                Logging.FunctionExit(className, "BackupTo");
            }
            return false;
        }

        /// <summary>
        /// Location of datafile
        /// </summary>
        /// <param name="databaseName"></param>
        /// <param name="error"></param>
        /// <returns>String or null if failed</returns>
        public override string FileLocation(string databaseName, out System.Exception error)
        {
            // Returns the DataSource folder; the databaseName argument does not change the result.
            error = null;
            string dataSource = null;
            try
            {
                dataSource = m_connectionInfo.DataSource;
            }
            catch (System.Exception exc)
            {
                error = exc;
            }
            return dataSource;
        }
        #endregion

        #region Version

        /// <summary>
        /// Update the DB version
        /// </summary>
        /// <param name="versionTable"></param>
        /// <param name="versionKey"></param>
        /// <param name="updateVersion"></param>
        /// <param name="updateDateTime"></param>
        /// <param name="error"></param>
        /// <returns></returns>
        public override bool UpdateVersion(string versionTable, Guid versionKey, string updateVersion, DateTime updateDateTime, out System.Exception error)
        {
            // The version text is escaped, the GUID key needs no escaping, and the table name is
            // put in double quotes as an identifier.
            error = null;

            string query = @"UPDATE """ + versionTable + @"""  SET ""VER_Version"" = '" + EscapeSqlLiteral(updateVersion)
                            + @"',      ""VER_Date"" = '" + CoreLib.ToSqlDate(updateDateTime)
                            + @"',      ""VER_TimeStamp"" = '" + CoreLib.ToSqlDate(DateTime.Now)
                            + @"'  WHERE (VER_PK = '" + versionKey.ToString() + @"')";  

            // Returns false only when ExecuteCommand failed; an update that matches no row still
            // returns true.
            if (ExecuteCommand(query, out error) < 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Check for an already done sql update and log table is existing
        /// </summary>
        /// <param name="logTable"></param>
        /// <param name="logTag"></param>
        /// <returns>False = need to update, True = already done and table is there</returns>
        public override bool ExistSqlUpdate(string logTable, Guid logTag)
        {
            //Are we up to date for this script?
            string query = @"SELECT ""L_Reference_REF"" FROM """ + logTable + @""" WHERE (L_Reference_REF = '" + logTag.ToString() + @"') LIMIT 1";
            // A missing log table makes the query fail, which returns null and reports the script
            // as not yet applied. This is why no existence check is made first.
            System.Exception error;
            if (this.ExecuteScalar(query, out error) != null)
            {
                //query where executed and table exist and it there was an entry
                return true;
            }
            return false;
        }

        /// <summary>
        /// Log an sql update and creates the table if not existing
        /// </summary>
        /// <param name="logTable"></param>
        /// <param name="logTag"></param>
        /// <param name="logKey"></param>
        /// <param name="logDescr"></param>
        /// <param name="logVersion"></param>
        /// <param name="logSql"></param>
        /// <returns></returns>
        public override bool CloseSqlUpdate(string logTable, Guid logTag, string logKey, string logDescr, string logVersion, string logSql)
        {
            // One log row per applied script, tagged with L_Type 'SQL-UPD' and the current time.
            // Every text value passes through EscapeSqlLiteral.
            string query = @"INSERT INTO """ + logTable + @""" (""L_PK"", ""L_Reference_REF"", ""L_Key"", ""L_Type"", ""L_DateTime"", ""L_Appendix"", ""L_Version"", ""L_Memo"") VALUES ('" +
                            Guid.NewGuid().ToString() + @"', '" + logTag.ToString() + @"', '" + EscapeSqlLiteral(logKey) + @"', 'SQL-UPD', '" + CoreLib.ToSqlDate(DateTime.Now) + @"', '" + EscapeSqlLiteral(logDescr) + @"', '" + EscapeSqlLiteral(logVersion) + @"', '" + EscapeSqlLiteral(logSql) + @"')";
            System.Exception error;
            // The log table is not created here, so when it is missing the insert fails and the
            // method returns false.
            if (this.ExecuteCommand(query, out error) < 0)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Escapes single quotes for use inside an SQL string literal
        /// </summary>
        private static string EscapeSqlLiteral(string value)
        {
            // Doubles each single quote, so O'Neil becomes O''Neil. A null value stays null and
            // concatenates as an empty string, giving ''.
            return value?.Replace("'", "''");
        }

        #endregion

        /// <summary>
        /// Returns own type
        /// </summary>
        /// <returns></returns>
        public override Type GetType()
        {
            // Always reports this provider type, whatever the runtime subclass.
            return typeof(TORLATIX.Data.SQLITE.ConnectionProvider);
        }

        public override DbCommand CreateInsertCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null)
        {
            var cmd = new System.Data.SQLite.SQLiteCommand();
            // Binds to m_connection as it stands, which is null if the Connection property has not
            // been read yet.
            cmd.Connection = m_connection;
            cmd.CommandType = CommandType.Text;

            var dbFieldType = DbType.String;
            string fieldMap = null;
            string valuesMap = null;

            foreach (var item in fieldMapping.Where(r => r.Value.Index >= 0))
            {
                dbFieldType = DbType.String;
                // Type names are compared in upper case, and any type not listed keeps
                // DbType.String.
                switch (item.Value.Type.ToUpperInvariant())
                {
                    case "REC_GUID":
                    case "GUID":
                        dbFieldType = DbType.String;
                        break;
                    case "SYS_TYPE":
                    case "DECIMAL_TYPE":
                    case "DECIMAL":
                    case "FLOAT":
                        dbFieldType = DbType.Double;
                        break;
                    case "SORT_TYPE":
                    case "INT":
                        dbFieldType = DbType.Int32;
                        break;
                    case "LONG":
                    case "BIGINT":
                        dbFieldType = DbType.Int64;
                        break;
                    case "DATETIME":
                    case "SMALLDATETIME":
                        dbFieldType = DbType.DateTime;
                        break;
                    case "BIT":
                    case "BOOL":
                        dbFieldType = DbType.Boolean;
                        break;
                    case "SONAR_TYPE":
                    case "VARBINARY":
                        dbFieldType = DbType.Binary;
                        break;
                }

                fieldMap += item.Value.Name + ", ";
                valuesMap += "@" + item.Value.Name + ", ";

                var parameter = CreateParameter(item.Value.Name, (int)dbFieldType, item.Value.Length);
                cmd.Parameters.Add(parameter);
            }
            // Returns null when no field has a non-negative Index; otherwise the trailing ", " is
            // cut off both lists.
            if (!string.IsNullOrEmpty(fieldMap) && !string.IsNullOrEmpty(valuesMap))
            {
                fieldMap = fieldMap.Substring(0, fieldMap.Length - 2);
                valuesMap = valuesMap.Substring(0, valuesMap.Length - 2);

                // Insert
                cmd.CommandText = "INSERT INTO [" + table + "] (" + fieldMap + ") VALUES (" + valuesMap + ")";

                return cmd;
            }
            return null;
        }

        public override DbCommand CreateUpdateCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null, string where = null)
        {
            var cmd = new System.Data.SQLite.SQLiteCommand();
            cmd.Connection = m_connection;
            cmd.CommandType = CommandType.Text;

            var dbFieldType = DbType.String;
            string fieldMap = null;

            foreach (var item in fieldMapping.Where(r => r.Value.Index >= 0))
            {
                dbFieldType = DbType.String;
                switch (item.Value.Type.ToUpperInvariant())
                {
                    case "REC_GUID":
                    case "GUID":
                        dbFieldType = DbType.String;
                        break;
                    case "SYS_TYPE":
                    case "DECIMAL_TYPE":
                    case "DECIMAL":
                    case "FLOAT":
                        dbFieldType = DbType.Double;
                        break;
                    case "SORT_TYPE":
                    case "INT":
                        dbFieldType = DbType.Int32;
                        break;
                    case "LONG":
                    case "BIGINT":
                        dbFieldType = DbType.Int64;
                        break;
                    case "DATETIME":
                    case "SMALLDATETIME":
                        dbFieldType = DbType.DateTime;
                        break;
                    case "BIT":
                    case "BOOL":
                        dbFieldType = DbType.Boolean;
                        break;
                    case "SONAR_TYPE":
                    case "VARBINARY":
                        dbFieldType = DbType.Binary;
                        break;
                }

                fieldMap += item.Value.Name + "=@" + item.Value.Name + ", ";

                var parameter = CreateParameter(item.Value.Name, (int)dbFieldType, item.Value.Length);
                cmd.Parameters.Add(parameter);
            }
            if (!string.IsNullOrEmpty(fieldMap))
            {
                fieldMap = fieldMap.Substring(0, fieldMap.Length - 2);

                // Update
                cmd.CommandText = "UPDATE [" + table + "] SET " + fieldMap;
                // The where text is inserted verbatim in parentheses; without it the statement
                // updates every row of the table.
                if (!string.IsNullOrEmpty(where))
                {
                        cmd.CommandText += " WHERE (" + where + ")";
                }

                return cmd;
            }
            return null;
        }

        /// <summary>
        /// The int is cast back to DbType, and SourceColumn is set to the field name so adapters
        /// can map columns. Size is set only when one is given.
        /// </summary>
        public override DbParameter CreateParameter(string fieldName, int dataType, Nullable<int> size = null)
        {
            var parameter = new System.Data.SQLite.SQLiteParameter("@" + fieldName, (DbType)dataType);
            parameter.SourceColumn = fieldName;
            if (size.HasValue)
            {
                parameter.Size = size.Value;
            }
            return parameter;
        }
        #endregion
    }
}
