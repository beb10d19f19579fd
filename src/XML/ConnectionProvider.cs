using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Xml;
using TORLATIX.Core;
using TORLATIX.Data;
using static TORLATIX.Data.BaseReader;

namespace TORLATIX.Data.XML
{
    /// <summary> Implementation the XML DataBase ConnectionProvider Class. </summary>
    public class ConnectionProvider : BaseProvider, IDisposable
    {
        #region Fields

        private const string CLASS_NAME = "TORLATIX.Data.XML.ConnectionProvider";

        /// <summary> The Provider's name. </summary>
        public const string OPTION_PROVIDER = "System.Xml";

        XmlConnection m_connection = null;
        #endregion


        #region Constructor

        /// <summary> Initializes a new instance of the ConnectionProvider Class. </summary>
        /// <param name="dataSource"> The database host (part of the connection string). </param>
        /// <param name="databaseName"> The name of the database (part of the connection string). </param>
        /// <param name="userName"> The name of the database user (part of the connection string). </param>
        /// <param name="password"> The database users password (part of the connection string). </param>
        /// <param name="integratedSecurity"> Flag indicating if integrated security is to be used. </param>
        /// <param name="isEncrypted"> Flag if encryption is to be used on the connection. </param>
        /// <param name="options"> Data Source specific options (part of the connection string). </param>
        public ConnectionProvider(string dataSource, string databaseName, string userName, string password, bool integratedSecurity = false, bool isEncrypted = false, string options = null)
            : base()
        {
            m_providerName = OPTION_PROVIDER;
            // The connection string is the path to the XML file; a database name without extension
            // gets ".xml" appended.
            string conStr = Path.Combine(dataSource, (databaseName ?? ""));
            if (!string.IsNullOrEmpty(databaseName) && !conStr.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                conStr = conStr + ".xml";
            m_connectionString = conStr;
            m_connectionInfo.DatabaseType = DatabaseType.XML;
            m_connectionInfo.DataSource = dataSource;
            // Without a database name the source is a folder, so file-related information stays
            // null.
            if (!string.IsNullOrEmpty(databaseName))
                m_connectionInfo.DatabaseName = Path.GetFileName(conStr);
            else
                m_connectionInfo.DatabaseName = null;
            m_connectionInfo.UserName = userName;
            m_connectionInfo.Password = password;
            m_connectionInfo.Options = options;

            if (!string.IsNullOrEmpty(databaseName))
            {
                m_connectionInfo.ServerDataFolder = Path.GetDirectoryName(conStr);
                m_connectionInfo.FileBaseExtension = Path.GetExtension(conStr);
            }
            else
            {
                m_connectionInfo.ServerDataFolder = null;
                m_connectionInfo.FileBaseExtension = null;
            }
            m_connectionInfo.Encrypted = isEncrypted;
            m_connectionInfo.ConnectionString = m_connectionString;
        }
        #endregion


        #region Properties


        /// <summary> Gets the information if the database type is entity capable. </summary>
        /// <value> The <see cref="bool"/>. </value>
        [ReadOnly(true)]
        public override bool EntityCapable
        {
            get { return false; }
        }


        /// <summary> Gets the connection to the data base. </summary>
        /// <value> The <see cref="DbConnection"/>. </value>
        /// <exception cref="Exception"> Cannot create connection object. </exception>
        [ReadOnly(true)]
        public override DbConnection Connection
        {
            get
            {
                try
                {
                    // The connection is created lazily once and reused until Reset or Dispose
                    // clears it.
                    if (m_connection == null)
                        m_connection = new XmlConnection(m_connectionString);
                }
                catch (Exception x)
                { throw Data.GenerateError("XML.ConnectionProvider", "Connection",
                        DataErrors.CannotCreateConnection, x, m_connectionString); }

                return m_connection;
            }
        }
        #endregion


        #region Public Methods

        /// <summary> Reset this instance. </summary>
        public override void Reset()
        {
            base.Reset();
            m_connection = null;
        }

        /// <summary> Release all the resources used by this instance. </summary>
        /// <param name="disposing"> False to release both managed and unmanaged resources,
        /// True to  to release only unmanaged resources. </param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (m_connection != null)
                {
                    // Close errors are ignored so Dispose still runs and the field is cleared.
                    if (m_connection.State != ConnectionState.Closed)
                    {
                        try { m_connection.Close(); }
                        catch (Exception) { }
                    }
                    m_connection.Dispose();
                }
            }
            m_connection = null;
            base.Dispose(disposing);
        }

