/*
 * Describes how to reach one data source, either a server database or a local database file, and
 * updates dependent fields as others change. Setting the type by name also sets the default file
 * extension. The server and instance share one data source string that is split at a backslash.
 * One security flag is read and written both as a boolean and as an authentication mode whose
 * meaning depends on the type. Boolean options are stored as tokens inside one options string. The
 * object can be copied, compared, validated, serialized to a semicolon-separated line or to text
 * lines, and probed for existence.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace TORLATIX.Data
{
    /// <summary>
    /// Info about the data source connection (and maybe more)
    /// </summary>
    [Serializable()]
    [System.ComponentModel.DefaultProperty("ToString")]
    public sealed class ConnectionInfo
    {
        private DatabaseType m_dbType;
        /// <summary>
        /// Holds the last text given as the type name. The DatabaseTypeText getter rebuilds the
        /// name from m_dbType instead of reading this field.
        /// </summary>
        private string m_dbTypeText;
        /// <summary>
        /// For SQLCE and SQLITE this is a file path. For server types it is server or
        /// server\instance, which ServerOrPath and Service split at the first backslash.
        /// </summary>
        private string m_dataSource;
        private string m_database;
        private string m_userName;
        private string m_password;
        /// <summary>
        /// Kept apart from m_password; it is copied by the copy constructor but takes part in no
        /// comparison.
        /// </summary>
        private string m_oraPassword;
        /// <summary>
        /// Backs both IntegratedSecurity and Authentication.
        /// </summary>
        private bool m_security;
        private bool m_encrypted;
        /// <summary>
        /// Holds flag tokens such as SYSDBA or READONLY, which the flag properties find by
        /// substring search.
        /// </summary>
        private string m_options;
        /// <summary>
        /// The default file extension, set from the type name or by ServerOrPath and Service; it is
        /// null for server types.
        /// </summary>
        private string m_fileBase;
        private string m_connString;
        private string m_version;
        private DataTable m_schema;
        private string m_workstation;
        private string m_dataFolder;
        private ConnectionState m_state;
        private Exception m_error;

        public ConnectionInfo()
        {
            Clear();
        }

        public ConnectionInfo(DatabaseType dbType)
        {
            Clear();
            // DatabaseType is set after Clear so that the type text matches the new type instead
            // of UKN.
            DatabaseType = dbType;
        }

        /// <summary>
        /// Copy constructor; a non-empty database argument replaces the copied name. The type
        /// text is not copied directly but follows from setting DatabaseType.
        /// </summary>
        public ConnectionInfo(ConnectionInfo info, string database = null)
        {
            // The type is copied first because the DatabaseName setter below looks at it: a SQLCE
            // source whose name ends in .db3 becomes SQLITE.
            DatabaseType = info.m_dbType;
            m_dataSource = info.m_dataSource;
            if (string.IsNullOrEmpty(database))
            {
                DatabaseName = info.m_database;
            }
            else
            {
                DatabaseName = database;
            }
            m_userName = info.m_userName;
            m_password = info.m_password;
            m_oraPassword = info.m_oraPassword;
            m_security = info.m_security;
            m_encrypted = info.m_encrypted;
            m_options = info.m_options;
            m_fileBase = info.m_fileBase;
            m_connString = info.m_connString;
            m_version = info.m_version;
            // The schema table is shared by reference with the source, not cloned.
            m_schema = info.m_schema;
            m_workstation = info.m_workstation;
            m_dataFolder = info.m_dataFolder;
            m_state = info.m_state;
            m_error = info.m_error;
        }

        /// <summary>
        /// Matches only the type, data source and database name, the same test as operator ==, so
        /// credentials are ignored. A caller whose argument is typed as ConnectionInfo binds to the
        /// stricter overload below instead.
        /// </summary>
        public override bool Equals(object obj)
        {
            // If parameter is null return false.
            if (obj == null)
            {
                return false;
            }

            // If parameter cannot be cast to ConnectionInfo return false.
            ConnectionInfo p = obj as ConnectionInfo;
            if ((object)p == null)
            {
                return false;
            }

            // Return true if the fields match:
            if ((DatabaseType == p.DatabaseType) && (DataSource == p.DataSource) && (DatabaseName == p.DatabaseName))
            {
                return true;
            }
            return false;
        }

        public override int GetHashCode()
        {
            // Built from the fields that Equals(object) compares, so equal objects hash alike.
            return DatabaseType.GetHashCode() ^ (DataSource ?? "").GetHashCode() ^ (DatabaseName ?? "").GetHashCode();
        }

        /// <summary>
        /// Also compares user name, password, security flag and encryption. Two infos for the same
        /// database with different logins are therefore unequal here but equal under Equals(object)
        /// and ==.
        /// </summary>
        public bool Equals(ConnectionInfo info)
        {
            if (info == null)
            {
                return false;
            }
            if (this.m_dbType != info.m_dbType)
            {
                return false;
            }
            if (this.m_dataSource != info.m_dataSource)
            {
                return false;
            }
            if (this.m_database != info.m_database)
            {
                return false;
            }
            if (this.m_userName != info.m_userName)
            {
                return false;
            }
            if (this.m_password != info.m_password)
            {
                return false;
            }
            if (this.m_security != info.m_security)
            {
                return false;
            }
            if (this.m_encrypted != info.m_encrypted)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Resets to an Unknown, closed connection with empty strings, sets m_fileBase, m_schema
        /// and m_error to null, and uses UKN as the type text until a type is set.
        /// </summary>
        public void Clear()
        {
            m_dbType = DatabaseType.Unknown;
            m_dbTypeText = "UKN";
            m_dataSource = "";
            m_database = "";
            m_userName = "";
            m_password = "";
            m_security = false;
            m_encrypted = false;
            m_options = "";
            m_fileBase = null;
            m_connString = "";
            m_version = "";
            m_schema = null;
            m_workstation = "";
            m_dataFolder = "";
            m_state = ConnectionState.Closed;
            m_error = null;
        }

        /// <summary>
        /// Builds one labelled line per property, ending each with newLine, and adds the error
        /// message only when ServerError is set.
        /// </summary>
        public string Dump(string newLine = "\r\n")
        {
            string retVal = "";
            retVal += "Database type      = " + DatabaseTypeText + newLine;
            retVal += "Authentication     = " + Authentication.ToString() + newLine;
            retVal += "Server or filename = " + ServerOrPath + newLine;
            retVal += "Service (SID)      = " + Service + newLine;
            retVal += "Database name      = " + DatabaseName + newLine;
            retVal += "User name          = " + UserName + newLine;
            retVal += "Password           = " + Password + newLine;
            retVal += "Options            = " + Options + newLine;
            retVal += "Server version     = " + ServerVersion + newLine;
            retVal += "Server data path   = " + ServerDataFolder + newLine;
            if (this.ServerError != null)
            {
                retVal += "Server error       = " + ServerError.Message + newLine;
            }
            return retVal;
        }

        /// <summary>
        /// Joins the type name, data source, database name, user name and password with semicolons.
        /// Service has no field of its own; it travels inside the data source.
        /// </summary>
        public string AsSerialized
        {
            get
            {
                return DatabaseTypeText + ";" + DataSource + ";" + DatabaseName + ";" + UserName + ";" + Password;
            }
            set
            {
                // Trailing fields that are missing keep their current values; for example,
                // MSSQL;srv sets only the type and the source. The type name is applied first so
                // that setting DatabaseName can see it.
                string[] fields = value.Split(';');
                if (fields.Length > 0)
                {
                    DatabaseTypeText = fields[0];
                }
                if (fields.Length > 1)
                {
                    DataSource = fields[1];
                }
                if (fields.Length > 2)
                {
                    DatabaseName = fields[2];
                }
                if (fields.Length > 3)
                {
                    UserName = fields[3];
                }
                if (fields.Length > 4)
                {
                    Password = fields[4];
                }
                // The mode comes from the parsed user name: MSSQL;srv;db;; has an empty user and
                // becomes TRUSTED, while a non-empty user name gives SQLSERVER.
                if (string.IsNullOrEmpty(UserName))
                {
                    Authentication = AuthenticationType.TRUSTED;
                }
                else
                {
                    Authentication = AuthenticationType.SQLSERVER;
                }
            }
        }

        /// <summary>
        /// Appends exactly seven lines in a fixed order, writing ';' for an empty value so the line
        /// count never shifts. Authentication is written as its integer value, and a non-empty
        /// password is encrypted with CryptoLib.EncryptString.
        /// </summary>
        public void ToTextLines(List<string> lines)
        {
            lines.Add(string.IsNullOrEmpty(DatabaseTypeText) ? ";" : DatabaseTypeText);
            lines.Add(string.IsNullOrEmpty(ServerOrPath) ? ";" : ServerOrPath);
            lines.Add(string.IsNullOrEmpty(Service) ? ";" : Service);
            lines.Add(string.IsNullOrEmpty(DatabaseName) ? ";" : DatabaseName);
            lines.Add(((int)Authentication).ToString());
            lines.Add(string.IsNullOrEmpty(UserName) ? ";" : UserName);
            lines.Add(string.IsNullOrEmpty(Password) ? ";" : TORLATIX.Core.Core.CryptoLib.EncryptString(Password));
        }

        /// <summary>
        /// Overload for displaying just this class contents and not the object type name
        /// </summary>
        public override string ToString()
        {
            // Shows the type name, server version, data source and database, and shows the user
            // name only for non-integrated logins; for example, an empty version gives MSSQL():
            // srv\db: sa.
            if (IntegratedSecurity == true)
            {
                return DatabaseTypeText + "(" + m_version + "): " + DataSource + "\\" + m_database + ": Trusted Connection";
            }
            else
            {
                return DatabaseTypeText + "(" + m_version + "): " + DataSource + "\\" + m_database + ": " + m_userName;
            }
        }

        /// <summary>
        /// Returns true only when the type is known, the data source is set, a database name is set
        /// for every type except ORACLE, and a user name is set unless the mode is TRUSTED or
        /// SIMPLEPW.
        /// </summary>
        public static bool IsValid(ConnectionInfo info)
        {
            if (info == null)
            {
                return false;
            }
            if (info.m_dbType == DatabaseType.Unknown)
            {
                return false;
            }
            if (string.IsNullOrEmpty(info.DataSource))
            {
                return false;
            }
            if (info.m_dbType != DatabaseType.ORACLE)
            {
                if (string.IsNullOrEmpty(info.DatabaseName))
                {
                    return false;
                }
            }
            if (info.Authentication == AuthenticationType.NONE)
            {
                return false;
            }
            // An MSSQL info with security off reads as SQLSERVER and so needs a user name; with
            // security on it reads as TRUSTED and does not.
            if ((info.Authentication != AuthenticationType.TRUSTED) && (info.Authentication != AuthenticationType.SIMPLEPW))
            {
                if (string.IsNullOrEmpty(info.UserName))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Compares the same three fields as Equals(object). The operands are cast to object before
        /// the null tests so that those tests do not call this operator again.
        /// </summary>
        public static bool operator ==(ConnectionInfo info1, ConnectionInfo info2)
        {
            // If both are null, or both are same instance, return true.
            if (object.ReferenceEquals(info1, info2))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)info1 == null) || ((object)info2 == null))
            {
                return false;
            }

            // Return true if the fields match:
            if (((info1.DatabaseType) == (info2.DatabaseType)) && (info1.DataSource == info2.DataSource) && (info1.DatabaseName == info2.DatabaseName))
            {
                return true;
            }
            return false;
        }

        public static bool operator !=(ConnectionInfo info1, ConnectionInfo info2)
        {
            return !(info1 == info2);
        }

        /// <summary>
        /// Matches the extension, including its dot, without regard to case, so .SDF gives SQLCE;
        /// anything else, .xml included, gives Unknown. A null extension throws, since ToLower is
        /// called on it.
        /// </summary>
        public static DatabaseType TypeFromExtension(string extension)
        {
            switch (extension.ToLower())
            {
                case ".sdf":
                    return DatabaseType.SQLCE;

                case ".db3":
                    return DatabaseType.SQLITE;

                default:
                    return DatabaseType.Unknown;
            }
        }

        /// <summary>
        /// Setting the type also overwrites the stored type text with the enum name but leaves the
        /// file extension as it was.
        /// </summary>
        public DatabaseType DatabaseType
        {
            get { return m_dbType; }
            set { m_dbType = value; m_dbTypeText = value.ToString(); }
        }

        public string DatabaseTypeText
        {
            get { return m_dbType.ToString(); }
            // Name matching ignores case and also sets the default extension: sqlite gives SQLITE
            // with .db3, and an unrecognised name gives Unknown with no extension. A null or empty
            // name changes neither the type nor the extension, but is still stored as the text.
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    switch (value.ToUpperInvariant())
                    {
                        case "MSSQL":
                            m_dbType = DatabaseType.MSSQL;
                            m_fileBase = null;
                            break;

                        case "SQLCE":
                            m_dbType = DatabaseType.SQLCE;
                            m_fileBase = ".sdf";
                            break;

                        case "ORACLE":
                            m_dbType = DatabaseType.ORACLE;
                            m_fileBase = null;
                            break;

                        case "SQLITE":
                            m_dbType = DatabaseType.SQLITE;
                            m_fileBase = ".db3";
                            break;

                        case "XML":
                            m_dbType = DatabaseType.XML;
                            m_fileBase = ".xml";
                            break;

                        case "WEBSVC":
                            m_dbType = DatabaseType.WEBSVC;
                            m_fileBase = null;
                            break;

                        default:
                            m_dbType = DatabaseType.Unknown;
                            m_fileBase = null;
                            break;
                    }
                }
                m_dbTypeText = value;
            }
        }

        public string ServerOrPath
        {
            get
            {
                // File types return the whole path. Server types return the part before the first
                // backslash, so srv\inst gives srv, and they return null when the source is empty.
                if ((m_dbType == DatabaseType.SQLCE) || (m_dbType == DatabaseType.SQLITE))
                {
                    return m_dataSource;
                }
                else
                {
                    string server = null;
                    if (!string.IsNullOrEmpty(m_dataSource))
                    {
                        string[] serverParts = m_dataSource.Split('\\');
                        if (serverParts.Length > 0)
                        {
                            server = serverParts[0];
                        }
                    }
                    return server;
                }
            }
            set
            {
                if (value == @",")
                {
                    value = @".";
                }
                // For file types the value is the whole path, and the extension is reset to match
                // the type.
                if (m_dbType == DatabaseType.SQLCE)
                {
                    m_dataSource = value;
                    m_fileBase = ".sdf";
                }
                else if (m_dbType == DatabaseType.SQLITE)
                {
                    m_dataSource = value;
                    m_fileBase = ".db3";
                }
                else
                {
                    // For server types only the server part is replaced and any instance is kept:
                    // with source old\inst, setting new gives Path.Combine("new", "inst"), which
                    // is new\inst on Windows.
                    if (!string.IsNullOrEmpty(m_dataSource))
                    {
                        string[] serverParts = m_dataSource.Split('\\');
                        string server = value;
                        string service = serverParts.Length > 1 ? serverParts[1] : null;
                        if (!string.IsNullOrEmpty(service))
                        {
                            m_dataSource = Path.Combine(server, service);
                        }
                        else
                        {
                            m_dataSource = server;
                        }
                        m_fileBase = null;
                    }
                    else
                    {
                        m_dataSource = value;
                        m_fileBase = null;
                    }
                }
            }
        }

        public string Service
        {
            get
            {
                string service = null;
                // File types have no service and return null. For servers the service is the
                // second backslash-separated part, so srv\inst gives inst and srv gives null.
                if ((m_dbType == DatabaseType.SQLCE) || (m_dbType == DatabaseType.SQLITE))
                {
                    return null;
                }
                else
                {
                    if (!string.IsNullOrEmpty(m_dataSource))
                    {
                        string[] serverParts = m_dataSource.Split('\\');
                        if (serverParts.Length > 1)
                        {
                            service = serverParts[1];
                        }
                    }
                    return service;
                }
            }
            set
            {
                // For file types the value is ignored and only the extension is reset.
                if (m_dbType == DatabaseType.SQLCE)
                {
                    m_fileBase = ".sdf";
                }
                else if (m_dbType == DatabaseType.SQLITE)
                {
                    m_fileBase = ".db3";
                }
                else
                {
                    // The server part is kept and the service is replaced, or dropped when the
                    // value is empty: srv\old with inst gives srv\inst, and with null gives srv.
                    if (!string.IsNullOrEmpty(m_dataSource))
                    {
                        string[] serverParts = m_dataSource.Split('\\');
                        string server = serverParts.Length > 0 ? serverParts[0] : ".";
                        string service = value;
                        if (!string.IsNullOrEmpty(service))
                        {
                            m_dataSource = Path.Combine(server, service);
                        }
                        else
                        {
                            m_dataSource = server;
                        }
                        m_fileBase = null;
                    }
                    else
                    {
                        // When there is no source yet, the local server '.' is assumed, so inst
                        // gives .\inst. An empty value leaves the source null.
                        if (!string.IsNullOrEmpty(value))
                        {
                            m_dataSource = Path.Combine(".", value);
                            m_fileBase = null;
                        }
                        else
                        {
                            m_dataSource = null;
                            m_fileBase = null;
                        }
                    }
                }
            }
        }

        public string DataSource
        {
            get { return m_dataSource; }
            set { m_dataSource = value; }
        }

        public string DatabaseName
        {
            get { return m_database; }
            set
            {
                // Assigning a name that ends in .db3, in any case, while the type is SQLCE
                // switches the type to SQLITE through DatabaseType, which also updates the type
                // text.
                m_database = value;
                if (m_dbType == DatabaseType.SQLCE && value?.EndsWith(".db3", StringComparison.InvariantCultureIgnoreCase) == true)
                {
                    DatabaseType = DatabaseType.SQLITE;
                }
            }
        }

        public AuthenticationType Authentication
        {
            // The result depends on the type. For SQLCE and SQLITE a cleared flag reads as
            // SIMPLEPW, and for other types as SQLSERVER; a set flag reads as TRUSTED for every
            // type.
            get
            {
                if ((m_dbType == DatabaseType.SQLCE) || (m_dbType == DatabaseType.SQLITE))
                {
                    if (m_security == false)
                    {
                        return AuthenticationType.SIMPLEPW;
                    }
                }
                // SQLCE doesn't know TRUSTED
                if (m_security == false)
                {
                    return AuthenticationType.SQLSERVER;
                }
                return AuthenticationType.TRUSTED;
            }
            set
            {
                // Only SQLSERVER, and SIMPLEPW on a file type, clear the flag; every other value
                // sets it. So SIMPLEPW assigned to an MSSQL info reads back as TRUSTED.
                if ((m_dbType == DatabaseType.SQLCE) || (m_dbType == DatabaseType.SQLITE))
                {
                    if (value == AuthenticationType.SIMPLEPW)
                    {
                        m_security = false;
                        return;
                    }
                }
                if (value == AuthenticationType.SQLSERVER)
                {
                    m_security = false;
                }
                else
                {
                    m_security = true;
                }
            }
        }

        public string UserName
        {
            get { return m_userName; }
            set { m_userName = value; }
        }

        public string Password
        {
            get { return m_password; }
            set { m_password = value; }
        }

        public string OraPassword
        {
            get { return m_oraPassword; }
            set { m_oraPassword = value; }
        }

        public bool IntegratedSecurity
        {
            get { return m_security; }
            set { m_security = value; }
        }

        public bool Encrypted
        {
            get { return m_encrypted; }
            set { m_encrypted = value; }
        }

        public string Options
        {
            get { return m_options; }
            set { m_options = value; }
        }

        /// <summary>
        /// Each flag property works the same way: reading turns a null options string into an empty
        /// one and reports whether the token occurs anywhere in it, matching case.
        /// </summary>
        public bool AsSYSDBA
        {
            get
            {
                if (m_options == null)
                {
                    m_options = "";
                }
                if (m_options.Contains("SYSDBA"))
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (m_options == null)
                {
                    m_options = "";
                }
                if (value == true)
                {
                    if (!m_options.Contains("SYSDBA"))
                    {
                        // Trim applies to the literal, so the token is appended with no separator.
                        // Setting AsSYSDBA and then MultiDB on empty options gives SYSDBAMULTIDB,
                        // in which both getters still find their tokens.
                        m_options += " SYSDBA".Trim();
                    }
                }
                else
                {
                    // Clearing removes every occurrence of the token and trims the ends of what is
                    // left.
                    m_options = m_options.Replace("SYSDBA", "").Trim();
                }
            }
        }

        public bool MultiDB
        {
            get
            {
                if (m_options == null)
                {
                    m_options = "";
                }
                if (m_options.Contains("MULTIDB"))
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (m_options == null)
                {
                    m_options = "";
                }
                if (value == true)
                {
                    if (!m_options.Contains("MULTIDB"))
                    {
                        m_options += " MULTIDB".Trim();
                    }
                }
                else
                {
                    m_options = m_options.Replace("MULTIDB", "").Trim();
                }
            }
        }

        public bool ATTACHFile
        {
            get
            {
                if (m_options == null)
                {
                    m_options = "";
                }
                if (m_options.Contains("ATTACH"))
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (m_options == null)
                {
                    m_options = "";
                }
                if (value == true)
                {
                    if (!m_options.Contains("ATTACH"))
                    {
                        m_options += " ATTACH".Trim();
                    }
                }
                else
                {
                    m_options = m_options.Replace("ATTACH", "").Trim();
                }
            }
        }

        public bool ReadOnly
        {
            get
            {
                if (m_options == null)
                {
                    m_options = "";
                }
                if (m_options.Contains("READONLY"))
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (m_options == null)
                {
                    m_options = "";
                }
                if (value == true)
                {
                    if (!m_options.Contains("READONLY"))
                    {
                        m_options += " READONLY".Trim();
                    }
                }
                else
                {
                    m_options = m_options.Replace("READONLY", "").Trim();
                }
            }
        }

        public bool Exclusive
        {
            get
            {
                if (m_options == null)
                {
                    m_options = "";
                }
                if (m_options.Contains("EXCLUSIVE"))
                {
                    return true;
                }
                return false;
            }
            set
            {
                if (m_options == null)
                {
                    m_options = "";
                }
                if (value == true)
                {
                    if (!m_options.Contains("EXCLUSIVE"))
                    {
                        m_options += " EXCLUSIVE".Trim();
                    }
                }
                else
                {
                    m_options = m_options.Replace("EXCLUSIVE", "").Trim();
                }
            }
        }

        public string ConnectionString
        {
            get { return m_connString; }
            set { m_connString = value; }
        }

        public string FileBaseExtension
        {
            get { return m_fileBase; }
            set { m_fileBase = value; }
        }

        public string ServerVersion
        {
            get { return m_version; }
            set { m_version = value; }
        }

        public DataTable ServerSchema
        {
            get { return m_schema; }
            set { m_schema = value; }
        }

        public string ServerDataFolder
        {
            get { return m_dataFolder; }
            set { m_dataFolder = value; }
        }

        public string Workstation
        {
            get { return m_workstation; }
            set { m_workstation = value; }
        }

        public ConnectionState ConnectionState
        {
            get { return m_state; }
            set { m_state = value; }
        }

        public Exception ServerError
        {
            get { return m_error; }
            set { m_error = value; }
        }

        /// <summary>
        /// The data source and database name joined with a backslash; Exists uses it as the file
        /// path for non-server types.
        /// </summary>
        public string FullName
        {
            get { return m_dataSource + "\\" + m_database; }
        }

        /// <summary>
        /// Only MSSQL and ORACLE count as servers. Every other type, Unknown included, takes the
        /// file check in Exists.
        /// </summary>
        public bool IsServer
        {
            get { return (m_dbType == DatabaseType.MSSQL) || (m_dbType == DatabaseType.ORACLE); }
        }

        /// <summary>
        /// Server types are probed with a real connection attempt through a new DataConnector and
        /// give true only on a Successful result. Other types check that the file at FullName
        /// exists. Each read repeats the check.
        /// </summary>
        public bool Exists
        {
            get
            {
                if (this.IsServer)
                {
                    var test = new DataConnector(this);
                    if (test.TryConnect(false, 5) == CheckStateType.Successful)
                    {
                        return true;
                    }
                }
                else if (File.Exists(this.FullName) == true)
                {
                    return true;
                }
                return false;
            }
        }
    }
}
