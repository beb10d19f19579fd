/*
 * Lists Oracle servers and reads Oracle data dictionary views through a DataConnector to list data
 * files, tables, columns, constraints and indexes, the rows of a few version tables, and record
 * counts. Each connector method follows one pattern. It casts the connector's connection to
 * OracleConnection and builds a command, opening the connector only if it is not already open. It
 * then reads rows into a list, and in finally closes the reader and closes the connector only when
 * this method opened it. Failures are caught: the browse methods return a list entry whose text
 * begins with "$ERROR: ", and CountRecords returns -1. Where no database name is set, the user
 * name is used as schema owner or tablespace.
 */
namespace TORLATIX.Data.ORACLE
{
    using TORLATIX.Core;
    using Oracle.DataAccess.Client;
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Data.Common;

    /// <summary>
    /// Oracle implementation of the BaseBrowser overrides; it keeps no fields, so every call works
    /// only from the connector it is given.
    /// </summary>
    public class ServerBrowser : BaseBrowser
    {
        /// <summary>
        /// Asks the ADO.NET factory registered under "Oracle.DataAccess.Client" for a data source
        /// enumerator and returns an empty list when the factory cannot create one. Rows whose
        /// InstanceName contains EXTPROC or ORACLR, in any case, are skipped. Each kept row yields
        /// an item whose key and first column are "ServerName\ServiceName", for example server
        /// "db1" and service "orcl" give "db1\orcl", with InstanceName as the second column.
        /// </summary>
        public static List<AdvancedItem> BrowseServers()
        {
            var list = new List<AdvancedItem>();
            string name;

            var factory = DbProviderFactories.GetFactory("Oracle.DataAccess.Client");
            if (factory.CanCreateDataSourceEnumerator)
            {
                var src0 = factory.CreateDataSourceEnumerator().GetDataSources();
                foreach (DataRow row in src0.Rows)
                {
                    // The ?? "" keeps name non-null so the IndexOf checks below can run on every
                    // row.
                    name = row["InstanceName"]?.ToString() ?? "";
                    if ((name.IndexOf("EXTPROC", StringComparison.OrdinalIgnoreCase) < 0) && (name.IndexOf("ORACLR", StringComparison.OrdinalIgnoreCase) < 0))
                    {
                        // From here name holds the display text, no longer the instance name
                        // tested above.
                        name = row["ServerName"]?.ToString() + "\\" + row["ServiceName"]?.ToString();
                        list.Add(new AdvancedItem(new string[] { name, row["InstanceName"]?.ToString() ?? "" }, name, iconTag: 0));
                    }
                }
            }
            return list;
        }

        public ServerBrowser()
        {
        }


        /// <summary>
        /// Lists data files from SYS.DBA_DATA_FILES, leaving out the five named tablespaces, as
        /// BrowserInfo entries carrying the connection's data source as server.
        /// </summary>
        public override List<BrowserInfo> BrowseDatabases(DataConnector connector)
        {
            var list = new List<BrowserInfo>();
            string name;
            string server = connector.InformationEx.DataSource;
            DateTime date;
            string path;
            OracleDataReader rd = null;
            bool opened = false;

            if (connector != null)
            {
                try
                {
                    // Columns are later read by ordinal from SELECT *, so this relies on the
                    // view's column order: ordinal 2 becomes the entry name and ordinal 0 the
                    // path.
                    var cmd = ((OracleConnection)connector.Connection).CreateCommand();
                    cmd.CommandText = "SELECT * FROM SYS.DBA_DATA_FILES WHERE (TABLESPACE_NAME NOT IN ('SYSTEM', 'SYSAUX', 'USERS', 'UNDOTBS1', 'EXAMPLE'))";
                    cmd.CommandType = CommandType.Text;
                    // The opened flag records that this method did the opening, so finally closes
                    // only that case and a connection the caller had open stays open.
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        opened = true;
                    }

                    rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        name = rd.GetString(2);
                        // Data file rows give no date here, so every entry carries
                        // DateTime.MinValue.
                        date = DateTime.MinValue;
                        path = rd.GetString(0);
                        list.Add(new BrowserInfo(name, server, date, path));
                    }
                }
                catch (Exception ex)
                {
                    // The error entry reuses the record shape: name "$ERROR: ", the current time
                    // as date and the exception message in the path slot.
                    list.Add(new BrowserInfo("$ERROR: ", server, DateTime.Now, ex.Message));
                }
                finally
                {
                    if (rd != null)
                    {
                        rd.Close();
                    }
                    if (opened)
                    {
                        connector.Close();
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Runs the same data file query as BrowseDatabases but packs each row into one display
        /// string "server\name -&gt; (date, path)". For example, server "db1", tablespace "DATA"
        /// and path "/u01/data01.dbf" give "db1\DATA -&gt; (" plus the short date of
        /// DateTime.MinValue plus ", /u01/data01.dbf)", with the tablespace as key.
        /// </summary>
        public override List<AdvancedItem> BrowseDatabasesAI(DataConnector connector)
        {
            var list = new List<AdvancedItem>();
            string name;
            string server = connector.InformationEx.DataSource;

            DateTime date;
            string path;
            OracleDataReader rd = null;
            bool opened = false;

            if (connector != null)
            {
                try
                {
                    var cmd = ((OracleConnection)connector.Connection).CreateCommand();
                    cmd.CommandText = "SELECT * FROM SYS.DBA_DATA_FILES WHERE (TABLESPACE_NAME NOT IN ('SYSTEM', 'SYSAUX', 'USERS', 'UNDOTBS1', 'EXAMPLE'))";
                    cmd.CommandType = CommandType.Text;
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        opened = true;
                    }

                    rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        name = rd.GetString(2);
                        date = DateTime.MinValue;
                        path = rd.GetString(0);
                        list.Add(new AdvancedItem(new string[] { server + "\\" + name + " -> (" + date.ToShortDateString() + ", " + path + ")" }, name, iconTag: 0));
                    }
                }
                catch (Exception ex)
                {
                    // Errors become a single item keyed "$ERR" whose text holds the server,
                    // today's short date and the message.
                    list.Add(new AdvancedItem(new string[] { "$ERROR: " + server + " -> (" + DateTime.Now.ToShortDateString() + ", " + ex.Message + ")" }, "$ERR", iconTag: 0));
                }
                finally
                {
                    if (rd != null)
                    {
                        rd.Close();
                    }
                    if (opened)
                    {
                        connector.Close();
                    }
                }
            }
            return list;
        }


