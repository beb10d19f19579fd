/*
 * Connects the data layer to Access database files through OLE DB. The constructor turns a folder
 * and database name into a Jet or ACE connection string and fills the shared connection info. The
 * Connection property creates one OleDbConnection on first use, and ExecuteScalar and
 * ExecuteCommand open it when needed and leave it open for reuse. CheckConnection tests the folder
 * and file and records the result in the check state and connection info. The version and log
 * helpers build SQL text and run it through those two methods, the insert and update builders
 * return parameterized commands whose parameters come from CreateParameter, and CreateDatabase
 * makes a new file through DAO without needing an instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.OleDb;
using System.IO;
using System.Linq;
using TORLATIX.Core;
using Microsoft.Office.Interop.Access.Dao;

namespace TORLATIX.Data.OLEDB
{
    /// <summary>
    /// Keeps at most one cached OleDbConnection built from m_connectionString; Reset and Dispose
    /// drop it, so the next read of Connection builds a fresh one.
    /// </summary>
    public class ConnectionProvider
       : BaseProvider
       , IDisposable
    {
        /// <summary>
        /// Scope name under which CheckConnection looks up its translated error messages.
        /// </summary>
        private const string CLASS_NAME = "TORLATIX.Data.OLEDB.ConnectionProvider";

        /// <summary>
        /// Recorded as the provider name by the constructor.
        /// </summary>
        public const string OPTION_PROVIDER = "System.Data.OleDb";

        /// <summary>
        /// Filled on the first read of Connection. ExecuteScalar and ExecuteCommand read Connection
        /// before touching this field, but the insert and update builders attach it as it stands,
        /// so Connection must have been read first for their commands to carry a connection.
        /// </summary>
        private OleDbConnection m_connection = null;



        /// <summary>
        /// Options pick the file format: any value containing "ACC2007", in any case, selects ACE
        /// and ".accdb", and anything else, including null, selects Jet and ".mdb". For example,
        /// "C:\Data", "Site" and "acc2007" give Data Source "C:\Data\Site.accdb". The user name and
        /// password are only stored in the connection info and are not written into the connection
        /// string.
        /// </summary>
        public ConnectionProvider(string dataSource, string databaseName,
            string userName = null, string password = null, bool integratedSecurity = false,
            bool isEncrypted = false, string options = "ACC2003")
            : base()
        {
            m_providerName = OPTION_PROVIDER;


            // A null database name becomes "", so the combined path is the folder itself, no
            // extension is added, and Data Source then names a directory rather than a file.
            string physicalFilePath = Path.Combine(dataSource, databaseName ?? "");
            // A null options value is treated as empty and so takes the Jet branch.
            if ((options ?? "").ToUpperInvariant().Contains("ACC2007"))
            {
                if (!string.IsNullOrEmpty(databaseName) && !physicalFilePath.EndsWith(".accdb", StringComparison.OrdinalIgnoreCase))
                {
                    // The extension is appended only to a database name that lacks it, so "Site"
                    // becomes "Site.accdb" while "Site.accdb" stays as given.
                    physicalFilePath += ".accdb";
                }
                m_connectionString = "Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + physicalFilePath + ";Persist Security Info=True;";
                m_connectionInfo.DatabaseType = DatabaseType.ACC2007;
            }
            else
            {
                // The check ignores case, so "Site.MDB" is kept as given while "Site" becomes
                // "Site.mdb".
                if (!string.IsNullOrEmpty(databaseName) && !physicalFilePath.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
                {
                    physicalFilePath += ".mdb";
                }
                m_connectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + physicalFilePath + ";Persist Security Info=True;";
                m_connectionInfo.DatabaseType = DatabaseType.ACC2003;
            }
            // Holds the folder as passed rather than the combined path; FileLocation returns this
            // value.
            m_connectionInfo.DataSource = dataSource;
            if (!string.IsNullOrEmpty(databaseName))
            {
                // Holds the file name with its extension, for example "Site.mdb" for input "Site".
                m_connectionInfo.DatabaseName = Path.GetFileName(physicalFilePath);
            }
            else
            {
                m_connectionInfo.DatabaseName = null;
            }
            m_connectionInfo.UserName = userName;
            m_connectionInfo.Password = password;
            m_connectionInfo.Options = options;
            // With a database name, "C:\Data\Site.mdb" yields the folder "C:\Data" and the
            // extension ".mdb". CheckConnection later overwrites the folder with the one it
            // checks.
            if (!string.IsNullOrEmpty(databaseName))
            {
                m_connectionInfo.ServerDataFolder = Path.GetDirectoryName(physicalFilePath);
                m_connectionInfo.FileBaseExtension = Path.GetExtension(physicalFilePath);
            }
            else
            {
                m_connectionInfo.ServerDataFolder = null;
                m_connectionInfo.FileBaseExtension = null;
            }
            m_connectionInfo.Encrypted = isEncrypted;
            // Mirrors the built string so the connection info reports exactly what the connection
            // uses.
            m_connectionInfo.ConnectionString = m_connectionString;
        }

        [ReadOnly(true)]
        public override bool EntityCapable
        {
            get
            {
                return false;
            }
        }

        [ReadOnly(true)]
        public override DbConnection Connection
        {
            // The first read creates the connection but does not open it; later reads return the
            // same object until Reset or Dispose clears it.
            get
            {
                try
                {
                    if (m_connection == null)
                    {
                        // create connection object if not exist
                        m_connection = new OleDbConnection(m_connectionString);
                    }
                }
                catch (Exception exc)
                {
                    // rethrow with message
                    throw Data.GenerateError("OLEDB.ConnectionProvider", "Connection", DataErrors.CannotCreateConnection, exc, m_connectionString);
                }
                return m_connection;
            }
        }

        /// <summary>
        /// Clears the cached reference, so the next read of Connection builds a new object from
        /// m_connectionString.
        /// </summary>
        public override void Reset()
        {
            base.Reset();

            // delete connetion object
            m_connection = null;
        }

        public override void ChangeDatabase(string databaseName)
        {
        }

        /// <summary>
        /// With disposing set, a connection that is not closed is closed first; close errors are
        /// swallowed so Dispose still runs. The reference is cleared on both paths before the base
        /// class disposes.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if ((disposing) && (m_connection != null))
            {
                if (m_connection.State != ConnectionState.Closed) // ensure is closed
                {
                    try
                    {
                        m_connection.Close();
                    }
                    catch (Exception) { }
                }
                m_connection.Dispose();
            }
            m_connection = null;

            base.Dispose(disposing);
        }

        /// <summary>
        /// Clears the server fields first, so values from an earlier successful check do not
        /// survive a failed one. Failures never leave this method: they are stored in ServerError
        /// and turn the check state to CannotConnect.
        /// </summary>
        public override void CheckConnection()
        {
            base.CheckConnection();

            m_connectionInfo.ServerVersion = "";
            m_connectionInfo.ServerSchema = null;
            m_connectionInfo.ServerDataFolder = null;
            m_connectionInfo.Workstation = "";
            m_connectionInfo.ConnectionState = ConnectionState.Closed;
            m_connectionInfo.ServerError = null;

            try
            {
                // check connection

                string locationPath = Data.GetPartFromConnectionString(m_connectionString, "Data Source=");
                string folderPath;
                // A path ending in ".mdb" or ".accdb" is a file, so its directory is checked, for
                // example "C:\Data\Site.mdb" gives "C:\Data". Any other value is taken as the
                // folder itself, which is the case when no database name was given.
                if (locationPath.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase)
                    || locationPath.EndsWith(".accdb", StringComparison.OrdinalIgnoreCase))
                {
                    folderPath = Path.GetDirectoryName(locationPath);
                }
                else
                {
                    folderPath = locationPath;
                }
                // The folder must allow writing; otherwise the thrown message lands in the catch
                // below.
                if (!CoreLib.CheckWriteAccess(folderPath))
                {
                    throw new Exception(Translation.Msg(CLASS_NAME, "MsgInvalidDataDirectory", "Invalid data directory or data directory not accessible!"));
                }

                m_connectionInfo.ServerDataFolder = folderPath;
                m_connectionInfo.Workstation = Environment.MachineName;

                // Only a file path is opened; a folder-only location passes on the write check
                // alone and leaves ServerVersion empty.
                if (locationPath != folderPath)
                {
                    if (File.Exists(locationPath))
                    {
                        // Uses a separate connection, so the cached m_connection stays untouched.
                        // Version, schema and state are read while it is open, so the recorded
                        // state is Open.
                        OleDbConnection conn = new OleDbConnection(m_connectionString);
                        conn.Open();
                        m_connectionInfo.ServerVersion = conn.ServerVersion;
                        m_connectionInfo.ServerSchema = conn.GetSchema();
                        m_connectionInfo.ConnectionState = conn.State;
                        conn.Close();
                    }
                    else
                    {
                        throw new Exception(Translation.Msg(CLASS_NAME, "MsgInvalidDataFile", "Invalid data file or data file not accessible!"));
                    }
                }

                // Reached only when no step above threw.
                m_checkState = CheckStateType.Successful;
            }
            catch (Exception exc)
            {
                m_connectionInfo.ServerError = exc;
                m_checkState = CheckStateType.CannotConnect;
            }
        }

        /// <summary>
        /// Returns true when a new empty database file is created, or false with the exception in
        /// error. Any existing file at the target path is deleted first. An empty onFolder falls
        /// back to dataSource, and if both are empty the database name is used as given. For
        /// example, "C:\Data", no folder, "Site" and no options give "C:\Data\Site.mdb" in
        /// dbVersion40 format, while "ACC2007" gives "C:\Data\Site.accdb" in dbVersion120 format.
        /// </summary>
        public static bool CreateDatabase(string dataSource, string databaseName,
            string onFolder, string userName, string password, string options, out Exception error)
        {
            // Builds the logging scope from the assembly info, since this static method has no
            // instance state.
            string className = Data.AssemblyInfo[0] + ".OLEDB.ConnectionProvider";
            Logging.FunctionEntry(className, "CreateDatabase");

            error = null;

            if (string.IsNullOrEmpty(onFolder))
            {
                onFolder = dataSource;
            }

            if (string.IsNullOrEmpty(options))
            {
                options = "ACC2003";
            }
            DatabaseTypeEnum dbType = DatabaseTypeEnum.dbVersion40;
            string physicalDatabaseName = string.IsNullOrEmpty(onFolder) ? databaseName : Path.Combine(onFolder, databaseName);
            if ((options??"").ToUpperInvariant().Contains("ACC2007"))
            {
                dbType = DatabaseTypeEnum.dbVersion120;
                // The extension is added only when missing, and the check ignores case, as in the
                // constructor.
                if (!physicalDatabaseName.EndsWith(".accdb", StringComparison.OrdinalIgnoreCase))
                {
                    // set extension
                    physicalDatabaseName += ".accdb";
                }
            }
            else
            {
                if (!physicalDatabaseName.EndsWith(".mdb", StringComparison.OrdinalIgnoreCase))
                {
                    // set extension
                    physicalDatabaseName += ".mdb";
                }
            }

            _DBEngine dbEngine = null;
            Database db = null;
            try
            {
                // delete file
                CoreLib.DeleteFile(physicalDatabaseName);

                // The DAO engine is a COM object, so finally releases it whether creation succeeds
                // or fails.
                dbEngine = new DBEngineClass();
                db = dbEngine.CreateDatabase(physicalDatabaseName, ";LANGID=0x0409;CP=1252;COUNTRY=0", dbType);
                // The return still runs finally first, so the new database is closed and the
                // engine released before true reaches the caller.
                return true;
            }
            catch (Exception exc)
            {
                error = exc;
                // The error object built here is not thrown; the caller sees the failure only
                // through error and the false result.
                Data.GenerateError(className, "CreateDatabase", DataErrors.CannotCreateDatabase, exc, physicalDatabaseName);
            }
            finally
            {
                if (db != null)
                {
                    db.Close();
                }
                if (dbEngine != null)
                {
                    System.Runtime.InteropServices.Marshal.ReleaseComObject(dbEngine);
                }
                dbEngine = null;
                // Exit is logged on every path, including the early successful return.
                Logging.FunctionExit(className, "CreateDatabase");
            }
            return false;
        }

        public static bool DropDatabase(string dataSource, string databaseName,
            string userName, string password, out Exception error)
        {
            string className = Data.AssemblyInfo[0] + ".OLEDB.ConnectionProvider";
            Logging.FunctionEntry(className, "DropDatabase");

            error = null;

            Logging.FunctionExit(className, "DropDatabase");
            return false;
        }

        public static bool RenameDatabase(string dataSource,
            string oldName, string newName,
            string userName, string password, out Exception error)
        {
            error = null;

            return false;
        }

        /// <summary>
        /// Returns the first column of the first row, with DBNull turned into null, so a missing
        /// row and a NULL value both read as null; ExistSqlUpdate relies on this. Errors come back
        /// through error with a null result, and the connection stays open afterwards for later
        /// calls.
        /// </summary>
        public override object ExecuteScalar(string query, out Exception error)
        {
            base.ExecuteScalar(query, out error);
            object result = null;

            try
            {
                // Reading Connection instead of the field makes sure the cached object exists
                // before m_connection is used below.
                if (Connection.State != ConnectionState.Open)
                {
                    m_connection.Open();
                }

                OleDbCommand command = new OleDbCommand(query, m_connection);
                result = command.ExecuteScalar();

                if (result == DBNull.Value)
                {
                    result = null;
                }
            }
            catch (Exception exc)
            {
                error = exc;
            }

            return result;
        }

        /// <summary>
        /// Returns the affected row count, or -1 with the exception in error. UpdateVersion and
        /// CloseSqlUpdate treat any negative result as failure. The connection is opened on demand
        /// and left open, as in ExecuteScalar.
        /// </summary>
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

                OleDbCommand oleDbCommand = new OleDbCommand(command, m_connection);
                result = oleDbCommand.ExecuteNonQuery();
            }
            catch (Exception exc)
            {
                error = exc;
                result = -1;
            }

            return result;
        }

        /// <summary>
        /// Returns the folder recorded by the constructor, whatever databaseName is passed.
        /// </summary>
        public override string FileLocation(string databaseName, out Exception error)
        {
            error = null;
            string result = null;

            try
            {
                // in auto mapping scheme (data file name on current data directory) the database name u can leave null or empty
                return m_connectionInfo.DataSource;
            }
            catch (Exception exc)
            {
                error = exc;
            }
            return result;
        }

        /// <summary>
        /// Values are written as quoted text. Single quotes in the version are doubled, and both
        /// dates use the ACC2003 date format. The table name is inserted as given inside brackets.
        /// </summary>
        public override bool UpdateVersion(string versionTable, Guid versionKey,
            string updateVersion, DateTime updateDateTime, out Exception error)
        {
            error = null;

            // The key is matched as text in the Guid's default hyphenated form. VER_TimeStamp
            // takes the current local time, while VER_Date takes the caller's value.
            string command = "UPDATE [" + versionTable + "]"
                + "  SET [VER_Version] = '" + EscapeSqlText(updateVersion) + "',"
                + "      [VER_Date] = '" + updateDateTime.ToSqlDate((int)DatabaseType.ACC2003) + "',"
                + "      [VER_TimeStamp] = '" + DateTime.Now.ToSqlDate((int)DatabaseType.ACC2003) + "'"
                + "  WHERE ([VER_PK] = '" + versionKey.ToString() + "');";

            // Only a failed command returns false; an update that matches no row still returns
            // true.
            if (ExecuteCommand(command, out error) < 0) return false;

            return true;
        }

        /// <summary>
        /// True when a log row with this tag exists. Query errors are discarded, so a failing query
        /// reads as false.
        /// </summary>
        public override bool ExistSqlUpdate(string logTable, Guid logTag)
        {
            string sql = "SELECT TOP 1 [L_Reference_REF] FROM [" + logTable + "] WHERE [L_Reference_REF] = '" + logTag.ToString() + "';";
            if (ExecuteScalar(sql, out Exception _) != null)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Appends one log row with a new primary key, the type 'SQL-UPD' and the current time.
        /// Null texts concatenate as empty strings, so they are stored as ''. Returns false only
        /// when the command fails, and the exception is discarded.
        /// </summary>
        public override bool CloseSqlUpdate(string logTable, Guid logTag, string logKey, string logDescr,
            string logVersion, string logSql)
        {
            string stmt = "INSERT INTO [" + logTable + "] ([L_PK], [L_Reference_REF], "
                + "[L_Key], [L_Type], [L_DateTime], [L_Appendix], [L_Version], [L_Memo]) VALUES ('"
                + Guid.NewGuid().ToString() + "', '" + logTag.ToString() + "', '"
                + EscapeSqlText(logKey) + "', 'SQL-UPD', '" + DateTime.Now.ToSqlDate((int)DatabaseType.ACC2003) + "', '"
                + EscapeSqlText(logDescr) + "', '" + EscapeSqlText(logVersion) + "', '" + EscapeSqlText(logSql) + "');";
            if (ExecuteCommand(stmt, out Exception _) < 0) return false;

            return true;
        }

        /// <summary>
        /// Doubles single quotes so the text fits inside a quoted SQL literal, for example "O'Neil"
        /// becomes "O''Neil". Null is returned unchanged.
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        public override Type GetType()
        {
            return typeof(ConnectionProvider);
        }

        /// <summary>
        /// Includes only mapped fields with Index &gt;= 0, which are the columns PrepareMapping
        /// located in a result set; fields marked -2 are skipped. Returns null when no field
        /// qualifies.
        /// </summary>
        public override DbCommand CreateInsertCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null)
        {
            OleDbCommand command = new OleDbCommand();
            command.Connection = m_connection;
            command.CommandType = CommandType.Text;

            SqlDbType dataType;

            string fields = null;
            string values = null;

            foreach (KeyValuePair<string, BaseReader.FieldProperty> tuple in fieldMapping.Where(r => r.Value.Index >= 0))
            {
                // Any type name not listed below is bound as NVarChar.
                dataType = SqlDbType.NVarChar;
                switch (tuple.Value.Type.ToUpperInvariant())
                {
                    case "REC_GUID":
                    case "GUID":
                        dataType = SqlDbType.UniqueIdentifier;
                        break;

                    case "DECIMAL_TYPE":
                    case "SYS_TYPE":
                    case "DECIMAL":
                    case "FLOAT":
                        dataType = SqlDbType.Decimal;
                        break;

                    case "SHAPE_TYPE":
                    case "NTEXT":
                        dataType = SqlDbType.NText;
                        break;

                    case "SORT_TYPE":
                    case "INT":
                        dataType = SqlDbType.Int;
                        break;

                    case "BIGINT":
                    case "LONG":
                        dataType = SqlDbType.BigInt;
                        break;

                    case "SMALLDATETIME":
                    case "DATETIME":
                        dataType = SqlDbType.DateTime;
                        break;

                    case "BIT":
                    case "BOOL":
                        dataType = SqlDbType.Bit;
                        break;

                    case "SONAR_TYPE":
                    case "VARBINARY":
                        dataType = SqlDbType.VarBinary;
                        break;

                    case "CHAR":
                    case "BITMASK_TYPE":
                        dataType = SqlDbType.Char;
                        break;
                }
                // For fields A and B this builds "A, B, " and "@A, @B, ", and the trailing
                // separators are cut below to give "INSERT INTO [T] (A, B) VALUES (@A, @B)". Field
                // names are inserted without brackets.
                fields += (tuple.Value.Name) + ", ";
                values += "@" + tuple.Value.Name + ", ";

                // OleDbCommand binds text-command parameters by position, so they are added in the
                // same order as the placeholders.
                DbParameter parameter = CreateParameter(tuple.Value.Name, (int)dataType, tuple.Value.Length);
                command.Parameters.Add(parameter);
            }

            // Both lists are empty only when no field passed the Index filter.
            if (!string.IsNullOrEmpty(fields) && !string.IsNullOrEmpty(values))
            {
                fields = fields.Substring(0, fields.Length - 2); // remove last ", "
                values = values.Substring(0, values.Length - 2);  // remove last ", "
                command.CommandText = "INSERT INTO [" + table + "] (" + fields + ") VALUES (" + values + ")";

                return command;
            }
            return null;
        }

        public override DbCommand CreateUpdateCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null, string where = null)
        {
            OleDbCommand command = new OleDbCommand();
            command.Connection = m_connection;
            command.CommandType = CommandType.Text;

            SqlDbType dataType;

            string set = null;

            foreach (KeyValuePair<string, BaseReader.FieldProperty> tuple in fieldMapping.Where(r => r.Value.Index >= 0))
            {
                dataType = SqlDbType.NVarChar;
                switch (tuple.Value.Type.ToUpperInvariant())
                {
                    case "REC_GUID":
                    case "GUID":
                        dataType = SqlDbType.UniqueIdentifier;
                        break;

                    case "DECIMAL_TYPE":
                    case "SYS_TYPE":
                    case "DECIMAL":
                    case "FLOAT":
                        dataType = SqlDbType.Decimal;
                        break;

                    case "SHAPE_TYPE":
                    case "NTEXT":
                        dataType = SqlDbType.NText;
                        break;

                    case "SORT_TYPE":
                    case "INT":
                        dataType = SqlDbType.Int;
                        break;

                    case "BIGINT":
                    case "LONG":
                        dataType = SqlDbType.BigInt;
                        break;

                    case "SMALLDATETIME":
                    case "DATETIME":
                        dataType = SqlDbType.DateTime;
                        break;

                    case "BIT":
                    case "BOOL":
                        dataType = SqlDbType.Bit;
                        break;

                    case "SONAR_TYPE":
                    case "VARBINARY":
                        dataType = SqlDbType.VarBinary;
                        break;

                    case "CHAR":
                    case "BITMASK_TYPE":
                        dataType = SqlDbType.Char;
                        break;
                }
                set += tuple.Value.Name + "=@" + tuple.Value.Name + ", ";

                // Parameters follow the SET order, which matters because OLE DB binds them by
                // position.
                DbParameter parameter = CreateParameter(tuple.Value.Name, (int)dataType, tuple.Value.Length);
                command.Parameters.Add(parameter);
            }

            if (!string.IsNullOrEmpty(set))
            {
                set = set.Substring(0, set.Length - 2); // remove last ", "
                command.CommandText = "UPDATE [" + table + "] SET " + set;
                if (!string.IsNullOrEmpty(where))
                {
                    // A trailing WHERE clause keeps its placeholders after the SET ones, so any
                    // parameters it needs must be added after these.
                    command.CommandText += " WHERE (" + where + ")";
                }

                return command;
            }
            return null;
        }

        /// <summary>
        /// dataType carries a SqlDbType value as an int, which is mapped to its DbType. The size is
        /// set only when given, so variable-length types keep the provider default otherwise.
        /// </summary>
        public override DbParameter CreateParameter(string fieldName, int dataType, int? size = null)
        {
            OleDbParameter parameter = new OleDbParameter();
            // The name gets the same "@" prefix the builders use for their placeholders.
            parameter.ParameterName = "@" + fieldName;
            // A temporary SqlParameter serves only to translate the SqlDbType into a DbType, for
            // example UniqueIdentifier to Guid, NVarChar to String and Bit to Boolean.
            parameter.DbType = new System.Data.SqlClient.SqlParameter(parameter.ParameterName, (SqlDbType)dataType).DbType;
            // The bare field name links the parameter to the matching source column.
            parameter.SourceColumn = fieldName;
            if (size.HasValue)
                parameter.Size = (int)size;

            return parameter;
        }
    }
}
