/*
 * Lists Access database files in a folder and reads table names, column and index schema, version
 * rows and record counts through the OLE DB connection held by a DataConnector. Each database
 * method opens the connection only when it is not already open, records that in a local flag and
 * closes it in finally only if it opened it, so a connection the caller left open stays open.
 * Failures are not thrown: the list methods append one entry whose text starts with "$ERROR: "
 * after whatever they had already collected, and CountRecords returns -1.
 */
using TORLATIX.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.IO;

namespace TORLATIX.Data.OLEDB
    {
    /// <summary>
    /// MS Access (sub)browser sub implementation.
    /// </summary>
    public class ServerBrowser : BaseBrowser
    {
        #region Constructor

        public ServerBrowser() : base() { }

        #endregion Constructor

        #region Server methods

        /// <summary>
        /// Returns one BrowserInfo per matching file found under ServerOrPath, holding the file
        /// name, the searched path, the file's creation time and its directory; a null connector
        /// gives an empty list.
        /// </summary>
        public override List<BrowserInfo> BrowseDatabases(DataConnector connector)
        {
            List<BrowserInfo> Result = new List<BrowserInfo>();

            string Path = connector?.InformationEx.ServerOrPath;

            if (connector != null)
            {
                try
                {
                    // ACC2007 selects ".accdb" and every other type selects ".mdb", so the search
                    // pattern becomes "*.accdb" or "*.mdb".
                    string Extension = connector.GetDatabaseType() == DatabaseType.ACC2007 ? ".accdb" : ".mdb";
                    foreach (string File in CoreLib.GetFiles(Path, "*" + Extension, false))
                    {
                        string FileName = System.IO.Path.GetFileName(File);
                        FileInfo FI = new FileInfo(File);
                        DateTime Date = FI.CreationTime;
                        string DirName = System.IO.Path.GetDirectoryName(File);
                        Result.Add(new BrowserInfo(FileName, Path, Date, DirName));
                    }
                }
                catch (Exception E)
                {
                    // The error entry keeps the searched path and puts the exception message in
                    // the last field, after any files already added.
                    Result.Add(new BrowserInfo("$ERROR: ", Path, DateTime.Now, E.Message));
                }
            }

            return Result;
        }

        /// <summary>
        /// Works like BrowseDatabases but passes true as the third GetFiles argument and builds
        /// AdvancedItem entries whose single key is the file's full path.
        /// </summary>
        public override List<AdvancedItem> BrowseDatabasesAI(DataConnector connector)
        {
            List<AdvancedItem> Result = new List<AdvancedItem>();

            string Path = connector?.InformationEx.ServerOrPath;

            if (connector != null)
            {
                try
                {
                    string Extension = connector.GetDatabaseType() == DatabaseType.ACC2007 ? ".accdb" : ".mdb";
                    foreach (string File in CoreLib.GetFiles(Path, "*" + Extension, true))
                    {
                        string FileName = System.IO.Path.GetFileName(File);
                        // Path is overwritten with each file's directory, so an error entry
                        // reports the directory of the last file handled, or ServerOrPath if none
                        // was reached.
                        Path = System.IO.Path.GetDirectoryName(File);
                        // The key is rebuilt from directory and name with a backslash; directory
                        // "D" and file "a.mdb" give "D\a.mdb".
                        Result.Add(new AdvancedItem(new string[] { Path + "\\" + FileName }, FileName, 0, null, null));
                    }
                }
                catch (Exception E)
                {
                    // The error item carries the path, the short date and the message in its key,
                    // with "$ERR" as its label.
                    Result.Add(new AdvancedItem(new string[] { "$ERROR: " + Path + " -> (" + DateTime.Now.ToShortDateString() + ", " + E.Message + ")" }, "$ERR", 0, null, null));
                }
            }

            return Result;
        }

        /// <summary>
        /// Reads table names from the Access system table MSysObjects; a null connector gives an
        /// empty list.
        /// </summary>
        public override List<string> BrowseTables(DataConnector connector)
        {
            List<string> Result = new List<string>();

            string TableName;
            OleDbDataReader Reader = null;
            bool Opened = false;
            if (connector != null)
            {
                try
                {
                    // The cast requires an OleDbConnection; any other connection type throws
                    // inside the try and becomes an error entry.
                    OleDbCommand Command = ((OleDbConnection)connector.Connection).CreateCommand();
                    // Names starting with "~" or "MSys" are excluded, only the listed Type codes
                    // are kept, and the rows come back sorted by name.
                    Command.CommandText = "SELECT [Name] FROM MSysObjects WHERE Left([Name],1)<>\"~\" AND Left([Name],4)<>\"MSys\" AND [Type] In (1,4,6) ORDER BY [Name];";
                    Command.CommandType = CommandType.Text;
                    // Open connection if necessary...
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        Opened = true;
                    }
                    Reader = Command.ExecuteReader();
                    while (Reader.Read())
                    {
                        TableName = Reader.GetString(0);
                        Result.Add(TableName);
                    }
                }
                catch (Exception Exc)
                {
                    Result.Add("$ERROR: " + Exc.Message);
                }
                finally
                {
                    // The reader is closed before the connection, since a connection that this
                    // method opened is closed right after.
                    if (Reader != null) { Reader.Close(); }
                    if (Opened) { connector.Close(); }
                }
            }

            return Result;
        }

        /// <summary>
        /// Reads the provider's "Columns" schema for all tables and keeps only the rows of the
        /// given table, ordered by ORDINAL_POSITION.
        /// </summary>
        public override List<BrowserItem> BrowseFields(DataConnector connector, string table)
        {
            List<BrowserItem> Result = new List<BrowserItem>();

            string TheFieldName, TheDataTypeName;
            int FieldSize, FieldOrdinal;

            bool Opened = false;
            try
            {
                if (connector.State != ConnectionState.Open)
                {
                    connector.Open();
                    Opened = true;
                }

                DataRow[] Rows;
                DataTable DataTable;

                DataTable = connector.Connection.GetSchema("Columns");
                // Single quotes are doubled for the Select filter, so O'Hara becomes 'O''Hara'; a
                // null table is concatenated as empty text.
                Rows = DataTable.Select("TABLE_NAME = '" + table?.Replace("'", "''") + "'", "ORDINAL_POSITION");
                foreach (DataRow DR in Rows)
                {
                    TheFieldName = DR["COLUMN_NAME"]?.ToString() ?? "";
                    // A DBNull value turns into empty text, which makes int.Parse throw, so the
                    // listing ends with an error entry after the fields read so far.
                    TheDataTypeName = MapXTypeToDType(int.Parse(DR["DATA_TYPE"]?.ToString() ?? ""));
                    // Only NVARCHAR fields get a size from CHARACTER_MAXIMUM_LENGTH; every other
                    // type reports 0.
                    if (TheDataTypeName == @"NVARCHAR") { FieldSize = int.Parse(DR["CHARACTER_MAXIMUM_LENGTH"]?.ToString() ?? ""); } else { FieldSize = 0; }
                    FieldOrdinal = int.Parse(DR["ORDINAL_POSITION"]?.ToString() ?? "");

                    Result.Add(new BrowserItem(null, TheFieldName, TheDataTypeName, FieldSize, null, null, FieldOrdinal));
                }
            }
            catch (Exception E)
            {
                Result.Add(new BrowserItem(null, "$ERROR: " + E.Message, null, 0, null, null, 0));
            }
            finally
            {
                if (Opened) { connector.Close(); }
            }

            return Result;
        }

        /// <summary>
        /// Reads the "Indexes" schema, which gives one row per indexed column, and labels each
        /// column by the kind of index it belongs to.
        /// </summary>
        public override List<BrowserItem> BrowseConstraints(DataConnector connector, string table)
        {
            List<BrowserItem> Result = new List<BrowserItem>();

            string TheFieldName, TheConstraint;
            int FieldOrdinal;
            bool IsPrimaryKey, IsUniqueKey;

            bool Opened = false;
            try
            {
                if (connector.State != ConnectionState.Open)
                {
                    connector.Open();
                    Opened = true;
                }

                DataRow[] Rows;
                DataTable DataTable;

                DataTable = connector.Connection.GetSchema("Indexes");
                // Sorting by ORDINAL_POSITION alone interleaves the columns of different indexes
                // of the same table by their position within each index.
                Rows = DataTable.Select("TABLE_NAME = '" + table?.Replace("'", "''") + "'", "ORDINAL_POSITION");
                foreach (DataRow DR in Rows)
                {
                    TheFieldName = DR["COLUMN_NAME"]?.ToString() ?? "";
                    FieldOrdinal = int.Parse(DR["ORDINAL_POSITION"]?.ToString() ?? "");
                    IsPrimaryKey = bool.Parse(DR["PRIMARY_KEY"]?.ToString() ?? "");
                    IsUniqueKey = bool.Parse(DR["UNIQUE"]?.ToString() ?? "");
                    TheConstraint = "INDEX";
                    // Primary key wins over unique, and unique over a plain index; a row with
                    // PRIMARY_KEY and UNIQUE both true is labelled "PRIMARY_KEY".
                    if (IsPrimaryKey) { TheConstraint = "PRIMARY_KEY"; } else if (IsUniqueKey) { TheConstraint = "UNIQUE"; }

                    Result.Add(new BrowserItem(null, TheFieldName, TheConstraint, 0, null, null, FieldOrdinal));
                }
            }
            catch (Exception E)
            {
                Result.Add(new BrowserItem(null, "$ERROR: " + E.Message, null, 0, null, null, 0));
            }
            finally
            {
                if (Opened) { connector.Close(); }
            }

            return Result;
        }

        /// <summary>
        /// Reads every row of one of four version tables; any other table name gives an empty list
        /// without touching the connection.
        /// </summary>
        public override List<BrowserItem> BrowseVersion(DataConnector connector, string table)
        {
            List<BrowserItem> Result = new List<BrowserItem>();

            string FieldValue;
            Guid? ID;
            string Key;
            DateTime? Tmsp;
            string Ver;
            string Data;
            int Sts;
            OleDbDataReader Reader = null;
            bool Opened = false;
            if (connector != null && table.In(new string[] { "SYSVER",
                                                             "USRVER",
                                                             "METAVER",
                                                             "CATVER" }))
            {
                try
                {
                    OleDbCommand Command = ((OleDbConnection)connector.Connection).CreateCommand();
                    // The table name is concatenated unquoted, which is limited to the four names
                    // accepted by the check above.
                    Command.CommandText = "SELECT * FROM " + table;
                    Command.CommandType = CommandType.Text;
                    // Open connection if necessary...
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        Opened = true;
                    }
                    Reader = Command.ExecuteReader();
                    while (Reader.Read())
                    {
                        FieldValue = Reader.GetValue(0)?.ToString() ?? "";
                        // Empty text becomes null for each column; text that is not a Guid makes
                        // the constructor throw, ending the read with an error entry.
                        if (FieldValue != "") { ID = new Guid(FieldValue); } else { ID = null; }
                        FieldValue = Reader.GetValue(1)?.ToString() ?? "";
                        if (FieldValue != "") { Key = FieldValue; } else { Key = null; }
                        FieldValue = Reader.GetValue(2)?.ToString() ?? "";
                        if (FieldValue != "") { Tmsp = CoreLib.ToDateTime(FieldValue); } else { Tmsp = null; }
                        FieldValue = Reader.GetValue(3)?.ToString() ?? "";
                        if (FieldValue != "") { Ver = FieldValue; } else { Ver = null; }
                        FieldValue = Reader.GetValue(4)?.ToString() ?? "";
                        if (FieldValue != "") { Data = FieldValue; } else { Data = null; }
                        // The six columns are read by position, so the table's column order must
                        // be ID, key, timestamp, version, data, status.
                        Sts = CoreLib.ToInt(Reader.GetValue(5));

                        // The version goes in the slot that BrowseFields fills with the type name,
                        // and the status goes in the size slot.
                        Result.Add(new BrowserItem(ID, Key, Ver, Sts, Tmsp, Data, 0));
                    }
                }
                catch (Exception E)
                {
                    Result.Add(new BrowserItem(null, "$ERROR: " + E.Message, null, 0, null, null, 0));
                }
                finally
                {
                    if (Reader != null) { Reader.Close(); }
                    if (Opened) { connector.Close(); }
                }
            }

            return Result;
        }

        /// <summary>
        /// Returns the row count, 0 when the connector is null or the table is empty, and -1 when
        /// the name contains a bracket or the query fails.
        /// </summary>
        public override long CountRecords(DataConnector connector, string table, string selectSql = null)
        {
            long Result = 0;
            bool Opened = false;
            if (connector != null && !string.IsNullOrEmpty(table))
            {
                // Access object names cannot contain brackets, so such a name cannot be quoted as an identifier.
                if (table.IndexOfAny(new char[] { '[', ']' }) >= 0)
                {
                    // Returning here happens before any open, so nothing needs closing.
                    return -1;
                }
                try
                {
                    OleDbCommand Command = ((OleDbConnection)connector.Connection).CreateCommand();
                    Command.CommandText = "SELECT COUNT(*) FROM [" + table + "]";
                    if (!string.IsNullOrEmpty(selectSql))
                    {
                        // The filter is wrapped in parentheses; table "Orders" with "Qty > 5"
                        // gives SELECT COUNT(*) FROM [Orders] WHERE (Qty > 5).
                        Command.CommandText += " WHERE (" + selectSql + ")";
                    }
                    Command.CommandType = CommandType.Text;
                    // Open connection if necessary...
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        Opened = true;
                    }
                    Result = CoreLib.ToLong(Command.ExecuteScalar(), 0);
                }
                catch (Exception)
                {
                    // -1 keeps a failed count apart from a real count of zero rows.
                    Result = -1;
                }
                finally
                {
                    if (Opened) { connector.Close(); }
                }
            }

            return Result;
        }

        #endregion Server methods
    }
}
