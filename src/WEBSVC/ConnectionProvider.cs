/*
 * Builds the WCF endpoint for a web-service data source. The constructor joins the data source and
 * database name into one HTTP URI, sets up a WSHttpBinding with fixed timeouts and quotas and
 * optional message security, and records every argument in the inherited connection info. Callers
 * read the result through the Uri, Binding and Address properties. CheckConnection requests a
 * status page on the same host and updates the shared connection state and check state. Creating,
 * dropping and switching databases are not carried out by this provider.
 */
using System;
using System.Net;
using System.Data.Common;
using System.IO;
using System.Threading;
using System.Security.Principal;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ComponentModel;
using TORLATIX.Core;
using System.Security;

namespace TORLATIX.Data.WEBSVC
{
    /// <summary>
    /// Once the constructor has built the endpoint it cannot be retargeted: ChangeDatabase throws,
    /// and Dispose clears the URI.
    /// </summary>
    public class ConnectionProvider : BaseProvider, IDisposable
    {
        /// <summary>
        /// Option names are compared with the options argument by an exact, case-sensitive switch,
        /// and ANONYMOUS has no case of its own there.
        /// </summary>
        public const string OPTION_CRED_ANONYM = "ANONYMOUS";
        public const string OPTION_CRED_BASIC = "BASIC";
        public const string OPTION_CRED_WIN = "WINDOWS";
        public const string OPTION_CRED_CERT = "CERTIFICATE";

        /// <summary>
        /// Scheme prefix added to a data source that lacks it, and used again to build the status
        /// URL in CheckConnection.
        /// </summary>
        public const string OPTION_PROVIDER = "http://";

        /// <summary>
        /// Full service URI, made of the data source plus the database name; Dispose sets it to
        /// null.
        /// </summary>
        private Uri m_connection;
        
        private System.ServiceModel.Channels.Binding m_binding;

        private EndpointAddress m_address;

