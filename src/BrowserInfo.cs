/*
 * Holds one database found while browsing: its name, server, creation date, an optional file path
 * and a status code, each of which can be read and written through a property.
 */
using System;

namespace TORLATIX.Data
{
    public sealed class BrowserInfo
    {
        // the database name
        private string m_databaseName;
        // the server name
        private string m_server;
        // the creation date
        private DateTime m_creationDate;
        // the file path for SQLCE (if not standard)
        private string m_filePath;
        // the database status
        private int m_status;

        public string DatabaseName
        {
            get { return m_databaseName; }
            set { m_databaseName = value; }
        }

        public string Server
        {
            get { return m_server; }
            set { m_server = value; }
        }

        public DateTime CreationDate
        {
            get { return m_creationDate; }
            set { m_creationDate = value; }
        }

        public string FilePath
        {
            get { return m_filePath; }
            set { m_filePath = value; }
        }

        public int Status
        {
            get { return m_status; }
            set { m_status = value; }
        }

        /// <summary>
        /// Status is not taken here, so it stays 0 until its property is set. The other arguments
        /// are stored as given, nulls included.
        /// </summary>
        public BrowserInfo(string databaseName, string server, DateTime creationDate, string filePath)
        {
            m_databaseName = databaseName;
            m_server = server;
            m_creationDate = creationDate;
            m_filePath = filePath;
        }
    }
}