        /// <summary> Connection check. </summary>
        public override void CheckConnection()
        {
            // All server information is reset first, so after a failure only ServerError and the
            // check state describe the result.
            base.CheckConnection();
            m_connectionInfo.ServerVersion = "";
            m_connectionInfo.ServerSchema = null;
            m_connectionInfo.ServerDataFolder = null;
            m_connectionInfo.Workstation = "";
            m_connectionInfo.ConnectionState = ConnectionState.Closed;
            m_connectionInfo.ServerError = null;
            try
            {
                // The XML connection string is the bare path of the file or folder.
                string dataSource = m_connectionString;
                string pathToFilename;
                // The data source may name either the XML file or the folder holding it; write
                // access is tested on the folder in both cases.
                if (dataSource.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                    pathToFilename = Path.GetDirectoryName(dataSource);
                else
                    pathToFilename = dataSource;

                if (!CoreLib.CheckWriteAccess(pathToFilename))
                    throw new Exception(Translation.Msg(CLASS_NAME, "MsgInvalidDataDirectory", "Invalid data directory or data directory not accessible!"));

                m_connectionInfo.ServerDataFolder = pathToFilename;
                m_connectionInfo.Workstation = Environment.MachineName;
                // Only when a file was named is it opened to read version and schema; a folder
                // alone counts as a successful check.
                if (dataSource != pathToFilename)
                {
                    if (File.Exists(dataSource))
                    {
                        XmlConnection conn = new XmlConnection(m_connectionString);
                        conn.Open();
                        m_connectionInfo.ServerVersion = conn.ServerVersion;
                        m_connectionInfo.ServerSchema = conn.GetSchema();
                        m_connectionInfo.ConnectionState = conn.State;
                        conn.Close();
                    }
                    else
                        throw new Exception(Translation.Msg(CLASS_NAME, "MsgInvalidDataFile", "Invalid data file or data file not accessible!"));
                }
                // Errors are stored in the connection info and check state instead of being thrown
                // to the caller.
                m_checkState = CheckStateType.Successful;
            }
            catch (Exception x)
            {
                m_connectionInfo.ServerError = x;
                m_checkState = CheckStateType.CannotConnect;
            }
        }

        /// <summary> Create a new database. </summary>
        /// <param name="dataSource"> The dataSource (part of the connection string). </param>
        /// <param name="databaseName"> The name of the database to create (part of the connection string). </param>
        /// <param name="userName"> The name of the database user (part of the connection string). </param>
        /// <param name="password"> The database users password (part of the connection string). </param>
        /// <param name="error"> The error if there was one.</param>
        /// <returns> True when succeeding. </returns>
        public static bool CreateDatabase(string dataSource, string databaseName, string onFolder, string userName, string password, out Exception error)
        {
            string FULLCLASS_NAME = Data.AssemblyInfo[0] + ".XML." + nameof(ConnectionProvider);
            Logging.FunctionEntry(FULLCLASS_NAME, "CreateDatabase");
            error = null;
            // With no target folder the data source is used, and with neither the name is taken
            // relative to the working directory.
            if (string.IsNullOrEmpty(onFolder))
                onFolder = dataSource;
            string fullDatabaseName = (string.IsNullOrEmpty(onFolder) ? databaseName : Path.Combine(onFolder, databaseName));
            if (!fullDatabaseName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                fullDatabaseName = fullDatabaseName + ".xml";

            XmlDocument doc = new XmlDocument();
            try
            {
                XmlDeclaration xmldecl;
                // The new database is an empty XML document holding only the root element with
                // namespace and version attributes.
                xmldecl = doc.CreateXmlDeclaration("1.0", null, "yes");
                XmlElement theRoot = doc.CreateElement("WinCan");
                XmlAttribute attrNS = doc.CreateAttribute("xmlns");
                attrNS.Value = "TORLATIX.WinCan.Data.XML";
                theRoot.SetAttributeNode(attrNS);
                XmlAttribute attrVer = doc.CreateAttribute("Version");
                attrVer.Value = "1.0.0.0";
                theRoot.SetAttributeNode(attrVer);
                doc.AppendChild(xmldecl);
                doc.AppendChild(theRoot);
                doc.Save(fullDatabaseName);
                return true;
            }
            catch (System.Exception e)
            {
                error = e;
                // The failure is reported through the out parameter and the false return; the
                // generated error is not thrown.
                Data.GenerateError(FULLCLASS_NAME, "CreateDatabase", DataErrors.CannotCreateDatabase, e, fullDatabaseName);
            }
            finally
            {
                doc = null;
                Logging.FunctionExit(FULLCLASS_NAME, "CreateDatabase");
            }
            return false;
        }

        /// <summary> Drops the database. </summary>
        /// <param name="dataSource"> The dataSource (part of the connection string). </param>
        /// <param name="databaseName"> The name of the database to drop (part of the connection string). </param>
        /// <param name="userName"> The name of the database user (part of the connection string). </param>
        /// <param name="password"> The database users password (part of the connection string). </param>
        /// <param name="error"> The error if there was one.</param>
        /// <returns> True when succeeding. </returns>
        public static bool DropDatabase(string dataSource, string databaseName, string userName, string password, out Exception error)
        {
            string FULLCLASS_NAME = Data.AssemblyInfo[0] + ".XML." + nameof(ConnectionProvider);
            Logging.FunctionEntry(FULLCLASS_NAME, "DropDatabase");
            error = null;
            // No file is removed; the method always reports failure.
            Logging.FunctionExit(FULLCLASS_NAME, "DropDatabase");
            return false;
        }


        /// <summary> Rename a database. </summary>
        /// <param name="dataSource"> The dataSource (part of the connection string). </param>
        /// <param name="oldName"> The name of the database to rename (part of the connection string). </param>
        /// <param name="newName"> The new name of the database (part of the connection string). </param>
        /// <param name="userName"> The name of the database user (part of the connection string). </param>
        /// <param name="password"> The database users password (part of the connection string). </param>
        /// <param name="error"> The error if there was one.</param>
        /// <returns> True when succeeding. </returns>
        public static bool RenameDatabase(string dataSource, string oldName, string newName, string userName, string password, out Exception error)
        {
            error = null;
            return false;
        }

        /// <summary> Gets the file location. </summary>
        /// <remarks> The Datasource given by the connection string does not have to reflect the local path to the file
        /// since it my describe access in name parts that cannot be used locally. Only interests on local server
        /// where the provider is used. </remarks>
        /// <param name="databaseName"> PathFilename of the database. </param>
        /// <param name="error"> Out:Exception if there is any while determining the file path. </param>
        /// <returns> The File's location path or null if the database is not possible to locate. </returns>
        public override string FileLocation(string databaseName, out Exception error)
        {
            error = null;
            string desiredPath = null;

            try
            {
                // Returns the configured data source regardless of the given database name.
                return m_connectionInfo.DataSource;
            }
            catch (Exception x)
            {
                error = x;
            }
            return desiredPath;
        }

        /// <summary> Gets the types. </summary>
        /// <returns> The <see cref="Type"/>. </returns>
        public override Type GetType()
        {
            return typeof(ConnectionProvider);
        }

        /// <summary> Gets the specification of the insert Command  </summary>
        public override DbCommand CreateInsertCommand(string table, Dictionary<string, FieldProperty> fieldMapping, string schemaType = null)
        {
            XmlCommand command = new XmlCommand();
            command.Connection = m_connection;
            command.CommandType = CommandType.Text;
            SqlDbType sqlType;
            string colList = null;
            string valList = null;

            // Only fields mapped to a reader column (Index zero or above) become columns and
            // parameters.
            foreach (KeyValuePair<string, FieldProperty> field in fieldMapping.Where(r => r.Value.Index >= 0))
            {
                // Types not listed below are sent as NVarChar.
                sqlType = SqlDbType.NVarChar;
                switch (field.Value.Type.ToUpperInvariant())
                {
                    case "REC_GUID":
                    case "GUID": sqlType = System.Data.SqlDbType.UniqueIdentifier; break;

                    case "DECIMAL_TYPE":
                    case "SYS_TYPE":
                    case "DECIMAL":
                    case "FLOAT": sqlType = SqlDbType.Decimal; break;

                    case "SHAPE_TYPE":
                    case "NTEXT": sqlType = System.Data.SqlDbType.NText; break;

                    case "SORT_TYPE":
                    case "INT": sqlType = System.Data.SqlDbType.Int; break;

                    case "BIGINT":
                    case "LONG": sqlType = System.Data.SqlDbType.BigInt; break;

                    case "SMALLDATETIME":
                    case "DATETIME": sqlType = System.Data.SqlDbType.DateTime; break;

                    case "BIT":
                    case "BOOL": sqlType = System.Data.SqlDbType.Bit; break;

                    case "SONAR_TYPE":
                    case "VARBINARY": sqlType = System.Data.SqlDbType.VarBinary; break;

                    case "BITMASK_TYPE":
                    case "CHAR": sqlType = System.Data.SqlDbType.Char; break;

                }
                colList += field.Value.Name + ", ";
                valList += "@" + field.Value.Name + ", ";
                // Each parameter is named "@" plus the field name, matching the placeholder in the
                // command text.
                DbParameter parameter = this.CreateParameter(field.Value.Name, (int)sqlType, field.Value.Length);
                command.Parameters.Add(parameter);
            }

            // With no mapped fields no command is built and null is returned.
            if (!string.IsNullOrEmpty(colList) && !string.IsNullOrEmpty(valList))
            {
                // Removes the trailing ", " left by the loop.
                colList = colList.Substring(0, colList.Length - 2);
                valList = valList.Substring(0, valList.Length - 2);
                command.CommandText = "INSERT INTO [" + table + "] (" + colList + ") VALUES (" + valList + ")";
                return command;
            }
            return null;
        }

        /// <summary> Gets the definition of the update Command  </summary>
        public override DbCommand CreateUpdateCommand(string table, Dictionary<string, FieldProperty> fieldMapping, string schemaType = null, string where = null)
        {
            XmlCommand command = new XmlCommand();
            command.Connection = m_connection;
            command.CommandType = CommandType.Text;
            SqlDbType sqlType;
            string fields = null;

            // Same type mapping and field filter as the insert command, so both commands bind
            // parameters alike.
            foreach (KeyValuePair<string, FieldProperty> field in fieldMapping.Where(r => r.Value.Index >= 0))
            {
                sqlType = SqlDbType.NVarChar;
                switch (field.Value.Type.ToUpperInvariant())
                {
                    case "REC_GUID":
                    case "GUID": sqlType = System.Data.SqlDbType.UniqueIdentifier; break;

                    case "DECIMAL_TYPE":
                    case "SYS_TYPE":
                    case "DECIMAL":
                    case "FLOAT": sqlType = SqlDbType.Decimal; break;

                    case "SHAPE_TYPE":
                    case "NTEXT": sqlType = System.Data.SqlDbType.NText; break;

                    case "SORT_TYPE":
                    case "INT": sqlType = System.Data.SqlDbType.Int; break;

                    case "BIGINT":
                    case "LONG": sqlType = System.Data.SqlDbType.BigInt; break;

                    case "SMALLDATETIME":
                    case "DATETIME": sqlType = System.Data.SqlDbType.DateTime; break;

                    case "BIT":
                    case "BOOL": sqlType = System.Data.SqlDbType.Bit; break;

                    case "SONAR_TYPE":
                    case "VARBINARY": sqlType = System.Data.SqlDbType.VarBinary; break;

                    case "BITMASK_TYPE":
                    case "CHAR": sqlType = System.Data.SqlDbType.Char; break;

                }
                fields += field.Value.Name + "=@" + field.Value.Name + ", ";
                DbParameter parameter = this.CreateParameter(field.Value.Name, (int)sqlType, field.Value.Length);
                command.Parameters.Add(parameter);
            }
            if (!string.IsNullOrEmpty(fields))
            {
                fields = fields.Substring(0, fields.Length - 2);
                command.CommandText = "UPDATE [" + table + "] SET " + fields;
                // The where text is inserted verbatim inside brackets; without it every row of the
                // table is updated.
                if (!string.IsNullOrEmpty(where))
                    command.CommandText = command.CommandText + " WHERE (" + where + ")";
                return command;
            }
            return null;
        }

        /// <summary>  Create a parameter associated with the connection provider type. </summary>
        /// <param name="fieldName"> Name of the parameter which needs to match the replaceable name in the command text. </param>
        /// <param name="dataType"> ADO.Net type of the parameter. </param>
        /// <returns>  The <see cref="DbParameter"/>.  </returns>
        /// <remarks>  Use this method to create parameters for the command object due it may differ in contrast to
        /// MySql parameters are allocated according where theyre put to SQL command as long
        /// constructs with '?' while MS-OLEDB parameters uses leading @ to declare them.  </remarks>
        public override DbParameter CreateParameter(string fieldName, int dataType, int? size = null)
        {
            // SourceColumn holds the bare field name so adapters can map the parameter to its
            // column.
            XmlParameter parameter = new XmlParameter("@" + fieldName, (SqlDbType)dataType);
            parameter.SourceColumn = fieldName;
            if (size.HasValue)
                parameter.Size = size.Value;
            return parameter;
        }
        #endregion
    }
} // TORLATIX.Data.XML
