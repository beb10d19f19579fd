/*
 * Browses SQL Server for instances, databases, tables, columns, constraints, version rows and
 * record counts. BrowseServers is static and uses the SqlClient data source enumerator, while each
 * override runs one or two text queries on the connector's SqlConnection. The overrides share a
 * pattern. With no connector, or with a missing table where one is needed, they return an empty
 * result without querying. Otherwise they open the connection only if it is not already open, and
 * in finally they close the reader and close the connection only when they opened it. A failure
 * ends the read and appends one marker item beginning with "$ERROR" after whatever was already
 * collected; CountRecords instead returns -1.
 */
using TORLATIX.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace TORLATIX.Data.MSSQL
{
    public class ServerBrowser : BaseBrowser
    {
        /*
         * ---    
         * static
         * ---
         */
        public static List<AdvancedItem> BrowseServers()
        {
            List<AdvancedItem> items = new List<AdvancedItem>();
            DbProviderFactory factory = DbProviderFactories.GetFactory("System.Data.SqlClient");
            // When the factory cannot create an enumerator, the list is returned empty rather than
            // failing.
            if (!factory.CanCreateDataSourceEnumerator)
            {
                return items;
            }
            DataTable table = factory.CreateDataSourceEnumerator().GetDataSources();
            string item;

            foreach (DataRow row in table.Rows)
            {
                // Each row becomes a two-column item of name and version whose value is the name.
                // A database NULL cell turns into an empty string through ToString.
                if (!String.IsNullOrEmpty(row["InstanceName"]?.ToString()))
                {
                    // A named instance is joined as server\instance; for example, SRV and
                    // SQLEXPRESS give "SRV\SQLEXPRESS". A default instance uses the server name
                    // alone.
                    item = row["ServerName"]?.ToString() + "\\" + row["InstanceName"]?.ToString();
                }
                else
                {
                    item = row["ServerName"]?.ToString() ?? "";
                }
                items.Add(new AdvancedItem(new string[] { item, row["Version"]?.ToString() ?? "" }, item));
            }
            return items;
        }

        /// <summary>
        /// ctor
        /// </summary>
        public ServerBrowser() { }

        public override List<BrowserInfo> BrowseDatabases(DataConnector connector)
        {
            List<BrowserInfo> items = new List<BrowserInfo>();
            string dbName;
            // Every item carries the data source from the connector's information as its server.
            string server = connector?.InformationEx.DataSource;
            DateTime dbDate;
            string dbVersion;

            SqlDataReader reader = null;
            bool closeConnection = false;
            if (connector != null)
            {
                try
                {
                    SqlCommand cmd = ((SqlConnection)connector.Connection).CreateCommand();
                    // The four system databases are excluded, so an instance holding only them
                    // yields an empty list.
                    cmd.CommandText = "SELECT * FROM sys.sysdatabases WHERE ([name] Not In ('master', 'tempdb', 'model', 'msdb'))";
                    cmd.CommandType = CommandType.Text;
                    // The command is created first, and the connection is opened afterwards only
                    // if it is not open. closeConnection records this, so finally closes only what
                    // this method opened.
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        closeConnection = true;
                    }
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        // Ordinal 0 is read as the name and ordinal 6 as a date, by position in
                        // SELECT *. A different column layout changes what is read or throws into
                        // the catch.
                        dbName = reader.GetString(0);
                        dbDate = reader.GetDateTime(6);
                        try
                        {
                            // Any failure reading ordinal 11 yields "n/a" for that row instead of
                            // ending the loop.
                            dbVersion = reader.GetValue(11).ToString();
                        }
                        catch
                        {
                            dbVersion = "n/a";
                        }
                        items.Add(new BrowserInfo(dbName, server, dbDate, dbVersion));
                    }
                }
                catch (Exception exc)
                {
                    // Rows read before the failure stay in the list, followed by one item whose
                    // name is "$ERROR: " and whose version holds the exception message.
                    items.Add(new BrowserInfo("$ERROR: ", server, DateTime.Now, exc.Message));
                }
                finally
                {
                    if (reader != null)
                    {
                        // The reader is closed first, so it is finished before the connector is
                        // closed.
                        reader.Close();
                    }
                    if (closeConnection)
                    {
                        connector.Close();
                    }
                }
            }
            return items;
        }

        /// <summary>
        /// Returns the same databases as display items. Unlike BrowseDatabases, a failure on
        /// ordinal 11 ends the loop with the error item.
        /// </summary>
        public override List<AdvancedItem> BrowseDatabasesAI(DataConnector connector)
        {
            List<AdvancedItem> items = new List<AdvancedItem>();
            string dbName;
            string server = connector?.InformationEx.DataSource;
            DateTime dbDate;
            string dbVersion;

            SqlDataReader reader = null;
            bool closeConnection = false;
            if (connector != null)
            {
                try
                {
                    SqlCommand cmd = ((SqlConnection)connector.Connection).CreateCommand();
                    cmd.CommandText = "SELECT * FROM sys.sysdatabases WHERE ([name] Not In ('master', 'tempdb', 'model', 'msdb'))";
                    cmd.CommandType = CommandType.Text;
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        closeConnection = true;
                    }
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        dbName = reader.GetString(0);
                        dbDate = reader.GetDateTime(6);
                        dbVersion = reader.GetValue(11).ToString();
                        // Display text example: server SRV, database Sales, date d and version V
                        // give "SRV\Sales -> (d, V)", with d in the current culture's short date
                        // format. The item's value is the bare database name.
                        items.Add(new AdvancedItem(new string[] { String.Format("{0}\\{1} -> ({2}, {3})", server, dbName, dbDate.ToShortDateString(), dbVersion) }, dbName));
                    }
                }
                catch (Exception exc)
                {
                    // The error item's value is "$ERR", and its text starts with "$ERROR:"
                    // followed by server, date and message.
                    items.Add(new AdvancedItem(new string[] { String.Format("$ERROR: {0} -> ({1}, {2})", server, DateTime.Now.ToShortDateString(), exc.Message) }, "$ERR"));
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (closeConnection)
                    {
                        connector.Close();
                    }
                }
            }
            return items;
        }

        public override List<String> BrowseTables(DataConnector connector)
        {
            List<string> items = new List<string>();
            string tblName;
            SqlDataReader reader = null;
            bool closeConnection = false;
            if (connector != null)
            {
                try
                {
                    SqlCommand cmd = ((SqlConnection)connector.Connection).CreateCommand();
                    // xtype 'U' selects user tables, and dtproperties is left out by name.
                    cmd.CommandText = "SELECT [name] FROM sys.sysobjects WHERE (([xtype] = 'U') AND ([name] <> 'dtproperties'))";
                    cmd.CommandType = CommandType.Text;
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        closeConnection = true;
                    }
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        tblName = reader.GetString(0);
                        items.Add(tblName);
                    }
                }
                catch (Exception exc)
                {
                    // The error appears as one more string in the list, after any table names
                    // already read.
                    items.Add("$ERROR: " + exc.Message);
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (closeConnection)
                    {
                        connector.Close();
                    }
                }
            }
            return items;
        }

        public override List<BrowserItem> BrowseFields(DataConnector connector, string table)
        {
            // The table name is passed as the @table parameter rather than built into the text,
            // and columns come back in their column order.
            const string SQL_FIELDS = @"SELECT T0.[name], T0.[xtype] AS [type], T0.[length], T0.[colorder] AS [order] 
FROM sys.syscolumns T0 JOIN sys.sysobjects T1 ON T0.[id] = T1.[id] 
WHERE ((T1.[xtype] = 'U') AND 
 (T1.[name] = @table)) 
ORDER BY T0.[colorder]";

            List<BrowserItem> items = new List<BrowserItem>();
            string fldName;
            string fldType;
            int fldLength;
            int fldOrder;

            SqlDataReader reader = null;
            bool closeConnection = false;
            // Returns an empty list without querying when connector is null or table is null or
            // empty.
            if ((connector != null) && !String.IsNullOrEmpty(table))
            {
                try
                {
                    SqlCommand cmd = ((SqlConnection)connector.Connection).CreateCommand();
                    cmd.CommandText = SQL_FIELDS;
                    cmd.Parameters.AddWithValue("@table", table);
                    cmd.CommandType = CommandType.Text;
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        closeConnection = true;
                    }
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        fldName = reader.GetString(0);
                        fldType = MapXTypeToDType(reader.GetByte(1));
                        // Only NVARCHAR lengths are kept, halved from bytes to characters because
                        // each character takes two bytes; for example, 100 becomes 50. Every other
                        // type reports 0.
                        if (fldType == "NVARCHAR")
                        {
                            fldLength = reader.GetInt16(2) / 2;
                        }
                        else
                        {
                            fldLength = 0;
                        }
                        fldOrder = reader.GetInt16(3);
                        // Name, type name, length and column order fill the item; its first, fifth
                        // and sixth arguments stay null.
                        items.Add(new BrowserItem(null, fldName, fldType, fldLength, null, null, fldOrder));
                    }
                }
                catch (Exception exc)
                {
                    items.Add(new BrowserItem(null, "$ERROR: " + exc.Message, null, 0, null, null, 0));
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (closeConnection)
                    {
                        connector.Close();
                    }
                }
            }
            return items;
        }

        public override List<BrowserItem> BrowseConstraints(DataConnector connector, string table)
        {
            // Keeps constraints on the table whose names match '[P,F]K_%': a first character from
            // the bracket set, then K, then at least one more character, since _ is a LIKE
            // wildcard.
            const string SQL_CONSTRAINTS_FK = @"SELECT OBJECT_NAME(OBJECT_ID) AS [name], OBJECT_NAME(parent_object_id) AS [table], type_desc AS [type] 
FROM sys.objects 
WHERE ((type_desc LIKE '%CONSTRAINT') AND
 (OBJECT_NAME(parent_object_id) = @table) AND
 (OBJECT_NAME(OBJECT_ID) Like '[P,F]K_%'))";

            // Adds the table's indexes that are not primary keys and whose names match 'IX_%',
            // again with _ as a single-character wildcard.
            const string SQL_CONSTRAINTS_IX = @"SELECT T1.name, T0.name AS [table], T1.type_desc AS [type] 
FROM sys.indexes T1 JOIN sys.objects T0 ON T1.[object_id] = T0.[object_id] 
WHERE ((T0.type = 'U') AND
 (T1.is_primary_Key = 0) AND
 (T0.name = @table) AND 
 (T1.name Like 'IX_%'))";

            List<BrowserItem> items = new List<BrowserItem>();
            string cstrName, cstrType;

            SqlDataReader reader = null;
            bool closeConnection = false;
            if ((connector != null) && !String.IsNullOrEmpty(table))
            {
                try
                {
                    SqlCommand cmd = ((SqlConnection)connector.Connection).CreateCommand();

                    cmd.CommandText = SQL_CONSTRAINTS_FK;
                    // One @table parameter serves both queries, since the command and its
                    // parameters are reused.
                    cmd.Parameters.AddWithValue("@table", table);
                    cmd.CommandType = CommandType.Text;
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        closeConnection = true;
                    }
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        cstrName = reader.GetString(0);
                        reader.GetString(1);
                        cstrType = reader.GetString(2);
                        // Each item holds the constraint or index name and its type description,
                        // such as FOREIGN_KEY_CONSTRAINT.
                        items.Add(new BrowserItem(null, cstrName, cstrType, 0, null, null, 0));
                    }
                    // The first reader is closed before the second query runs, because a
                    // connection without multiple active result sets allows only one open reader.
                    reader.Close();

                    cmd.CommandText = SQL_CONSTRAINTS_IX;
                    reader = cmd.ExecuteReader();
                    while (reader.Read())
                    {
                        cstrName = reader.GetString(0);
                        reader.GetString(1);
                        cstrType = reader.GetString(2);
                        items.Add(new BrowserItem(null, cstrName, cstrType, 0, null, null, 0));
                    }
                }
                catch (Exception exc)
                {
                    items.Add(new BrowserItem(null, "$ERROR: " + exc.Message, null, 0, null, null, 0));
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (closeConnection)
                    {
                        connector.Close();
                    }
                }

            }
            return items;
        }

        public override List<BrowserItem> BrowseVersion(DataConnector connector, string table)
        {
            List<BrowserItem> items = new List<BrowserItem>();
            string value;
            Guid? verId;
            string verDBName;
            DateTime? verDate;
            string verU1;
            string verU2;
            int verReserved;

            SqlDataReader reader = null;
            bool closeConnection = false;

            // The query runs only when table is one of the four version table names, and the name
            // is placed in the query text unquoted.
            if ((connector != null) && (table.In("SYSVER", "USRVER", "METAVER", "CATVER")))
            {
                try
                {
                    SqlCommand cmd = ((SqlConnection)connector.Connection).CreateCommand();
                    cmd.CommandText = $"SELECT * FROM {table}";
                    cmd.CommandType = CommandType.Text;
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        closeConnection = true;
                    }
                    reader = cmd.ExecuteReader();

                    while (reader.Read())
                    {
                        // Columns 0 to 4 are each read as text, and an empty text, which includes
                        // a database NULL, becomes null.
                        value = reader.GetValue(0)?.ToString() ?? "";
                        if (value != "")
                        {
                            // Column 0 must hold GUID text; anything else makes the Guid
                            // constructor throw into the catch.
                            verId = new Guid(value);
                        }
                        else
                        {
                            verId = null;
                        }
                        value = reader.GetValue(1)?.ToString() ?? "";
                        if (value != "")
                        {
                            verDBName = value;
                        }
                        else
                        {
                            verDBName = null;
                        }
                        value = reader.GetValue(2)?.ToString() ?? "";
                        if (value != "")
                        {
                            verDate = value.ToDateTime();
                        }
                        else
                        {
                            verDate = null;
                        }
                        value = reader.GetValue(3)?.ToString() ?? "";
                        if (value != "")
                        {
                            verU1 = value;
                        }
                        else
                        {
                            verU1 = null;
                        }
                        value = reader.GetValue(4)?.ToString() ?? "";
                        if (value != "")
                        {
                            verU2 = value;
                        }
                        else
                        {
                            verU2 = null;
                        }
                        verReserved = reader.GetValue(5).ToInt();
                        // Compared with BrowseFields, column 3 lands in the type slot, column 5 in
                        // the length slot, column 2 in the date slot and column 4 in the sixth
                        // slot.
                        items.Add(new BrowserItem(verId, verDBName, verU1, verReserved, verDate, verU2, 0));
                    }
                }
                catch (Exception exc)
                {
                    items.Add(new BrowserItem(null, "$ERROR: " + exc.Message, null, 0, null, null, 0));
                }
                finally
                {
                    if (reader != null)
                    {
                        reader.Close();
                    }
                    if (closeConnection)
                    {
                        connector.Close();
                    }
                }
            }
            return items;
        }

        public override long CountRecords(DataConnector connector, string table, string selectSql = null)
        {
            long num = 0;
            bool closeConnection = false;

            // A null connector or an empty table name returns 0 without querying, the same result
            // as a table with no rows.
            if ((connector != null) && (!String.IsNullOrEmpty(table)))
            {
                try
                {
                    SqlCommand cmd = ((SqlConnection)connector.Connection).CreateCommand();
                    // Brackets are doubled as in the readers, and selectSql is appended as a WHERE
                    // condition: table Orders with "Qty > 5" gives SELECT COUNT(*) FROM [Orders]
                    // WHERE (Qty > 5).
                    cmd.CommandText = $"SELECT COUNT(*) FROM [{table.Replace("]", "]]")}]";
                    if (!String.IsNullOrEmpty(selectSql))
                    {
                        cmd.CommandText += $" WHERE ({selectSql})";
                    }
                    cmd.CommandType = CommandType.Text;
                    if (connector.State != ConnectionState.Open)
                    {
                        connector.Open();
                        closeConnection = true;
                    }
                    num = cmd.ExecuteScalar().ToLong();
                }
                catch (Exception)
                {
                    // Any failure returns -1, which lets a caller tell an error from an empty
                    // table.
                    num = -1;
                }
                finally
                {
                    if (closeConnection)
                    {
                        connector.Close();
                    }
                }
            }
            return num;
        }
    }
}