        /// <summary>
        /// Returns the names of tables in SYS.ALL_TABLES whose TABLESPACE_NAME equals the database
        /// name (or user name) upper-cased, as a plain string list.
        /// </summary>
        public override List<string> BrowseTables(DataConnector connector)
        {
            var list = new List<string>();
            string table;
            string db = connector.InformationEx.DatabaseName;
            if (string.IsNullOrEmpty(db))
            {
                db = connector.InformationEx.UserName;
            }
            OracleDataReader rd = null;
            bool opened = false;

            if (connector != null)
            {
                try
                {
                    var cmd = ((OracleConnection)connector.Connection).CreateCommand();
                    cmd.CommandText = "SELECT TABLE_NAME FROM SYS.ALL_TABLES WHERE (TABLESPACE_NAME = :tablespaceName)";
                    // The value is bound as a parameter rather than pasted into the SQL, and
                    // upper-cased because Oracle stores unquoted names in upper case.
                    cmd.Parameters.Add(new OracleParameter("tablespaceName", db.ToUpperInvariant()));
                    cmd.CommandType = CommandType.Text;
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        opened = true;
                    }

                    rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        table = rd.GetString(0);
                        list.Add(table);
                    }
                }
                catch (Exception ex)
                {
                    // Errors go into the same string list, so callers can only tell them from
                    // table names by the "$ERROR: " prefix.
                    list.Add("$ERROR: " + ex.Message);
                }
                finally
                {
                    if (rd != null)
                    {
                        rd.Close();
                    }
                    if (opened)
                    {
                        connector.Close();
                    }
                }
            }

