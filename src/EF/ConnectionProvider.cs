/*
 * Wraps a provider whose EntityCapable is true in an Entity Framework EntityConnection. The
 * constructors build the entity connection string from the wrapped provider's name, its connection
 * string and optional metadata resources, and copy that provider's connection details. A provider
 * that is not EF capable raises error 7. Connection creates the EntityConnection lazily and caches
 * it, either from the string alone or, when a DataConnector was given, around that connector's own
 * DbConnection with the metadata loaded separately. Reset and Dispose clear the cache, command
 * execution and backup pass straight to the base provider, and the static create and drop calls
 * only log.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;

using TORLATIX.Core;

namespace TORLATIX.Data.EF
{
    public class ConnectionProvider : BaseProvider
    {
        /// <summary>
        /// Reported as this object's provider name; the wrapped provider's name goes inside the
        /// entity connection string instead.
        /// </summary>
        public const string OPTION_PROVIDER = "System.Data.EntityClient";

        /*
         * ---    
         * Fields        
         * ---
         */
        DataConnector m_connector;
        /// <summary>
        /// Metadata loaded through a temporary connection, needed only on the connector path of
        /// Connection.
        /// </summary>
        MetadataWorkspace m_workspace;
        /// <summary>
        /// Cached by Connection until Reset or Dispose sets it to null.
        /// </summary>
        EntityConnection m_connection;

        /*
         * ---    
         * Ctors & Dtor
         * ---
         */

        /// <summary>
        /// CTOR 1
        /// </summary>
        /// <param name="provider">
        /// Man kann einen eigenen Provider verwenden ...
        /// </param>
        /// <param name="resources">
        /// ... um die Ressourcen anzugeben
        /// </param>
        public ConnectionProvider(BaseProvider provider, string resources)
        {
            // Throws error 7 for a provider that is not EF capable. With m_connector left null,
            // Connection builds its EntityConnection from the string alone.
            BuildConnectionString(provider, resources);
            m_connector = null;
        }
        /// <summary>
        /// CTOR 2
        /// </summary>
        public ConnectionProvider(DataConnector connector, string resources)
        {
            BuildConnectionString(connector.Provider, resources);
            // Keeping the connector makes Connection wrap the connector's existing DbConnection
            // rather than open a separate one.
            m_connector = connector;
        }

        /*
         * ---
         * Private Methoden
         * ---
         */
        /// <summary>
        /// Den Verbindungsstring für dieses Objekt bilden.
        /// </summary>
        /// <param name="provider">
        /// Mit dieser Parameterliste wird der Provider der Basisklasse initialisiert.
        /// </param>
        private void BuildConnectionString(BaseProvider provider, string resources)
        {
            m_providerName = OPTION_PROVIDER;

            if (provider.EntityCapable)
            {
                // Example: provider name P, connection string S and resources R give an entity
                // string carrying provider P, provider connection string S and metadata R. With
                // empty resources, the metadata part is not set.
                EntityConnectionStringBuilder conStringBuilder = new EntityConnectionStringBuilder();
                conStringBuilder.Provider = provider.ProviderName;
                conStringBuilder.ProviderConnectionString = provider.ConnectionString;
                if (!String.IsNullOrEmpty(resources))
                {
                    conStringBuilder.Metadata = resources;
                }
                m_connectionString = conStringBuilder.ConnectionString;
                // Übernehme die Daten -->
                m_connectionInfo.DatabaseType = provider.Information.DatabaseType;
                // Connection details are copied from the wrapped provider field by field, except
                // ConnectionString, which takes the entity form built above.
                m_connectionInfo.DataSource = provider.Information.DataSource;
                m_connectionInfo.DatabaseName = provider.Information.DatabaseName;
                m_connectionInfo.UserName = provider.Information.UserName;
                m_connectionInfo.Password = provider.Information.Password;
                m_connectionInfo.IntegratedSecurity = provider.Information.IntegratedSecurity;
                m_connectionInfo.Options = provider.Information.Options;
                m_connectionInfo.ConnectionString = m_connectionString;

                // Server details and state are copied as they stand at construction and are not
                // refreshed later from the wrapped provider.
                m_connectionInfo.ServerVersion = provider.Information.ServerVersion;
                m_connectionInfo.ServerSchema = provider.Information.ServerSchema;
                m_connectionInfo.ServerDataFolder = provider.Information.ServerDataFolder;
                m_connectionInfo.FileBaseExtension = provider.Information.FileBaseExtension;
                m_connectionInfo.Workstation = provider.Information.Workstation;
                m_connectionInfo.ConnectionState = provider.Information.ConnectionState;
                m_connectionInfo.ServerError = provider.Information.ServerError;
            }
            else
            {
                // The string is cleared before error 7 is thrown, so nothing is built from a
                // provider that is not EF capable.
                m_connectionString = "";
                throw Data.GenerateError("EF.ConnectionProvider", "BuildConnectionString", 7, null);
            }
        }

        /*
         * ---
         * Eigenschaften
         * ---
         */
        [ReadOnly(true)]
        public override Boolean EntityCapable
        {
            get
            {
                // Always true, whatever the wrapped provider reports.
                return true;
            }
        }
        /// <summary>
        /// Mit Connector: EntityConnection(MetadataWorkspace, DbConnection)
        /// </summary>
        [ReadOnly(true)]
        public override DbConnection Connection
        {
            get
            {
                try
                {
                    // Built only on the first read; later reads return the cached object.
                    if (m_connection == null)
                    {
                        m_connection = new EntityConnection(m_connectionString);
                        if (m_connector != null)
                        {
                            // The workspace is read from a connection made on the entity string.
                            // That temporary connection is then disposed and the connector closed
                            // before the connector's DbConnection is paired with the workspace, so
                            // the EntityConnection starts from a closed store connection.
                            m_workspace = m_connection.GetMetadataWorkspace();
                            m_connection.Dispose();
                            m_connection = null;
                            m_connector.Close();
                            m_connection = new EntityConnection(m_workspace, m_connector.Connection);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any failure is rethrown as error 13, with the connection string as its
                    // parameter. The half-built connection is dropped, so the next access starts
                    // again.
                    m_connection = null;
                    throw Data.GenerateError("EF.ConnectionProvider", "Connection", DataErrors.CannotCreateConnection, exc, m_connectionString);
                }
                return m_connection;
            }
        }
        public override void Reset()
        {
            // Drops the cached connection without closing or disposing it, so the next Connection
            // read builds a new one.
            base.Reset();
            m_connection = null;
        }

        /*
         * ---
         * Öffentliche Methoden
         * ---
         */
        protected override void Dispose(Boolean disposing)
        {
            // Close and Dispose errors are swallowed so that base.Dispose is always reached. The
            // field is cleared even when disposing is false.
            if (disposing && m_connection != null)
            {
                if (m_connection.State != ConnectionState.Closed)
                {
                    try
                    {
                        m_connection.Close();
                    }
                    catch (Exception)
                    {
                    }
                }
                try
                {
                    m_connection.Dispose();
                }
                catch (Exception)
                {
                }
            }
            m_connection = null;
            base.Dispose(disposing);
        }

        public override void CheckConnection()
        {
            base.CheckConnection();
            // Reached only when base.CheckConnection returns without throwing, and it replaces
            // whatever state the base set with Successful.
            m_checkState = CheckStateType.Successful;
        }
        /// <summary>
        /// Nicht unterstützt: legt keine Datenbank an.
        /// </summary>
        /// <param name="dataSource">
        /// Datenquelle
        /// </param>
        /// <param name="databaseName">
        /// Neuer Datenbankname
        /// </param>
        /// <param name="onFolder">
        /// [optional] Verzeichnis. 
        /// </param>
        /// <param name="error">
        /// [out] Immer null.
        /// </param>
        /// <param name="userName">
        /// [optional] Benutzername
        /// </param>
        /// <param name="password">
        /// [optional] Passwort
        /// </param>
        /// <returns>
        /// Immer false
        /// </returns>
        public static Boolean CreateDatabase(string dataSource, string databaseName, string onFolder, string userName, string password, out Exception error)
        {
            string FILE = Data.AssemblyInfo[0] + ".EF.ConnectionProvider";
            const string METHOD = "CreateDatabase";
            Logging.FunctionEntry(FILE, METHOD);
            error = null;

            Logging.FunctionExit(FILE, METHOD);
            return false;
        }

        /// <summary>
        /// Nicht unterstützt: löscht keine Datenbank.
        /// </summary>
        /// <param name="dataSource">
        /// Datenquelle
        /// </param>
        /// <param name="databaseName">
        /// Datenbankname
        /// </param>
        /// <param name="error">
        /// [out] Immer null.
        /// </param>
        /// <returns>
        /// Immer false
        /// </returns>
        public static Boolean DropDatabase(string dataSource, string databaseName, string userName, string password, out Exception error)
        {
            string FILE = Data.AssemblyInfo[0] + ".EF.ConnectionProvider";
            const string METHOD = "DropDatabase";
            Logging.FunctionEntry(FILE, METHOD);
            error = null;

            Logging.FunctionExit(FILE, METHOD);
            return false;
        }

        public override object ExecuteScalar(string query, out Exception error)
        {
            // ExecuteScalar, ExecuteCommand and BackupTo only pass through to the base provider.
            return base.ExecuteScalar(query, out error);
        }

        public override int ExecuteCommand(string command, out Exception error)
        {
            return base.ExecuteCommand(command, out error);
        }

        public override Boolean BackupTo(string filePath, string description, out Exception error)
        {
            return base.BackupTo(filePath, description, out error);
        }
        
        public override Type GetType()
        {
            // Returns ConnectionProvider even for a derived instance, unless that class overrides
            // GetType again.
            return typeof(ConnectionProvider);
        }
    }
}
