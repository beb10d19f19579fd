/*
 * Lists the contents of SQL Server Compact databases: the .sdf files under a folder, then the
 * tables, columns, constraints and indexes of one database, rows of a version table, and row
 * counts. Each query method opens the connector only if it is not already open, and closes it in
 * its finally block only when it opened it, so a connection the caller left open stays open.
 * Failures do not throw. They come back as an extra entry whose text starts with "$ERROR: " after
 * any entries already collected, or as -1 from CountRecords. With a null connector every method
 * returns an empty list or zero.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.IO;
using System.Text;

using TORLATIX;
using TORLATIX.Core;
using TORLATIX.Data;

namespace TORLATIX.Data.SQLCE
{
    public class ServerBrowser : BaseBrowser
    {
        public ServerBrowser()
        {

        }
        /// <summary>
        /// Builds one BrowserInfo per .sdf file that CoreLib.GetFiles finds under the connector's
        /// ServerOrPath. Each entry carries the file name, the base folder, the file's creation
        /// time and the folder the file itself sits in.
        /// </summary>
        public override List<BrowserInfo> BrowseDatabases(DataConnector connector)
        {
            List<BrowserInfo> res = new List<BrowserInfo>();

            string name;
            DateTime dat;
            string dir;
            String basedir = connector?.InformationEx.ServerOrPath;

            if (connector != null)
            {
                try
                {
                    List<string> files = CoreLib.GetFiles(basedir, "*.sdf");

                    foreach (string file in files) 
                    {
                        name = Path.GetFileName(file);
                        FileInfo finfo = new FileInfo(file);
                        dat = finfo.CreationTime;
                        dir = Path.GetDirectoryName(file);
                        res.Add(new BrowserInfo(name, basedir, dat, dir));
                    }
                }
                catch(Exception ex)
                {
                    // The error entry reuses the directory slot for the exception message and
                    // stamps the current time.
                    res.Add(new BrowserInfo("$ERROR: ", basedir, DateTime.Now, ex.Message));
                }
            }

            return res;
        }
        /// <summary>
        /// Same file search as BrowseDatabases, but it passes true to GetFiles and returns
        /// AdvancedItems. Each item holds the full path as its single value and the bare file name
        /// as its label.
        /// </summary>
        public override List<AdvancedItem> BrowseDatabasesAI(DataConnector connector)
        {
            List<AdvancedItem> res = new List<AdvancedItem>();

            string name;
            String basedir = connector?.InformationEx.ServerOrPath;

            if (connector != null)
            {
                try
                {
                    List<string> files = CoreLib.GetFiles(basedir, "*.sdf", true);

                    foreach (string file in files)
                    {
                        name = Path.GetFileName(file);
                        // basedir is overwritten with each file's folder. An error raised after
                        // the loop has started therefore reports the last folder reached, not the
                        // configured path.
                        basedir = Path.GetDirectoryName(file);
                        res.Add(new AdvancedItem(new string[] {basedir + "\\" + name}, name));
                    }
                }
                catch (Exception ex)
                {
                    // The error item packs path, short date and message into one string and uses
                    // "$ERR" as its label.
                    res.Add(new AdvancedItem(new string[] { "$ERROR: " + (basedir + " -> (" + DateTime.Now.ToShortDateString() + ", " + ex.Message + ")") }, "$ERR"));
                }
            }

            return res;
        }
        /// <summary>
        /// Returns the names of user tables, meaning INFORMATION_SCHEMA rows whose TABLE_TYPE is
        /// 'TABLE'.
        /// </summary>
        public override List<String> BrowseTables(DataConnector connector)
        {
            List<String> res = new List<String>();

            string name;
            SqlCeDataReader dr = null;
            bool needClose = false;

            if (connector != null)
            {
                try
                {
                    SqlCeCommand cmd = ((SqlCeConnection)connector.Connection).CreateCommand();
                    cmd.CommandText = "SELECT [TABLE_NAME] FROM INFORMATION_SCHEMA.TABLES WHERE ([TABLE_TYPE] = 'TABLE')";
                    cmd.CommandType = CommandType.Text;

                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        // Remembers that this method opened the connection, so the finally block
                        // closes only what it opened.
                        needClose = true;
                    }

                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        name = dr.GetString(0);
                        res.Add(name);
                    }

                    return res;
                }
                catch(Exception ex)
                {
                    // Names read before the failure stay in the list, and the error text is
                    // appended after them.
                    res.Add("$ERROR: " + ex.Message);
                    return res;
                }
                finally
                {
                    if(dr != null) dr.Close();
                    if (needClose) connector.Close();
                }
            }

            return res;
        }
        /// <summary>
        /// Returns one BrowserItem per column of the given table, in ordinal order. A null or empty
        /// table name yields an empty list without touching the connection.
        /// </summary>
        public override List<BrowserItem> BrowseFields(DataConnector connector, string table)
        {
            List<BrowserItem> res = new List<BrowserItem>();

            string name,
                   type;
            int len,
                order;
            SqlCeDataReader dr = null;
            bool needClose = false;

            if (connector != null && !String.IsNullOrEmpty(table))
            {
                try
                {
                    SqlCeCommand cmd = ((SqlCeConnection)connector.Connection).CreateCommand();
                    cmd.CommandText = "SELECT COLUMN_NAME AS [name], DATA_TYPE AS [type], CHARACTER_MAXIMUM_LENGTH AS [length], ORDINAL_POSITION AS [order] "
                                   + " FROM INFORMATION_SCHEMA.COLUMNS "
                                   + " WHERE (TABLE_NAME = @table) "
                                   + " ORDER BY ORDINAL_POSITION";
                    cmd.Parameters.AddWithValue("@table", table);
                    cmd.CommandType = CommandType.Text;

                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        needClose = true;
                    }

                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        name = dr.GetString(0);
                        // Type names are upper-cased so that the NVARCHAR test below matches
                        // regardless of the case the catalog uses.
                        type = dr.GetString(1).ToUpperInvariant();
                        // Only NVARCHAR columns report a length; every other type gets 0. For
                        // example, a column Title NVARCHAR(100) at position 2 becomes (null,
                        // "Title", "NVARCHAR", 100, null, null, 2).
                        if (type == "NVARCHAR") len = dr.GetInt32(2);
                        else len = 0;
                        order = dr.GetInt32(3);
                        res.Add(new BrowserItem(null, name, type, len, null, null, order));
                    }

                    return res;
                }
                catch (Exception ex)
                {
                    res.Add(new BrowserItem(null, "$ERROR: " + ex.Message, null, 0, null, null, 0));
                    return res;
                }
                finally
                {
                    if (dr != null) dr.Close();
                    if (needClose) connector.Close();
                }
            }

            return res;
        }
        /// <summary>
        /// Collects the table's constraints named PK_* or FK_*, then its indexes named IX_*, in
        /// that order, all in one list. Constraints carry the catalog's CONSTRAINT_TYPE, and
        /// indexes carry "UNIQUE" or "INDEX".
        /// </summary>
        public override List<BrowserItem> BrowseConstraints(DataConnector connector, string table)
        {
            List<BrowserItem> res = new List<BrowserItem>();

            string name,
                   type;
            SqlCeDataReader dr = null;
            bool needClose = false;

            if (connector != null && !String.IsNullOrEmpty(table))
            {
                try
                {
                    SqlCeCommand cmd = ((SqlCeConnection)connector.Connection).CreateCommand();
                    cmd.CommandText = "SELECT CONSTRAINT_NAME AS [name], CONSTRAINT_TYPE AS [type] "
                                    + " FROM INFORMATION_SCHEMA.TABLE_CONSTRAINTS "
                                    + " WHERE ((TABLE_NAME = @table) "
                                    + "AND ((CONSTRAINT_NAME Like 'PK_%') "
                                    + "OR (CONSTRAINT_NAME Like 'FK_%')))";
                    cmd.Parameters.AddWithValue("@table", table);
                    cmd.CommandType = CommandType.Text;

                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        needClose = true;
                    }

                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        name = dr.GetString(0);
                        type = dr.GetString(1);
                        res.Add(new BrowserItem(null, name, type, 0, null, null, 0));
                    }

                    // The first reader is closed before the same command runs its second query.
                    // The @table parameter stays attached and is reused by that query.
                    dr.Close();

                    // DISTINCT is needed because INFORMATION_SCHEMA.INDEXES has a row per indexed
                    // column. Without it, a two-column index would appear twice.
                    cmd.CommandText = "SELECT DISTINCT INDEX_NAME As [name], [UNIQUE] AS [type] "
                                    + " FROM INFORMATION_SCHEMA.INDEXES "
                                    + " WHERE (TABLE_NAME = (@table) "
                                    + "AND (INDEX_NAME Like 'IX_%'))";
                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        name = dr.GetString(0);
                        // The UNIQUE flag chooses the label. For example, IX_Name with UNIQUE true
                        // becomes (null, "IX_Name", "UNIQUE", 0, null, null, 0).
                        if (dr.GetBoolean(1)) type = "UNIQUE";
                        else type = "INDEX";
                        res.Add(new BrowserItem(null, name, type, 0, null, null, 0));
                    }

                    return res;
                }
                catch (Exception ex)
                {
                    res.Add(new BrowserItem(null, "$ERROR: " + ex.Message, null, 0, null, null, 0));
                    return res;
                }
                finally
                {
                    if (dr != null) dr.Close();
                    if (needClose) connector.Close();
                }
            }

            return res;
        }
        /// <summary>
        /// Reads every row of one of the four version tables. Any other table name returns an empty
        /// list. Columns are taken by position: 0 id, 1 name, 2 date, 3 description, 4 system
        /// comment, 5 order number.
        /// </summary>
        public override List<BrowserItem> BrowseVersion(DataConnector connector, string table)
        {
            List<BrowserItem> res = new List<BrowserItem>();

            string tmp;
            Guid? uid;
            string name,
                   desc,
                   syscmt;
            DateTime? date;
            int ord;
            SqlCeDataReader dr = null;
            bool needClose = false;

            if (connector != null && (table.In("SYSVER", "USRVER", "METAVER", "CATVER")))
            {
                try
                {
                    SqlCeCommand cmd = ((SqlCeConnection)connector.Connection).CreateCommand();
                    // The table name is concatenated straight into the SQL. It can only be one of
                    // the four names accepted by the In check above.
                    cmd.CommandText = "SELECT * FROM " + table;
                    cmd.CommandType = CommandType.Text;

                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        needClose = true;
                    }

                    dr = cmd.ExecuteReader();
                    while (dr.Read())
                    {
                        // A database NULL reads as DBNull, whose ToString is empty, so every text
                        // column maps an empty or NULL value to null. A non-empty value in column
                        // 0 that is not a valid Guid throws, and the catch then adds an error
                        // entry.
                        tmp = dr.GetValue(0)?.ToString() ?? "";
                        if(tmp != "") uid = new Guid(tmp);
                        else uid = null;
                        tmp = dr.GetValue(1)?.ToString() ?? "";
                        if (tmp != "") name = tmp;
                        else name = null;
                        tmp = dr.GetValue(2)?.ToString() ?? "";
                        if (tmp != "") date = CoreLib.ToDateTime(tmp);
                        else date = null;
                        tmp = dr.GetValue(3)?.ToString() ?? "";
                        if (tmp != "") desc = tmp;
                        else desc = null;
                        tmp = dr.GetValue(4)?.ToString() ?? "";
                        if(tmp != "") syscmt = tmp;
                        else syscmt = null;
                        // A missing or unconvertible order number falls back to 0.
                        ord = CoreLib.ToInt(dr.GetValue(5), 0);
                        // The description goes into the BrowserItem's type slot and the order
                        // number into its length slot, while the item's own order argument is 0.
                        res.Add(new BrowserItem(uid, name, desc, ord, date, syscmt, 0));
                    }

                    return res;
                }
                catch (Exception ex)
                {
                    res.Add(new BrowserItem(null, "$ERROR: " + ex.Message, null, 0, null, null, 0));
                    return res;
                }
                finally
                {
                    if (dr != null) dr.Close();
                    if (needClose) connector.Close();
                }
            }

            return res;
        }
        /// <summary>
        /// Returns the row count of a table, optionally filtered. It returns 0 for a null connector
        /// or empty table name and -1 when anything fails, so callers can tell "no rows" from
        /// "error".
        /// </summary>
        public override long CountRecords(DataConnector connector, string table, string selectSql = null)
        {
            long res = 0;

            bool needClose = false;

            if (connector != null && !String.IsNullOrEmpty(table))
            {
                try
                {
                    SqlCeCommand cmd = ((SqlCeConnection)connector.Connection).CreateCommand();
                    // Any "]" in the name is doubled so the bracketed identifier stays intact. For
                    // example, a]b becomes SELECT COUNT(*) FROM [a]]b].
                    cmd.CommandText = "SELECT COUNT(*) FROM [" + table.Replace("]", "]]") + "]";
                    if(!String.IsNullOrEmpty(selectSql))
                    {
                        // selectSql is inserted as written inside parentheses as the WHERE
                        // condition. For example, "Age > 30" gives ... WHERE (Age > 30).
                        cmd.CommandText = cmd.CommandText + " WHERE (" + selectSql + ")";
                    }
                    cmd.CommandType = CommandType.Text;

                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        needClose = true;
                    }

                    // A null or unconvertible scalar becomes 0.
                    res = CoreLib.ToLong(cmd.ExecuteScalar(), 0L);

                    return res;
                }
                catch (Exception)
                {
                    res = -1;
                    return res;
                }
                finally
                {
                    if (needClose) connector.Close();
                }
            }

            return res;
        }
    }
}
