/*
 * Defines the contract for a database connection object. It covers opening, closing and saving;
 * running commands, backups and update-log bookkeeping; browsing databases, tables, fields and
 * constraints; counting records; and building readers, insert commands and parameters. Several
 * operations return a plain result and hand any failure back through an out Exception, so callers
 * check both.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using TORLATIX.Core;
using TORLATIX.Data;
using System.Data.Entity.Core.EntityClient;
using System.Data.SqlClient;
using System.Data.Entity.Core.Objects;
using System.Data.OleDb;

namespace TORLATIX.Data
{
    public interface IConnector
    {
        DbConnection Connection { get; }

        ConnectionState State { get; }

        BaseProvider WEBSVC { get; }

        ConnectionInfo Information { get; }

        ObjectContext Context { get; }

        bool EntityCapable { get; }

        // Connessione

        bool Open();

        void Close();

        // ChiudiDBLocal

        int Save();

        void ChangeDatabase(string database);

        void ChangeUserPassword(string userName, string password);

        // ConnDBLocal

        [Obsolete("Only for CdLogin")]
        CheckStateType TryConnect(bool inTheBackground, int timeoutSeconds, bool showProgress, int providerTimeout);

        /// <summary>
        /// The int result and the out error are separate channels, so a caller should inspect error
        /// as well as the returned count.
        /// </summary>
        int ExecuteCommand(String command, out Exception error);

        bool BackupTo(string filePath, string description, out Exception error);

        string FileLocation(string database, out Exception error);

        bool UpdateVersion(String versionTable, Guid versionKey, String updateVersion, DateTime updateDateTime, out Exception error);

        bool ExistSqlUpdate(String logTable, Guid logTag);

        bool CloseSqlUpdate(String logTable, Guid logTag, String logKey, String logDescr, String logVersion, String logSql);

        // DBFilterSetting
        bool Exists(string database);

        List<BrowserInfo> BrowseDatabases();

        List<AdvancedItem> BrowseDatabasesAI();

        List<string> BrowseTables();

        List<BrowserItem> BrowseFields(string table);

        List<BrowserItem> BrowseConstraints(string table);

        List<BrowserItem> BrowseVersion(string table);

        long CountRecords(string table, string selectSql = null);

        /// <summary>
        /// A single-string call binds to the overload above, because C# prefers a normal-form match
        /// over params expansion; a call with no arguments binds to the overload below.
        /// </summary>
        long CountRecords(params string[] paramArray);

        long CountRecords();

        // Comuni

        BaseReader CreateReader();

        DbCommand CreateInsertCommand(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType);

        DbParameter CreateParameter(string fieldName, int dataType, int? size = null);

        /// <summary>
        /// An implementing class satisfies these two members through its inherited object members.
        /// </summary>
        string ToString();

        Type GetType();
    }
}