        public ConnectionProvider(
            string dataSource,
            string databaseName,
            string userName = null,
            string password = null,
            bool integratedSecurity = false,
            bool isEncrypted = false,
            string options = null
            ) : base()
        {
            if(!dataSource.StartsWith(OPTION_PROVIDER))
            {
                dataSource = $@"{OPTION_PROVIDER}{dataSource}";
            }

            m_connection = new Uri($@"{dataSource}/{databaseName}");

            EndpointIdentity.CreateUpnIdentity(WindowsIdentity.GetCurrent().Name);

            // The binding is stored as the base Binding type, so every WSHttpBinding-specific
            // setting below needs the cast.
            m_binding = new WSHttpBinding();

            // Opening, sending and closing may each take one minute, and receiving may wait ten
            // minutes. The lines that follow allow incoming messages of up to int.MaxValue bytes
            // and set the reliable-session ordering and inactivity values, but leave the session
            // itself disabled.
            m_binding.OpenTimeout = new TimeSpan(0, 1, 0);
            m_binding.ReceiveTimeout = new TimeSpan(0, 10, 0);
            m_binding.SendTimeout = new TimeSpan(0, 1, 0);
            m_binding.CloseTimeout = new TimeSpan(0, 1, 0);
            ((WSHttpBinding)m_binding).MaxBufferPoolSize = 524288;
            ((WSHttpBinding)m_binding).MaxReceivedMessageSize = 2147483647;
            ((WSHttpBinding)m_binding).ReaderQuotas.MaxDepth = 32;
            ((WSHttpBinding)m_binding).ReaderQuotas.MaxStringContentLength = 8192;
            ((WSHttpBinding)m_binding).ReaderQuotas.MaxArrayLength = 16384;
            ((WSHttpBinding)m_binding).ReaderQuotas.MaxBytesPerRead = 4096;
            ((WSHttpBinding)m_binding).ReaderQuotas.MaxNameTableCharCount = 16384;
            ((WSHttpBinding)m_binding).ReliableSession.Ordered = true;
            ((WSHttpBinding)m_binding).ReliableSession.InactivityTimeout = new TimeSpan(0, 10, 0);
            ((WSHttpBinding)m_binding).ReliableSession.Enabled = false;
            // With options null or empty, the binding keeps the security that WSHttpBinding has by
            // default; any other value switches it to message security below.
            if (!string.IsNullOrEmpty(options))
            {
                // No proxy credentials and an empty realm; only the client credential type depends
                // on the option.
                HttpTransportSecurity httpTransportSecurity = new HttpTransportSecurity();
                httpTransportSecurity.ProxyCredentialType = HttpProxyCredentialType.None;
                httpTransportSecurity.Realm = string.Empty;

                // Message security negotiates the service credential and uses the default
                // algorithm suite.
                NonDualMessageSecurityOverHttp msgSec = new NonDualMessageSecurityOverHttp();
                msgSec.NegotiateServiceCredential = true;
                msgSec.AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Default;

                // Each case sets the transport and message credential types as a matching pair.
                switch (options)
                {
                    case OPTION_CRED_BASIC:
                        httpTransportSecurity.ClientCredentialType = HttpClientCredentialType.Basic;
                        msgSec.ClientCredentialType = MessageCredentialType.UserName;
                        break;

                    case OPTION_CRED_WIN:
                        httpTransportSecurity.ClientCredentialType = HttpClientCredentialType.Windows;
                        msgSec.ClientCredentialType = MessageCredentialType.Windows;
                        break;

                    case OPTION_CRED_CERT:
                        httpTransportSecurity.ClientCredentialType = HttpClientCredentialType.Certificate;
                        msgSec.ClientCredentialType = MessageCredentialType.Certificate;
                        break;

                    // Reached by ANONYMOUS and by any other or differently cased option; neither
                    // layer then sends a client credential.
                    default:
                        httpTransportSecurity.ClientCredentialType = HttpClientCredentialType.None;
                        msgSec.ClientCredentialType = MessageCredentialType.None;
                        break;
                }

                ((WSHttpBinding)m_binding).Security.Mode = SecurityMode.Message;
                ((WSHttpBinding)m_binding).Security.Transport = httpTransportSecurity;
                ((WSHttpBinding)m_binding).Security.Message = msgSec;
            }
            // Wraps the same URI that Uri returns; Dispose later clears the URI but not this
            // address.
            m_address = new EndpointAddress(m_connection);

            this.m_connectionInfo.DatabaseType = DatabaseType.WEBSVC;
            this.m_connectionInfo.DataSource = dataSource;
            this.m_connectionInfo.DatabaseName = databaseName;
            this.m_connectionInfo.UserName = userName;
            this.m_connectionInfo.Password = password;
            this.m_connectionInfo.IntegratedSecurity = integratedSecurity;
            this.m_connectionInfo.Encrypted = isEncrypted;
            this.m_connectionInfo.Options = options;
            // A web-service source has no server folder or file extension.
            this.m_connectionInfo.ServerDataFolder = null;
            this.m_connectionInfo.FileBaseExtension = null;
            // The connection string is the full URI text, including the database name.
            this.m_connectionInfo.ConnectionString = m_connection.ToString();
        }

        [ReadOnlyAttribute(true)]
        public override bool EntityCapable
        {
            get
            {
                return true;
            }
        }

        [ReadOnlyAttribute(true)]
        public override Uri Uri
        {
            get
            {
                return m_connection;
            }
        }

        /// <summary>
        /// <see cref="BaseProvider"/>
        /// </summary>
        public override void Reset()
        {
            base.Reset();
        }

        [ReadOnlyAttribute(true)]
        public override System.ServiceModel.Channels.Binding Binding
        {
            get
            {
                return m_binding;
            }
        }

