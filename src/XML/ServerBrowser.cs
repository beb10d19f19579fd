/*
 * Browses XML databases for a connector: each .xml file in the connector's ServerOrPath folder
 * counts as a database, and each DataTable read from a file counts as a table. Databases are
 * listed through CoreLib.GetFiles. Every table, field, constraint, version and count query reads
 * the whole file again into a new DataSet from ServerOrPath combined with DatabaseName, then
 * inspects that DataSet. Errors are not thrown: each method catches them and returns one item
 * whose text starts with "$ERROR", or -1 for a count. A null connector yields an empty list or
 * zero.
 */
using TORLATIX.Core;
using TORLATIX.Data.WEBSVC;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;

namespace TORLATIX.Data.XML
{
    /// <summary>
    /// XML - Server(folder) Browser
    /// </summary>
    public class ServerBrowser : BaseBrowser
    {
        /// <summary>
        /// Constructor - ServerBrowser
        /// </summary>
        public ServerBrowser() : base()
        {
            
        }

        /// <summary>
        /// Declaration - Browse XML Multiple database (folders)
        /// </summary>
        /// <param name="connector"></param>
        /// <returns></returns>
        public override List<BrowserInfo> BrowseDatabases(DataConnector connector)
        {
            List<BrowserInfo> databases = new List<BrowserInfo>();
            const string fileExtension = "*.xml";
            // Read before the null check through ?., so a null connector gives null here and the
            // list stays empty.
            string dataFolder = connector?.InformationEx.ServerOrPath;

            if (connector != null)
            {
                try
                {
                    // Lists *.xml files, passing false where BrowseDatabasesAI passes true.
                    foreach (string filePath in CoreLib.GetFiles(dataFolder, fileExtension, false))
                    {
                        //Database File
                        string fileName = Path.GetFileName(filePath);
                        FileInfo fileInfo = new FileInfo(filePath);
                        // The date reported for the database is the file's creation time, not its
                        // last write time.
                        DateTime fileDate = fileInfo.CreationTime;

                        //DataSource
                        string dataSource = Path.GetDirectoryName(filePath);

                        // Each entry holds the file name, the folder that was browsed, the date,
                        // and the folder that actually contains the file.
                        databases.Add(new BrowserInfo(fileName, dataFolder, fileDate, dataSource));
                    }
                }
                catch (Exception ex)
                {
                    // A failure adds one entry named "$ERROR: " with the message in its last
                    // field; entries added before the failure stay in the list.
                    databases.Add(new BrowserInfo("$ERROR: ", dataFolder, DateTime.Now, ex.Message));
                }
            }

            return databases;
        }


        /// <summary>
        /// Declaration - Browse XML Multiple database (folders)
        /// </summary>
        /// <param name="connector"></param>
        /// <returns></returns>
        public override List<AdvancedItem> BrowseDatabasesAI(DataConnector connector)
        {
            List<AdvancedItem> databases = new List<AdvancedItem>();
            const string fileExtension = "*.xml";
            string dataFolder = connector?.InformationEx.ServerOrPath;

            if (connector != null)
            {
                try
                {
                    // Passes true here, where BrowseDatabases passes false.
                    foreach (string filePath in CoreLib.GetFiles(dataFolder, fileExtension, true))
                    {
                        //Database File
                        string fileName = Path.GetFileName(filePath);
                        string fileFolder = Path.GetDirectoryName(filePath);

                        // The single value joins folder and file with a backslash: folder "data"
                        // and file "sales.xml" give "data\sales.xml". The file name is the item's
                        // label.
                        databases.Add(new AdvancedItem(new string[] { $"{fileFolder}\\{fileName}" }, fileName));
                    }
                }
                catch (Exception ex)
                {
                    // On failure, one item labelled "$ERR" holds the folder, the current short
                    // date and the message in a single string.
                    databases.Add(new AdvancedItem(new string[] { $"$ERROR: {dataFolder} -> ({DateTime.Now.ToShortDateString()}, {ex.Message})" }, "$ERR"));
                }
            }

            return databases;
        }


        /// <summary>
        /// Declaration - Browse XML tables list in a (XML) database("filename")
        /// </summary>
        /// <param name="connector"></param>
        /// <returns></returns>
        public override List<string> BrowseTables(DataConnector connector)
        {
            List<string> tables = new List<string>();
            // The file is read straight from disk rather than through the connector, and this flag
            // is never set, so the connector's state is not changed here.
            bool needClose = false;

            if (connector != null)
            {
                try
                {
                    DataSet ds = new DataSet();
                    // The path joins ServerOrPath with DatabaseName, which is a file name like
                    // those BrowseDatabases lists. ReadXml loads every table in the file.
                    ds.ReadXml(Path.Combine(connector.InformationEx.ServerOrPath, connector.InformationEx.DatabaseName));

                    foreach (DataTable dataTable in ds.Tables)
                    {
                        // Names are added in the DataSet's table order.
                        tables.Add(dataTable.TableName);
                    }
                }
                catch (Exception ex)
                {
                    // A missing or malformed file gives a single "$ERROR: " entry instead of an
                    // exception.
                    tables.Add("$ERROR: " + ex.Message);
                }
                finally
                {
                    if (needClose)
                    {
                        connector.Close();
                    }
                }
            }

            return tables;
        }

