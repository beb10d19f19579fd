/*
 * Defines an abstract database provider base. Concrete providers override its members, most of
 * which are do-nothing defaults: connection access, service endpoint details, scalar and command
 * execution, backup, rename and version-upgrade helpers. Shared state lives in protected fields
 * that subclasses fill and the read-only properties expose. Fallible helpers report problems
 * through an out Exception rather than throwing; the base versions set it to null and return
 * false, null or 0. A static helper normalizes database names for each database type.
 */
using System.ComponentModel;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Text.RegularExpressions;
using System.ServiceModel;
using TORLATIX.Core;

namespace TORLATIX.Data
{
    public abstract class BaseProvider : IDisposable
    {
        public const string DEFAULT_USER_NAME = "wincan";
        public const string DEFAULT_PASSWORD = "YOUR_DEFAULT_PASSWORD";

        protected string m_providerName;
        protected string m_connectionString;
        /// <summary>
        /// Holds the result of the last connection check; CheckConnection resets it to Unknown, and
        /// the CheckState setter lets callers write it directly.
        /// </summary>
        protected CheckStateType m_checkState;
        protected int m_providerTimeout;


        /// <summary>
        /// Created when the object is built, so Information returns a non-null object unless a
        /// subclass replaces the field.
        /// </summary>
        protected ConnectionInfo m_connectionInfo = new ConnectionInfo();


        [ReadOnly(true)]
        public abstract bool EntityCapable
        {
            get;
        }

        #region IDisposable

        /// <summary>
        /// Dispose(true) runs the subclass cleanup first, and only then is the finalizer
        /// suppressed, so cleanup does not run a second time from the finalizer.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Override to release resources; disposing is true when called from Dispose() and false
        /// when called from the finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        ~BaseProvider()
        {
            Dispose(false);
        }

        #endregion

        /// <summary>
        /// The base provider processes no transfer collection and reports false.
        /// </summary>
        public virtual bool Proceed(DbDataTransferCollection col)
        {
            return false;
        }

        #region important properties and methods

        /// <summary>
        /// Data base provider name
        /// </summary>
        [ReadOnly(true)]
        public virtual string ProviderName
        {
            get { return m_providerName; }
        }

        /// <summary>
        /// Data base connection string
        /// </summary>
        [ReadOnly(true)]
        public virtual string ConnectionString
        {
            get { return m_connectionString; }
        }

        /// <summary>
        /// Data base connection
        /// </summary>
        [ReadOnly(true)]
        public virtual DbConnection Connection
        {
            get
            {
                // The base provider exposes no ADO.NET connection, so callers must handle a null
                // value.
                return null;
            }
        }

        /// <summary>
        /// Reset connection
        /// </summary>
        public virtual void Reset()
        {
        }

        [ReadOnly(true)]
        public virtual Uri Uri
        {
            get { return null; }
        }

        [ReadOnly(true)]
        public virtual System.ServiceModel.Channels.Binding Binding
        {
            get { return null; }
        }

        [ReadOnly(true)]
        public virtual EndpointAddress Address
        {
            get { return null; }
        }

        #endregion

        #region virtual methods

        public virtual void ChangeDatabase(string databaseName)
        {
        }

        public virtual void ChangeUserPassword(string userName, string password)
        {
        }

        #endregion

        #region additional info

        public virtual CheckStateType CheckState
        {
            get { return m_checkState; }
            set { m_checkState = value; }
        }

        [ReadOnly(true)]
        public virtual ConnectionInfo Information
        {
            get { return m_connectionInfo; }
        }

        public virtual void CheckConnection()
        {
            // The base check runs no test; it only marks the state as Unknown.
            m_checkState = CheckStateType.Unknown;
        }

        /// <summary>
        /// Provider timeout
        /// </summary>
        public int ProviderTimeout
        {
            get { return m_providerTimeout; }
            set { m_providerTimeout = value; }
        }

        #endregion

        #region db helper functions

        /// <summary>
        /// The base version returns null with error set to null, so a null result alone does not
        /// show that the query failed.
        /// </summary>
        public virtual object ExecuteScalar(string query, out Exception error)
        {
            error = null;
            return null;
        }

        /// <summary>
        /// The base version reports 0 and no error, whatever command is passed.
        /// </summary>
        public virtual int ExecuteCommand(string command, out Exception error)
        {
            error = null;
            return 0;
        }

        /// <summary>
        /// Backup to file path
        /// </summary>
        public virtual bool BackupTo(string filePath, string description, out Exception error)
        {
            error = null;
            return false;
        }

        /// <summary>
        /// Location
        /// </summary>
        public virtual string FileLocation(string databaseName, out Exception error)
        {
            error = null;
            return null;
        }

        /// <summary>
        /// Rename all objects referenced with the name
        /// </summary>
        public virtual bool Rename(string oldName, string newName, out Exception error)
        {
            error = null;
            return false;
        }

        #endregion

        #region upgrade

        /// <summary>
        /// Update the version of database protocol
        /// </summary>
        public virtual bool UpdateVersion(string versionTable, Guid versionKey, string updateVersion, DateTime updateDateTime, out Exception error)
        {
            error = null;
            return false;
        }

        public virtual bool ExistSqlUpdate(string logTable, Guid logTag)
        {
            return false;
        }

        public virtual bool CloseSqlUpdate(string logTable, Guid logTag, string logKey, string logDescr, string logVersion, string logSql)
        {
            return false;
        }

        #endregion

        #region class name

        // used by translation mechanism
        public virtual Type GetType()
        {
            // Returns BaseProvider for every subclass that does not override it. This member hides
            // object.GetType, so a call made through an object reference still gets the runtime
            // type.
            return typeof(BaseProvider);
        }

        #endregion

        #region new


        /// <summary>
        /// Returns null for null or empty input. Oracle names are cleaned here, and every other
        /// database type is passed to the file-name validator.
        /// </summary>
        public static string ValidDatabaseName(string databaseName, DatabaseType databaseType)
        {
            if (!string.IsNullOrEmpty(databaseName))
            {
                if (databaseType == DatabaseType.ORACLE)
                {
                    int k = 0;
                    // Advances k past leading characters until the first ASCII letter; for
                    // "12-db", k stops at 3.
                    while (k < databaseName.Length && !Regex.IsMatch(databaseName.Substring(k, 1), @"[A-Za-z]"))
                    {
                        k++;
                    }
                    // Input with no ASCII letter anywhere, such as "2024", gives null.
                    if (k >= databaseName.Length) return null;

                    databaseName = databaseName.Substring(k);
                    // Removes every non-word character and upper-cases the rest; for example,
                    // "my-db_1" becomes "MYDB_1" before CoreLib.ToString is applied with 10.
                    return CoreLib.ToString(Regex.Replace(databaseName, @"[^\w]", string.Empty).ToUpperInvariant(), 10);

                }
                else
                {
                    return TORLATIX.Core.LOGIC.V9FileStructure.GetValidFileName(databaseName);
                }
            }
            return null;
        }


        #endregion


        /// <summary>
        /// The base insert, update and parameter factories return null, so callers must check the
        /// result before using it.
        /// </summary>
        public virtual DbCommand CreateInsertCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null) => default;
        public virtual DbCommand CreateUpdateCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null, string where = null) => default;
        public virtual DbParameter CreateParameter(string fieldName, int dataType, int? size = default) => default;
    }
}