            return list;
        }


        /// <summary>
        /// Lists the columns of one table from SYS.ALL_TAB_COLS for the owner, ordered by
        /// COLUMN_ID. A null or empty table name returns an empty list without opening the
        /// connection. Each column becomes a BrowserItem with name, data type, a length and its
        /// column position as tag.
        /// </summary>
        public override List<BrowserItem> BrowseFields(DataConnector connector, string table)
        {
            var list = new List<BrowserItem>();
            string db = connector.InformationEx.DatabaseName;
            if (string.IsNullOrEmpty(db))
            {
                db = connector.InformationEx.UserName;
            }
            string name, type_name;
            int length;
            int tag;
            OracleDataReader rd = null;
            bool opened = false;

            if (connector != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(table))
                    {
                        var cmd = ((OracleConnection)connector.Connection).CreateCommand();
                        cmd.CommandText = "SELECT COLUMN_NAME, DATA_TYPE, DATA_LENGTH, COLUMN_ID " +
                                          " FROM SYS.ALL_TAB_COLS WHERE (TABLE_NAME = :tableName) AND (OWNER = :ownerName) " +
                                          " ORDER BY COLUMN_ID";
                        cmd.Parameters.Add(new OracleParameter("tableName", table));
                        // The table name is bound exactly as given, so it must match the stored
                        // catalog case. The owner is upper-cased as Oracle stores unquoted names.
                        cmd.Parameters.Add(new OracleParameter("ownerName", (db ?? string.Empty).ToUpperInvariant()));
                        cmd.CommandType = CommandType.Text;
                        if (connector.State != ConnectionState.Open)
                        {
                            connector.Open();
                            opened = true;
                        }

                        rd = cmd.ExecuteReader();
                        while (rd.Read())
                        {
                            name = rd.GetString(0);
                            type_name = rd.GetString(1);
                            // Only NVARCHAR2 keeps its DATA_LENGTH; every other type gets 0. For
                            // example, an NVARCHAR2 with DATA_LENGTH 100 gives 100, a NUMBER gives
                            // 0.
                            if (type_name == "NVARCHAR2")
                            {
                                // DATA_LENGTH is an Oracle NUMBER, so it is read as decimal and
                                // then cast to int.
                                length = (int)rd.GetDecimal(2);
                            }
                            else
                            {
                                length = 0;
                            }
                            // COLUMN_ID, the column's position in the table, is stored as the
                            // item's tag.
                            tag = (int)rd.GetDecimal(3);
                            list.Add(new BrowserItem(null, name, type_name, length, null, null, tag));
                        }
                    }
                }
                catch (Exception ex)
                {
                    list.Add(new BrowserItem(null, "$ERROR: " + ex.Message, null, 0, null, null, 0));
                }
                finally
                {
                    if (rd != null)
                    {
                        rd.Close();
                    }
                    if (opened)
                    {
                        connector.Close();
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Returns the table's constraints from SYS.ALL_CONSTRAINTS followed by its indexes from
        /// SYS.ALL_INDEXES. Both queries run on one command and both result sets go into one list,
        /// each entry holding a name and a type (CONSTRAINT_TYPE code or INDEX_TYPE). A null or
        /// empty table returns an empty list.
        /// </summary>
        public override List<BrowserItem> BrowseConstraints(DataConnector connector, string table)
        {
            var list = new List<BrowserItem>();
            string db = connector.InformationEx.DatabaseName;
            if (string.IsNullOrEmpty(db))
            {
                db = connector.InformationEx.UserName;
            }
            string name, column;
            string type_name;
            OracleDataReader rd = null;
            bool opened = false;

            if (connector != null)
            {
                try
                {
                    if (!string.IsNullOrEmpty(table))
                    {
                        var cmd = ((OracleConnection)connector.Connection).CreateCommand();
                        cmd.CommandText = "SELECT CONSTRAINT_NAME, TABLE_NAME, CONSTRAINT_TYPE " +
                                          " FROM SYS.ALL_CONSTRAINTS WHERE (TABLE_NAME = :tableName) AND (OWNER = :ownerName)";
                        cmd.Parameters.Add(new OracleParameter("tableName", table));
                        cmd.Parameters.Add(new OracleParameter("ownerName", (db ?? string.Empty).ToUpperInvariant()));
                        cmd.CommandType = CommandType.Text;
                        if (connector.State != ConnectionState.Open)
                        {
                            connector.Open();
                            opened = true;
                        }

                        rd = cmd.ExecuteReader();
                        while (rd.Read())
                        {
                            name = rd.GetString(0);
                            column = rd.GetString(1);
                            type_name = rd.GetString(2);
                            list.Add(new BrowserItem(null, name, type_name, 0, null, null, 0));
                        }
                        // The first reader must be closed before the same command runs again; the
                        // two bound parameters stay on the command and the second statement uses
                        // its placeholders in the same order.
                        rd.Close();

                        cmd.CommandText = "SELECT INDEX_NAME, TABLE_NAME, INDEX_TYPE " +
                                          " FROM SYS.ALL_INDEXES WHERE ((TABLE_NAME = :tableName) AND (OWNER = :ownerName) AND (INDEX_NAME LIKE 'IX_%'))";
                        rd = cmd.ExecuteReader();
                        while (rd.Read())
                        {
                            name = rd.GetString(0);
                            column = rd.GetString(1);
                            type_name = rd.GetString(2);
                            list.Add(new BrowserItem(null, name, type_name, 0, null, null, 0));
                        }
                    }
                }
                catch (Exception ex)
                {
                    list.Add(new BrowserItem(null, "$ERROR: " + ex.Message, null, 0, null, null, 0));
                }
                finally
                {
                    if (rd != null)
                    {
                        rd.Close();
                    }
                    if (opened)
                    {
                        connector.Close();
                    }
                }
            }

            return list;
        }

        /// <summary>
        /// Reads every row of one of four version tables (SYSVER, USRVER, METAVER, CATVER) in the
        /// owner's schema; any other table name returns an empty list. Columns are read by ordinal:
        /// 0 a 16-byte GUID, 1 name, 2 date text, 3 remark, 4 group, 5 tag, and empty values become
        /// null.
        /// </summary>
        public override List<BrowserItem> BrowseVersion(DataConnector connector, string table)
        {
            var list = new List<BrowserItem>();
            string db = connector.InformationEx.DatabaseName;
            if (string.IsNullOrEmpty(db))
            {
                db = connector.InformationEx.UserName;
            }
            // One buffer is reused for every row; Guid is a value type built from the bytes, so
            // overwriting the buffer on later rows leaves earlier GUIDs unchanged.
            byte[] array = new byte[16];
            string val;
            Guid? guid;
            string name, remark, group;
            DateTime? date;
            int tag;
            OracleDataReader rd = null;
            bool opened = false;

            if ((connector != null) && (table.In("SYSVER", "USRVER", "METAVER", "CATVER")))
            {
                try
                {
                    var cmd = ((OracleConnection)connector.Connection).CreateCommand();
                    // The schema is upper-cased and any double quote doubled so it stays one
                    // quoted, case-sensitive identifier; the table name can only be one of the
                    // four names checked above.
                    cmd.CommandText = "SELECT * FROM \"" + db.ToUpperInvariant().Replace("\"", "\"\"") + "\".\"" + table + "\"";
                    cmd.CommandType = CommandType.Text;
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        opened = true;
                    }

                    rd = cmd.ExecuteReader();
                    while (rd.Read())
                    {
                        // GetBytes returns how many bytes it copied; when it copies none, the row
                        // gets a null GUID.
                        if (rd.GetBytes(0, 0, array, 0, 16) > 0)
                        {
                            guid = new Guid(array);
                        }
                        else
                        {
                            guid = null;
                        }
                        val = rd.GetValue(1)?.ToString() ?? "";
                        if (val != "") { name = val; } else { name = null; }
                        val = rd.GetValue(2)?.ToString() ?? "";
                        // A non-empty date value is converted from its text form by
                        // CoreLib.ToDateTime.
                        if (val != "") { date = CoreLib.ToDateTime(val); } else { date = null; }
                        val = rd.GetValue(3)?.ToString() ?? "";
                        if (val != "") { remark = val; } else { remark = null; }
                        val = rd.GetValue(4)?.ToString() ?? "";
                        if (val != "") { group = val; } else { group = null; }
                        tag = CoreLib.ToInt(rd.GetValue(5));
                        // Here remark goes into the slot that BrowseFields fills with the type
                        // name, and tag into the length slot, while the last argument is 0.
                        list.Add(new BrowserItem(guid, name, remark, tag, date, group, 0));
                    }
                }
                catch (Exception ex)
                {
                    list.Add(new BrowserItem(null, "$ERROR: " + ex.Message, null, 0, null, null, 0));
                }
                finally
                {
                    if (rd != null)
                    {
                        rd.Close();
                    }
                    if (opened)
                    {
                        connector.Close();
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Returns the row count of "SCHEMA"."table", optionally filtered by selectSql. It returns
        /// 0 when the connector is null or the table name is empty, and -1 when anything fails. The
        /// schema is upper-cased but the table name is quoted as given, so its case must match the
        /// catalog. For example, db "sales", table "Orders" and selectSql "QTY &gt; 5" give SELECT
        /// COUNT(*) FROM "SALES"."Orders" followed by " WHERE (QTY &gt; 5)" after
        /// CoreLib.FormatOracleSQL.
        /// </summary>
        public override long CountRecords(DataConnector connector, string table, string selectSql = null)
        {
            string db = connector.InformationEx.DatabaseName;
            if (string.IsNullOrEmpty(db))
            {
                db = connector.InformationEx.UserName;
            }
            long count = 0;
            bool opened = false;

            if ((connector != null) && (!string.IsNullOrEmpty(table)))
            {
                try
                {
                    var cmd = ((OracleConnection)connector.Connection).CreateCommand();
                    cmd.CommandText = "SELECT COUNT(*) FROM \"" + db.ToUpperInvariant().Replace("\"", "\"\"") + "\".\"" + table.Replace("\"", "\"\"") + "\"";
                    if (!string.IsNullOrEmpty(selectSql))
                    {
                        // The filter text is appended as raw SQL inside parentheses, passed
                        // through CoreLib.FormatOracleSQL first.
                        cmd.CommandText += CoreLib.FormatOracleSQL(" WHERE (" + selectSql + ")");
                    }
                    cmd.CommandType = CommandType.Text;
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        opened = true;
                    }

                    // ExecuteScalar returns no reader, so finally only needs to close a connection
                    // this method opened.
                    count = CoreLib.ToLong(cmd.ExecuteScalar());
                }
                catch (Exception)
                {
                    count = -1;
                }
                finally
                {
                    if (opened)
                    {
                        connector.Close();
                    }
                }
            }

            return count;
        }
    }
}