        /// <summary>
        /// Declaration - Browse XML field infomations in (XML) table("filename")
        /// </summary>
        /// <param name="connector"></param>
        /// <returns></returns>
        public override List<BrowserItem> BrowseFields(DataConnector connector, string table)
        {
            List<BrowserItem> fields = new List<BrowserItem>();
            bool needClose = false;

            // A null or empty table name returns an empty list without reading the file.
            if (connector != null && !string.IsNullOrEmpty(table))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(Path.Combine(connector.InformationEx.ServerOrPath, connector.InformationEx.DatabaseName));

                    // A table name that is not in the file makes the indexer return null, and the
                    // resulting NullReferenceException becomes the error entry.
                    foreach (DataColumn column in ds.Tables[table].Columns)
                    {
                        // MaxLength is -1 for columns with no length limit, and the ordinal is the
                        // column's zero-based position.
                        fields.Add(new BrowserItem(null, column.ColumnName, column.DataType.ToString(), column.MaxLength, null, null, column.Ordinal));
                    }
                }
                catch (Exception ex)
                {
                    fields.Add(new BrowserItem(null, "$ERROR: " + ex.Message));
                }
                finally
                {
                    if (needClose)
                    {
                        connector.Close();
                    }
                }
            }

            return fields;
        }

        /// <summary>
        /// Declaration - Browse XML constraint infomations in (XML) table("filename")
        /// </summary>
        /// <param name="connector"></param>
        /// <returns></returns>
        public override List<BrowserItem> BrowseConstraints(DataConnector connector, string table)
        {
            List<BrowserItem> constraints = new List<BrowserItem>();
            bool needClose = false;

            if (connector != null && !string.IsNullOrEmpty(table))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(Path.Combine(connector.InformationEx.ServerOrPath, connector.InformationEx.DatabaseName));

                    // Constraints are listed by name only, as the DataSet holds them for this
                    // table.
                    foreach (Constraint constraint in ds.Tables[table].Constraints)
                    {
                        constraints.Add(new BrowserItem(null, constraint.ConstraintName));
                    }
                }
                catch (Exception ex)
                {
                    constraints.Add(new BrowserItem(null, "$ERROR: " + ex.Message));
                }
                finally
                {
                    if (needClose)
                    {
                        connector.Close();
                    }
                }
            }

            return constraints;
        }

        /// <summary>
        /// Declaratioin - Browse XML version infomation in (XML) table("filename")
        /// </summary>
        /// <param name="connector"></param>
        /// <returns></returns>
        public override List<BrowserItem> BrowseVersion(DataConnector connector, string table)
        {
            List<BrowserItem> metaVersions = new List<BrowserItem>();
            Guid? pk;
            string version, type, creator;
            DateTime? date;
            int update;
            bool needClose = false;

            // Only the four version tables are accepted; any other name returns an empty list.
            if (connector != null && table.In(new string[] { "SYSVER", "USRVER", "METAVER", "CATVER" }))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(Path.Combine(connector.InformationEx.ServerOrPath, connector.InformationEx.DatabaseName));
                    // A table absent from the file gives null here, and reading Rows then fails
                    // into the error entry.
                    DataTable curTable = ds.Tables[table];

                    // Only the first row is read, and an empty table returns an empty list.
                    if (curTable.Rows.Count > 0)
                    {
                        // A DBNull value turns into an empty string, and empty or non-GUID text
                        // makes the Guid constructor throw, so the whole lookup returns the error
                        // entry. A missing column also throws, from the row indexer.
                        pk = new Guid(curTable.Rows[0]["VER_PK"]?.ToString() ?? "");
                        version = curTable.Rows[0]["VER_Version"]?.ToString() ?? "";
                        type = curTable.Rows[0]["VER_Type"]?.ToString() ?? "";
                        update = CoreLib.ToInt(curTable.Rows[0]["VER_Update"], 0);
                        // DateTime.Parse uses the current culture, so the stored date text must
                        // match it; an empty value throws as well.
                        date = DateTime.Parse(curTable.Rows[0]["VER_Date"]?.ToString() ?? "");
                        creator = curTable.Rows[0]["VER_Creator"]?.ToString() ?? "";
                        metaVersions.Add(new BrowserItem(pk, version, type, update, date, creator));
                    }
                }
                catch (Exception ex)
                {
                    metaVersions.Add(new BrowserItem(null, "$ERROR: " + ex.Message));
                }
                finally
                {
                    if (needClose)
                    {
                        connector.Close();
                    }
                }
            }

            return metaVersions;
        }

        /// <summary>
        /// Declaration - Count XML records in (XML) table("filename")
        /// </summary>
        /// <param name="connector"></param>
        /// <param name="table"></param>
        /// <param name="selectSql"></param>
        /// <returns></returns>
        public override long CountRecords(DataConnector connector, string table, string selectSql = null)
        {
            long cnt = 0;
            bool needClose = false;

            // A null connector or an empty table name leaves the count at 0.
            if (connector != null && !string.IsNullOrEmpty(table))
            {
                try
                {
                    DataSet ds = new DataSet();
                    ds.ReadXml(Path.Combine(connector.InformationEx.ServerOrPath, connector.InformationEx.DatabaseName));

                    // Counts all rows of the table as read from the file; selectSql is not
                    // applied.
                    cnt = ds.Tables[table].Rows.Count;
                }
                catch (Exception)
                {
                    // -1 separates a failure, such as a missing file or table, from the 0 of an
                    // empty table.
                    cnt = -1;
                }
                finally
                {
                    if (needClose)
                    {
                        connector.Close();
                    }
                }
            }

            return cnt;
        }
    }
}
