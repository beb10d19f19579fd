/*
 * Connection object for a single XML file. The connection string is the file's full path, split
 * into a DataSource folder and a Database file name. Open only checks that the file exists and
 * Close only resets the state, so no file handle is held. The command, transaction and schema
 * factories return null.
 */
using TORLATIX.Core;
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.IO;

namespace TORLATIX.Data.XML
{
    /// <summary>
    /// XML Database connection
    /// </summary>
    public class XmlConnection : DbConnection
    {
        private string m_dataSource;

        private string m_database;

        /// <summary>
        /// Starts as Closed, the enum's default value, until Open succeeds.
        /// </summary>
        private System.Data.ConnectionState m_State;

        private string m_connectionString;

        public XmlConnection()
        {
        }

        /// <summary>
        /// For "data\sales.xml", DataSource becomes "data" and Database becomes "sales.xml"; a bare
        /// file name gives an empty DataSource.
        /// </summary>
        public XmlConnection(string connectionString)
        {
            this.m_connectionString = connectionString;
            this.m_dataSource = Path.GetDirectoryName(connectionString);
            this.m_database = Path.GetFileName(connectionString);
        }

        public override void Open()
        {
            // Tests the whole connection string, so a relative path resolves against the current
            // directory; the null string left by the parameterless constructor fails the test.
            if (File.Exists(m_connectionString))
            {
                this.m_State = ConnectionState.Open;
                return;
            }

            // For a missing file, the error built by Data.GenerateError is thrown and the state
            // stays unchanged.
            throw Data.GenerateError("XmlConnection", "Open", 9,null, this.m_connectionString);
        }

        protected DbCommand CreateCommand()
        {
            return null;
        }

        // Methods...
        protected override DbCommand CreateDbCommand()
        {
            return null;
        }

        public override void ChangeDatabase(string databaseName)
        {
            // Ignored; setting ConnectionString is the way to point at another file.
            return;
        }

        public override void Close()
        {
            // Only the flag changes, because Open never opened the file.
            this.m_State = ConnectionState.Closed;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            return null;
        }

        public override string ServerVersion
        {
            get
            {
                // A fixed version string, not read from the file.
                return "1.0.0.0";
            }
        }

        public override System.Data.DataTable GetSchema()
        {
            return null;
        }

        // Properties...
        public override string DataSource
        {
            get
            {
                return this.m_dataSource;
            }
        }

        public override string Database
        {
            get
            {
                return this.m_database;
            }
        }

        public override ConnectionState State
        {
            get
            {
                return this.m_State;
            }
        }

        public override string ConnectionString
        {
            get
            {
                return this.m_connectionString;
            }

            // The path is split into DataSource and Database as in the constructor.
            set
            {
                this.m_connectionString = value;
                this.m_dataSource = Path.GetDirectoryName(value);
                this.m_database = Path.GetFileName(value);
            }
        }

        /// <summary>
        /// Hides object.GetType, so it answers only through an XmlConnection-typed reference.
        /// </summary>
        public new Type GetType()
        {
            return typeof(XmlConnection);
        }

    }
}