        [ReadOnlyAttribute(true)]
        public override EndpointAddress Address
        {
            get
            {
                return m_address;
            }
        }

        public override void ChangeDatabase(string databaseName)
        {
            // The database name is part of the endpoint URI fixed in the constructor, so another
            // database needs a new provider.
            throw new NotSupportedException();
        }

        protected override void Dispose(bool disposing)
        {
            // After disposal Uri returns null, while Binding and Address keep their values.
            this.m_connection = null;
            base.Dispose(disposing);
        }

        public override void CheckConnection()
        {
            base.CheckConnection();
            //http://Localhost:20043/MetadataViewer/Manager/GetStatus?listenerUrl=http://Localhost:20043/MetadataViewer
            //http://Localhost/MetadataViewer/Manager/GetStatus?listenerUrl=http://Localhost/MetadataViewer
            try
            {
                // DataSource holds the prefixed form stored by the constructor, so it parses as an
                // absolute URI.
                System.Uri connectFrom = new System.Uri(m_connectionInfo.DataSource);
                // Uri.Host carries no port, so the status request goes to the default HTTP port of
                // that host. The full DataSource, port included, is passed as the listenerUrl
                // query value.
                System.Net.HttpWebRequest request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(new System.Uri($@"{OPTION_PROVIDER}{connectFrom.Host}/Manager/GetStatus?listenerUrl={m_connectionInfo.DataSource}"));
                // Both the wait for a response and each stream read or write stop after three
                // seconds, and the timeout surfaces as an exception caught below.
                request.ReadWriteTimeout = 3000;
                request.Timeout = 3000;
                // GetResponse throws a WebException for error statuses such as 404 or 500, so
                // those cases end in the catch rather than in the else branch.
                System.Net.HttpWebResponse response = (System.Net.HttpWebResponse)request.GetResponse();
                Thread.Sleep(100);
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    // The body is read to the end and discarded; only the 200 status decides the
                    // result.
                    System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream());
                    reader.ReadToEnd();
                    reader.Close();
                    this.m_connectionInfo.ConnectionState = System.Data.ConnectionState.Open;
                    this.m_checkState = CheckStateType.Successful;
                }
                else
                {
                    // A non-200 response that did not throw leaves the check Unknown rather than
                    // failed.
                    this.m_connectionInfo.ConnectionState = System.Data.ConnectionState.Closed;
                    this.m_checkState = CheckStateType.Unknown;
                }
            }
            catch (Exception ex)
            {
                // Any failure, including a timeout, keeps the exception for callers and marks
                // CannotConnect; ConnectionState is left as it was.
                this.m_connectionInfo.ServerError = ex;
                this.m_checkState = CheckStateType.CannotConnect;
            }
        }

        /// <summary>
        /// Only logs entry and exit, then returns false with error set to null; no database is
        /// created.
        /// </summary>
        public static bool CreateDatabase(string dataSource, string databaseName, string onFolder, string userName, string password, out Exception error)
        {
            string _class = $@"{Data.AssemblyInfo[0]}.WEBSVC.ConnectionProvider";
            Logging.FunctionEntry(_class, "CreateDatabase");
            error = null;
            Logging.FunctionExit(_class, "CreateDatabase");
            return false;
        }

        /// <summary>
        /// Like CreateDatabase, it logs and returns false with no error; nothing is dropped.
        /// </summary>
        public static bool DropDatabase(string dataSource, string databaseName, string userName, string password, out Exception error)
        {
            string _class = $@"{Data.AssemblyInfo[0]}.WEBSVC.ConnectionProvider";
            Logging.FunctionEntry(_class, "DropDatabase");
            error = null;
            Logging.FunctionExit(_class, "DropDatabase");
            return false;
        }

        /// <summary>
        /// Reports ConnectionProvider even when the instance belongs to a subclass.
        /// </summary>
        public override Type GetType()
        {
            return typeof(ConnectionProvider);
        }
    }
}
