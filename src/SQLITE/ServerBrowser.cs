/*
 * Reads structure information from SQLite database files through a DataConnector: the .db3 files
 * under the connector's path and, for one database, its tables, columns, constraints,
 * version-table rows and record counts. Each browse method builds its own command on the
 * connector's SQLiteConnection, reads the rows and maps them into BrowserInfo, AdvancedItem,
 * BrowserItem or string lists. Failures are not thrown: the list methods append an entry whose
 * name starts with "$ERROR: ", and CountRecords returns -1. A null connector gives an empty list
 * or zero. Several methods open the connection only when it is closed, and then close it again in
 * their finally block.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using TORLATIX.Core;

namespace TORLATIX
{
  namespace Data
  {
    namespace SQLITE
    {
      /// <summary>
      /// Class implemenets functionality for obtaining <b>structure information</b> 
      /// from a SQLite database file.
      /// </summary>
      public class ServerBrowser : BaseBrowser
      {
        #region : Constructors and Destructor :
        /// <summary>
        /// Create a new instance of <b>File database browser</b>.
        /// </summary>
        public ServerBrowser()
        { /* Nothing */ }
        #endregion

        #region : Methods (object browsers) :
        /// <summary>
        /// Browse and return all existing databases in Data source (Server) defined in connector
        /// </summary>
        /// <param name="connector">Server connector</param>
        /// <returns>List of server database names</returns>
        public override List<BrowserInfo> BrowseDatabases(DataConnector connector)
        {
          List<BrowserInfo> result = new List<BrowserInfo>();
          string name;
          // Read before the null check; the null-conditional gives a null path for a null
          // connector instead of throwing here.
          string path = connector?.InformationEx.ServerOrPath;
          if (connector != null)
          {
            // An exception stops the listing; files added so far stay, followed by one entry named
            // "$ERROR: " that carries the current time and the message.
            try
            {
              // Passes false where BrowseDatabasesAI, documented as including sub directories,
              // passes true.
              foreach (string p in Core.CoreLib.GetFiles(path, "*.db3", false))
              {
                name         = Path.GetFileName(p);
                FileInfo fi  = new FileInfo(p);
                DateTime dt  = fi.CreationTime;

                // Each entry carries the file name, the searched path, the file's creation time
                // and the file's own directory.
                string uri = Path.GetDirectoryName(p);
                result.Add(new BrowserInfo(name, path, dt, uri));
              }
            }
            catch (Exception e)
            { result.Add(new BrowserInfo("$ERROR: ", path, DateTime.Now, e.Message)); }
          }
          return result;
        }

        /// <summary>
        /// Browse and return all existing databases in  Data source (File) defined in connector
        /// Including sub directories.
        /// </summary>
        public override List<Core.AdvancedItem> BrowseDatabasesAI(DataConnector connector)
        {
          List<Core.AdvancedItem> result = new List<Core.AdvancedItem>();
          string name;
          string path = connector?.InformationEx.ServerOrPath;
          if (connector != null)
          {
            try
            {
              foreach (string p in Core.CoreLib.GetFiles(path, "*.db3", true))
              {
                name = Path.GetFileName(p);
                // path is overwritten with each file's directory, so a later error entry reports
                // the last directory reached, or the connector path if no file was found yet.
                path = Path.GetDirectoryName(p);
                // The single value is the directory and file name joined with a backslash, and the
                // display text is the file name: dir and a.db3 give ["dir\a.db3"] and "a.db3".
                result.Add(new Core.AdvancedItem(new string[] { path + "\\" + name }, name));
              }
            }
            catch (Exception e)
            {
              // The error item has display text "$ERR" and one value combining the path, today's
              // short date and the message.
              result.Add(new Core.AdvancedItem(new string[]{"$ERROR: " + path + " -> ("+ DateTime.Now.ToShortDateString() +", " + e.Message + ")"}, "$ERR"));
            }
          }
          return result;
        }

        /// <summary>
        /// Browse and return all existing tables  in  
        /// defined DataBase (File) in connector
        /// </summary>
        /// <param name="connector">Database connector</param>
        /// <returns>List of table Names in the DataBase</returns>
        public override List<string> BrowseTables(DataConnector connector)
        {
          List<string> result = new List<string>();
          string name;
          SQLiteDataReader reader = null;
          bool cleanup = false;
          if (connector != null)
          {
            try
            {
              SQLiteCommand command = ((SQLiteConnection)connector.Connection).CreateCommand();
              // sqlite_master lists every schema object; filtering on type keeps tables only,
              // which can include SQLite's internal tables such as sqlite_sequence.
              command.CommandText = @"SELECT name FROM sqlite_master WHERE (type = 'table')";
              command.CommandType = CommandType.Text;
              // The connection is opened only when it is not open already, and cleanup records
              // that this method must close it again.
              if (connector.State != ConnectionState.Open)
              { // Open a connection if neccessary for this method
                connector.Open();
                cleanup = true;
              }

              reader = command.ExecuteReader();
              // Column 0 of each row is the table name; an error after some rows leaves those
              // names in the list, followed by the "$ERROR: " text.
              while (reader.Read())
              {
                name = reader.GetString(0);
                result.Add(name);
              }
            }
            catch (Exception e)
            { result.Add("$ERROR: " + e.Message); }
            finally
            {
              // The reader is closed first, then the connection only if this method opened it, so
              // a connection the caller opened stays open.
              if (reader != null)
              { reader.Close(); }
              if (cleanup)
              { connector.Close(); }
            }

          }
          return result;
        }
        
        /// <summary>
        /// Browse and return all existing fields in defined table in defined database in defined server in connector.
        /// </summary>
        /// <param name="table">Table name</param>
        /// <returns></returns>
        public override List<BrowserItem> BrowseFields(DataConnector connector, string table)
        {
          List<BrowserItem> result = new List<BrowserItem>();
          string name, type;
          int length, position;
          SQLiteDataReader reader = null;
          bool cleanup = false;
          if (connector != null && !string.IsNullOrEmpty(table))
          {
            try
            {
              SQLiteCommand command = ((SQLiteConnection)connector.Connection).CreateCommand();
              // Double quotes inside the table name are doubled so it stays one quoted identifier:
              // a"b becomes "a""b". table_info returns one row per column: cid, name, type,
              // notnull, dflt_value and pk.
              command.CommandText = "PRAGMA table_info(\"" + table.Replace("\"", "\"\"") + "\")";
              command.CommandType = CommandType.Text;
              if (connector.State != ConnectionState.Open)
              { // Open a connection if neccessary for this method
                connector.Open();
                cleanup = true;
              }

              reader = command.ExecuteReader();
              while (reader.Read())
              {
                name        = reader.GetString(1);
                type        = reader.GetString(2).ToUpperInvariant();
                // Only NVARCHAR(n) yields a length: NVARCHAR(50) has 12 characters, so
                // Substring(9, 12-9-1) takes the 2 characters "50"; every other type gets 0.
                if (type.StartsWith("NVARCHAR("))
                { length = int.Parse(type.Substring(9,type.Length-9 -1)); }
                else
                { length = 0; }
                // Column 0 is the cid, the column's zero-based position in the table.
                position    = reader.GetInt32(0);
                result.Add(new BrowserItem(null, name, type, length, null, null, position));
              }
            }
            catch (Exception e)
            { result.Add(new BrowserItem(null, "$ERROR: " + e.Message, null, 0, null, null, 0)); }
            finally
            {
              if (reader != null)
              { reader.Close(); }
              if (cleanup)
              { connector.Close(); }
            }
          }
          return result;
        }
      
        /// <summary>
        /// Browse and return all constraints infromation for a
        /// defined table in database connected trough a connector.
        /// </summary>
        /// <param name="table">Table name</param>
        /// <returns>List of Consraints and iniformation about it.</returns>
        public override List<BrowserItem> BrowseConstraints(DataConnector connector, string table)
        {
          List<BrowserItem> result = new List<BrowserItem>();
          string name, type;
          int position, indent = 0;
          SQLiteDataReader reader = null;
          bool cleanup = false;
          if (connector != null && !string.IsNullOrEmpty(table))
          {
            try
            {
              string quotedTable = "\"" + table.Replace("\"", "\"\"") + "\"";
              SQLiteCommand command = ((SQLiteConnection)connector.Connection).CreateCommand();
              command.CommandText = "PRAGMA table_info(" + quotedTable + ")";
              command.CommandType = CommandType.Text;
              if (connector.State != ConnectionState.Open)
              { // Open a connection if neccessary for this method
                connector.Open();
                cleanup = true;
              }

              position = 0;
              // Primary Keys
              reader = command.ExecuteReader();
              while (reader.Read())
              {
                // Column 5 of table_info is the column's 1-based place in the primary key and 0
                // when the column is not part of it, so the row holding 1 marks the key's first
                // column.
                if (reader.GetInt32(5) == 1)
                {
                  name = "PK_" + table;
                  type = "PRIMARY_KEY_CONSTRAINT";
                  result.Add(new BrowserItem(null, name, type, 0, null, null, position++));
                  break; // Ther is only one primary key for one table
                }
              }
              // indent offsets the later positions: 1 when a primary key item was added, otherwise
              // 0.
              indent = position;
              // Each reader is closed before the command text changes and the command runs again.
              reader.Close();


              // Foreign Keys
              position = 0;
              command.CommandText = "PRAGMA foreign_key_list(" + quotedTable + ")";
              reader = command.ExecuteReader();
              while (reader.Read())
              {
                // foreign_key_list rows start with id, seq and the referenced table; the name
                // joins both tables, so Orders referencing Customers gives FK_Orders_Customers.
                name = "FK_" + table + "_" + reader.GetString(2);
                type = "FOREIGN_KEY_CONSTRAINT";
                // Position is indent plus the foreign key id, so with a primary key present the
                // key with id 0 gets position 1.
                position = indent + reader.GetInt32(0);
                result.Add(new BrowserItem(null, name, type, 0, null, null, position));
              }
              // Carries the last foreign key position into the index numbering; when no foreign
              // key rows were read, position is still 0 here.
              indent = position;
              reader.Close();

              // Indexes
              position = 0;
              // index_list rows give seq, name and a unique flag; indexes SQLite creates for
              // UNIQUE or PRIMARY KEY constraints are listed as well.
              command.CommandText = "PRAGMA index_list(" + quotedTable + ")";
              reader = command.ExecuteReader();
              while (reader.Read())
              {
                name = reader.GetString(1);
                if (reader.GetInt32(2) == 1)
                  type = "UNIQUE";
                else
                  type = "INDEX";
                // With a primary key and foreign keys with ids 0 and 1, indent is 2 here, so the
                // index with seq 0 gets position 2.
                position = indent + reader.GetInt32(0);
                result.Add(new BrowserItem(null, name, type, 0, null, null, position));
              }
            }
            catch (Exception e)
            { result.Add(new BrowserItem(null, "$ERROR: " + e.Message, null, 0, null, null, 0)); }
            finally
            {
              if (reader != null)
              { reader.Close(); }
              if (cleanup)
              { connector.Close(); }
            }
          }
          return result;
        }

        /// <summary>
        /// Browse and return all version table values.
        /// </summary>
        /// <param name="table">Version table names: SYSVER, USRVER, METAVER, CATVER</param>
        /// <returns>List of data in version table</returns>
        public override List<BrowserItem> BrowseVersion(DataConnector connector, string table)
        {
          List<BrowserItem> result = new List<BrowserItem>();
          string asString;
          Guid? key;
          string name;
          string comment;
          DateTime? stamp;
          string nick;
          int version;
          SQLiteDataReader reader = null;
          bool cleanup = false;
          // The name must be one of the four version tables, so the bracket-quoted name in the
          // command can only be one of this fixed set.
          if (connector != null && table.In("SYSVER", "USRVER", "METAVER", "CATVER"))
          {
            try
            {
              SQLiteCommand command = ((SQLiteConnection)connector.Connection).CreateCommand();
              command.CommandText = @"SELECT * FROM [" + table + "]";
              command.CommandType = CommandType.Text;
              connector.Open();

              reader = command.ExecuteReader();

              while (reader.Read())
              {
                // Columns are read by position: key, name, stamp, comment, nick, version. A NULL
                // column comes back as DBNull, whose text is empty, so it ends up null like an
                // empty value. The key text must parse as a Guid, or the exception ends the loop
                // with an error entry.
                asString = reader.GetValue(0)?.ToString() ?? "";
                if (asString != "")
                { key = new Guid(asString); }
                else
                { key = null; }

                asString = reader.GetValue(1)?.ToString() ?? "";
                if (asString != "")
                { name = asString; }
                else
                { name = null; }

                asString = reader.GetValue(2)?.ToString() ?? "";
                if (asString != "")
                { stamp = Core.CoreLib.ToDateTime(asString); }
                else
                { stamp = null; }


                asString = reader.GetValue(3)?.ToString() ?? "";
                if (asString != "")
                { comment = asString; }
                else
                { comment = null; }

                asString = reader.GetValue(4)?.ToString() ?? "";
                if (asString != "")
                { nick = asString; }
                else
                { nick = null; }

                version = Core.CoreLib.ToInt(reader.GetValue(5));


                // The comment fills the slot other methods use for the type and the version the
                // length slot; position is 0 for every row.
                result.Add(new BrowserItem(key, name, comment, version, stamp, nick, 0));
              }
            }
            catch (Exception e)
            { result.Add(new BrowserItem(null, "$ERROR: " + e.Message, null, 0, null, null, 0)); }
            finally
            {
              if (reader != null)
              { reader.Close(); }
              if (cleanup)
              { connector.Close(); }
            }
          }
          return result;
        }

        public override long CountRecords(DataConnector connector, string table, string selectSql = null)
        {
          // Stays 0 for a null connector or an empty table name, and becomes -1 when the query
          // fails.
          long result = 0;
          bool cleanup = false;
          if (connector != null && !string.IsNullOrEmpty(table))
          {
            try
            {
              SQLiteCommand command = ((SQLiteConnection)connector.Connection).CreateCommand();
              command.CommandText = "SELECT COUNT(*) FROM \"" + table.Replace("\"", "\"\"") + "\"";
              // selectSql is a condition, not a full query: table T with A > 1 gives SELECT
              // COUNT(*) FROM "T" WHERE (A > 1).
              if (!string.IsNullOrEmpty(selectSql))
              { command.CommandText = command.CommandText + " WHERE (" + selectSql + ")"; }
              command.CommandType = CommandType.Text;
              connector.Open();

              // ExecuteScalar returns the single count, which CoreLib.ToLong turns into the long
              // result.
              result = Core.CoreLib.ToLong(command.ExecuteScalar());
            }
            catch (Exception)
            { result = -1; }
            finally
            {
              if (cleanup)
              { connector.Close(); }
            }
          }
          return result;
        }

        #endregion

      }
    }
  }
}
