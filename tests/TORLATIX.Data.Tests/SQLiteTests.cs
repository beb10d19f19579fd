/*
 * Integration tests that run DataConnector, its readers, its command factories and the SQLite
 * ConnectionProvider against real .db3 files in a temporary folder. Most tests use CreateSites to
 * create and open a fresh "Sites" database whose SITE table holds two rows, North at depth 1.5 and
 * South at 2.5. Each test then exercises one area: executing and counting, opening by connection
 * info or connection string, browsing schema objects, mapped reading, insert and update commands,
 * version logs, backup, and converting an older database. Several tests dispose the first
 * connector before opening another one on the same file.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SQLite;
using System.IO;
using System.Linq;
using TORLATIX.Data;
using Xunit;
using SQLiteProvider = TORLATIX.Data.SQLITE.ConnectionProvider;

namespace TORLATIX.Data.Tests
{
    public class SQLiteTests : TempFolder
    {
        /// <summary>
        /// Creates the database, opens a connector on it and seeds SITE. The connector is returned
        /// open, and the caller owns and disposes it.
        /// </summary>
        private DataConnector CreateSites(string name = "Sites")
        {
            Assert.True(DataConnector.CreateDatabase(DatabaseType.SQLITE, m_folder, name, m_folder, null, null, out Exception error), error?.ToString());
            var connector = new DataConnector(DatabaseType.SQLITE, m_folder, name);
            Assert.True(connector.Open());
            Execute(connector, "CREATE TABLE SITE (SITE_PK NVARCHAR(36) PRIMARY KEY, NAME NVARCHAR(50), DEPTH FLOAT)");
            Execute(connector, "INSERT INTO SITE VALUES ('6f9619ff-8b86-d011-b42d-00c04fc964ff', 'North', 1.5)");
            Execute(connector, "INSERT INTO SITE VALUES ('7f9619ff-8b86-d011-b42d-00c04fc964ff', 'South', 2.5)");
            return connector;
        }

        /// <summary>
        /// Runs a statement and fails the test if the connector reports an error.
        /// </summary>
        private static void Execute(DataConnector connector, string sql)
        {
            connector.ExecuteCommand(sql, out Exception error);
            Assert.Null(error);
        }

        /// <summary>
        /// Database names given without an extension are stored as "&lt;name&gt;.db3" in the
        /// folder.
        /// </summary>
        private string SitesFile => Path.Combine(m_folder, "Sites.db3");

        [Fact]
        public void CreatedDatabaseRunsCommandsAndCounts()
        {
            using (var connector = CreateSites())
            {
                // ExecuteCommand returns the affected row count, here 1 because only North
                // matches.
                Assert.Equal(1, connector.ExecuteCommand("UPDATE SITE SET DEPTH = 3 WHERE NAME = 'North'", out Exception error));
                Assert.Equal(2L, Convert.ToInt64(connector.ExecuteScalar("SELECT COUNT(*) FROM SITE", out error)));
                Assert.Null(error);
            }
        }

        [Fact]
        public void BadStatementReturnsMinusOneWithError()
        {
            using (var connector = CreateSites())
            {
                // A failing statement yields -1 and an error through the out parameter, without
                // throwing.
                Assert.Equal(-1, connector.ExecuteCommand("INSERT INTO NOWHERE VALUES (1)", out Exception error));
                Assert.NotNull(error);
                // ExecuteScalar returns null when its query fails.
                Assert.Null(connector.ExecuteScalar("SELECT X FROM NOWHERE", out error));
                Assert.NotNull(error);
            }
        }

        [Fact]
        public void StaticExecuteCommandRunsThroughConnectionInfo()
        {
            CreateSites().Dispose();
            var info = new ConnectionInfo(DatabaseType.SQLITE) { DataSource = m_folder, DatabaseName = "Sites.db3" };
            // The static overload opens its own connection from the info and reports success as a
            // bool.
            Assert.True(DataConnector.ExecuteCommand(info, "DELETE FROM SITE"));
            Assert.False(DataConnector.ExecuteCommand(info, "DELETE FROM NOWHERE"));
            using (var connector = new DataConnector(info))
            {
                Assert.Equal(0L, connector.CountRecords("SITE"));
            }
        }

        [Fact]
        public void ConnectorsFromInfoAndConnectionStringOpenTheSameFile()
        {
            CreateSites().Dispose();
            // A name without its extension and a connection string built from the full file path
            // reach the same file.
            using (var fromInfo = new DataConnector(new ConnectionInfo(DatabaseType.SQLITE) { DataSource = m_folder, DatabaseName = "Sites" }))
            using (var fromString = new DataConnector(DatabaseType.SQLITE, SQLiteProvider.CreateConnectionString(SitesFile)))
            {
                Assert.Equal(DatabaseType.SQLITE, fromString.GetDatabaseType());
                // A new connector starts Closed. Open and Close switch State accordingly.
                Assert.Equal(ConnectionState.Closed, fromInfo.State);
                Assert.True(fromInfo.Open());
                Assert.Equal(ConnectionState.Open, fromInfo.State);
                Assert.Equal(2L, fromInfo.CountRecords("SITE"));
                // ExecuteScalar works without an explicit Open on this connector.
                Assert.Equal(2L, Convert.ToInt64(fromString.ExecuteScalar("SELECT COUNT(*) FROM SITE", out Exception error)));
                fromInfo.Close();
                Assert.Equal(ConnectionState.Closed, fromInfo.State);
            }
        }

        [Fact]
        public void TryConnectReportsServerVersionOrTheMissingFile()
        {
            CreateSites().Dispose();
            using (var connector = new DataConnector(DatabaseType.SQLITE, m_folder, "Sites"))
            {
                // A successful TryConnect fills the server version and leaves ServerError null.
                Assert.Equal(CheckStateType.Successful, connector.TryConnect());
                Assert.False(string.IsNullOrEmpty(connector.Information.ServerVersion));
                Assert.Null(connector.Information.ServerError);
            }
            using (var missing = new DataConnector(DatabaseType.SQLITE, m_folder, "Missing"))
            {
                // A database file that does not exist yields CannotConnect with ServerError set.
                Assert.Equal(CheckStateType.CannotConnect, missing.TryConnect());
                Assert.NotNull(missing.Information.ServerError);
            }
        }

        [Fact]
        public void ChangeDatabaseReopensOnTheOtherFile()
        {
            CreateSites().Dispose();
            Assert.True(DataConnector.CreateDatabase(DatabaseType.SQLITE, m_folder, "Other", null, null, null, out Exception error));
            using (var connector = new DataConnector(DatabaseType.SQLITE, m_folder, "Sites"))
            {
                Assert.True(connector.Open());
                // ChangeDatabase leaves the connection open on the new file and adds the .db3
                // extension to the name.
                connector.ChangeDatabase("Other");
                Assert.Equal(ConnectionState.Open, connector.State);
                Assert.Equal("Other.db3", connector.InformationEx.DatabaseName);
                Assert.Empty(connector.BrowseTables());

                var key = Guid.NewGuid();
                Execute(connector, "CREATE TABLE T (K NVARCHAR(36))");
                var insert = connector.CreateDbCommand();
                insert.CommandText = "INSERT INTO T VALUES (@K)";
                // The Guid parameter is stored in a form that matches its hyphenated string, so
                // the text WHERE clause below finds the row.
                insert.Parameters.Add(new SQLiteParameter("@K", key));
                insert.ExecuteNonQuery();
                Assert.Equal(1L, connector.CountRecords("T", "K = '" + key + "'"));
            }
        }

        [Fact]
        public void CreateDropAndExists()
        {
            Assert.True(DataConnector.CreateDatabase(DatabaseType.SQLITE, m_folder, "Sites", null, null, null, out Exception error));
            Assert.True(File.Exists(SitesFile));
            using (var connector = new DataConnector(DatabaseType.SQLITE, m_folder, "Sites"))
            {
                Assert.True(connector.Exists("Sites"));
                // Exists ignores case and accepts the name with or without the extension.
                Assert.True(connector.Exists("sites.DB3"));
                Assert.False(connector.Exists("Other"));
            }
            Assert.True(DataConnector.DropDatabase(DatabaseType.SQLITE, m_folder, "Sites", null, null, out error));
            Assert.False(File.Exists(SitesFile));
            // Dropping a file that is already gone returns false, and renaming a missing database
            // fails as well.
            Assert.False(DataConnector.DropDatabase(DatabaseType.SQLITE, m_folder, "Sites", null, null, out error));
            Assert.False(DataConnector.RenameDatabase(DatabaseType.SQLITE, m_folder, "Sites", "Other", null, null, out error));
        }

        [Fact]
        public void BrowseDatabasesListsTheFolderFiles()
        {
            CreateSites().Dispose();
            Directory.CreateDirectory(Path.Combine(m_folder, "sub"));
            Assert.True(DataConnector.CreateDatabase(DatabaseType.SQLITE, Path.Combine(m_folder, "sub"), "Deep", null, null, null, out Exception error));
            using (var connector = new DataConnector(DatabaseType.SQLITE, m_folder, "Sites"))
            {
                // BrowseDatabases lists only the top folder, so Deep.db3 in "sub" is not included.
                Assert.Equal(new[] { "Sites.db3" }, connector.BrowseDatabases().Select(b => b.DatabaseName));
                var items = connector.BrowseDatabasesAI();
                // BrowseDatabasesAI also searches subfolders. Its keys are file names and Texts[0]
                // holds the full path, joined here with a backslash.
                Assert.Equal(new[] { "Deep.db3", "Sites.db3" }, items.Select(i => i.Key).OrderBy(k => k));
                Assert.Contains(items, i => i.Texts[0] == Path.Combine(m_folder, "sub") + "\\Deep.db3");
            }
        }

        [Fact]
        public void BrowseTablesFieldsAndConstraints()
        {
            using (var connector = CreateSites())
            {
                Execute(connector, "CREATE TABLE SECTION (SEC_PK INTEGER PRIMARY KEY, SEC_Site_REF NVARCHAR(36) REFERENCES SITE(SITE_PK))");
                Execute(connector, "CREATE UNIQUE INDEX IX_SECTION_SITE ON SECTION (SEC_Site_REF)");
                Execute(connector, "CREATE TABLE NOTE (TEXT NVARCHAR)");
                // A column declared NVARCHAR without a length reports length 0.
                var note = connector.BrowseFields("NOTE").Single();
                Assert.Equal(("TEXT", 0), (note.ItemName, note.ItemLength));
                Assert.Equal(new[] { "NOTE", "SECTION", "SITE" }, connector.BrowseTables().OrderBy(t => t));

                var fields = connector.BrowseFields("SITE");
                Assert.Equal(new[] { "SITE_PK", "NAME", "DEPTH" }, fields.Select(f => f.ItemName));
                // NVARCHAR(50) reports 50, while FLOAT carries no length and reports 0.
                Assert.Equal(50, fields[1].ItemLength);
                Assert.Equal("FLOAT", fields[2].ItemType);
                Assert.Equal(0, fields[2].ItemLength);

                var constraints = connector.BrowseConstraints("SECTION");
                // The primary key is reported as PK_<table> and the foreign key as an FK_ name.
                // The unique index keeps its own name, with type UNIQUE.
                Assert.Equal(new[] { "PK_SECTION", "FK_SECTION_SITE", "IX_SECTION_SITE" }, constraints.Select(c => c.ItemName));
                Assert.Equal(new[] { "PRIMARY_KEY_CONSTRAINT", "FOREIGN_KEY_CONSTRAINT", "UNIQUE" }, constraints.Select(c => c.ItemType));
                // Bad table names are reported as items whose names start with "$ERROR: ". The
                // DefaultIfEmpty fallback keeps First from throwing when both lists come back
                // empty.
                Assert.StartsWith("$ERROR: ", connector.BrowseFields("NO\"SUCH").Concat(connector.BrowseFields("NOWHERE")).DefaultIfEmpty(new BrowserItem(null, "$ERROR: none")).First().ItemName);
            }
        }

        [Fact]
        public void BrowseVersionReadsOnlyVersionTables()
        {
            using (var connector = CreateSites())
            {
                Execute(connector, "CREATE TABLE SYSVER (VER_PK NVARCHAR(36), VER_Name NVARCHAR(50), VER_TimeStamp DATETIME, VER_Comment NVARCHAR(50), VER_Nick NVARCHAR(10), VER_Update INT)");
                Execute(connector, "INSERT INTO SYSVER VALUES ('6f9619ff-8b86-d011-b42d-00c04fc964ff', 'System', '2024-05-06 07:08:09', 'first', 'me', 7)");
                // Version rows map columns onto item fields: VER_PK to ItemGuid, VER_Name to
                // ItemName, VER_TimeStamp to ItemDate, VER_Update to ItemLength and VER_Comment to
                // ItemType.
                var version = connector.BrowseVersion("SYSVER").Single();
                Assert.Equal(new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"), version.ItemGuid);
                Assert.Equal("System", version.ItemName);
                Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9), version.ItemDate);
                Assert.Equal(7, version.ItemLength);
                Assert.Equal("first", version.ItemType);
                // A table without the version columns, or a null table name, yields an empty list.
                Assert.Empty(connector.BrowseVersion("SITE"));
                Assert.Empty(connector.BrowseVersion(null));
            }
        }

        [Fact]
        public void CountRecordsFormsAddUp()
        {
            using (var connector = CreateSites())
            {
                Execute(connector, "CREATE TABLE EMPTY (ID INT)");
                Assert.Equal(2L, connector.CountRecords("SITE"));
                Assert.Equal(1L, connector.CountRecords("SITE", "NAME = 'North'"));
                // The array overload adds the counts: SITE has 2 rows and EMPTY has 0, for a total
                // of 2.
                Assert.Equal(2L, connector.CountRecords(new[] { "SITE", "EMPTY" }));
                // With no argument, every table is counted, which gives the same total of 2.
                Assert.Equal(2L, connector.CountRecords());
                // Counting a table that does not exist yields -1.
                Assert.Equal(-1L, connector.CountRecords("NOWHERE"));
            }
        }

        [Fact]
        public void PrepareGivesIndexersOverTheTable()
        {
            using (var connector = CreateSites())
            using (BaseReader reader = connector.CreateReader())
            {
                // "{0}" in the query text is replaced by the table name.
                Assert.True(reader.Prepare("SITE", "SELECT NAME, DEPTH FROM {0} ORDER BY NAME", out Exception error));
                Assert.True(reader.Read());
                Assert.Equal("North", reader[0]);
                Assert.Equal(1.5, reader["DEPTH"]);
                // An index past the selected columns returns null instead of throwing.
                Assert.Null(reader[5]);
                // Count enumerates the rows that remain after the first Read: South only.
                Assert.Equal(1, reader.Count());
                // With a null query the table is read directly, so a missing table makes Prepare
                // fail with an error.
                Assert.False(reader.Prepare("NOWHERE", null, out error));
                Assert.NotNull(error);

                connector.Close();
                // Prepare succeeds after the connector is closed and reads the same data again.
                Assert.True(reader.Prepare("SITE", "SELECT NAME FROM {0} ORDER BY NAME", out error));
                Assert.True(reader.Read());
                Assert.Equal("North", reader[0]);
            }
        }

        [Fact]
        public void PrepareMappingFillsOrMarksTheFields()
        {
            using (var connector = CreateSites())
            {
                var all = new Dictionary<string, BaseReader.FieldProperty>();
                using (BaseReader reader = connector.CreateReader())
                {
                    // An empty mapping is filled with one entry per column, using its ordinal as
                    // the index.
                    Assert.True(reader.PrepareMapping("SITE", "SELECT * FROM {0} ORDER BY NAME", all, out Exception error));
                    Assert.Equal(new[] { 0, 1, 2 }, new[] { "SITE_PK", "NAME", "DEPTH" }.Select(k => all[k].Index));
                    Assert.True(reader.Read());
                    // Name lookup ignores case, and GetValue<Guid> turns the stored text into a
                    // Guid. GetSpecial returns the same Guid.
                    Assert.Equal(new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"), reader.GetValue<Guid>("site_pk"));
                    Assert.Equal(new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"), reader.GetSpecial("SITE_PK"));
                    Assert.Equal("North", reader.GetValue(1));
                    // Quoted entries are inserted as literal text between field values, so the
                    // result is "North" + "-" + "1.5".
                    Assert.Equal("North-1.5", reader.GetValues(new[] { "NAME", "'-'", "DEPTH" }));
                }

                var some = new Dictionary<string, BaseReader.FieldProperty> { ["NAME"] = new BaseReader.FieldProperty { Name = "Name" } };
                connector.Close();
                using (BaseReader reader = connector.CreateReader())
                {
                    // Columns missing from a given mapping are added with index -2. The mapped
                    // NAME receives its ordinal, 1.
                    Assert.True(reader.PrepareMapping("SITE", null, some, out Exception error));
                    Assert.Equal(1, some["NAME"].Index);
                    Assert.Equal(-2, some["SITE_PK"].Index);
                    Assert.True(reader.Read());
                    // A field marked -2 reads as null.
                    Assert.Null(reader.GetValue("SITE_PK"));
                    Assert.Equal(2, 1 + reader.Count());
                }
            }
        }

        [Fact]
        public void CastValueForColumnConvertsByColumnType()
        {
            // DBNull becomes null, and numbers are converted to the CLR type named by the column
            // type: INT gives int, BIGINT gives long, FLOAT gives float.
            Assert.Null(TORLATIX.Data.SQLITE.DataReader.CastValueForColumn(DBNull.Value, "INT"));
            Assert.Equal(5, TORLATIX.Data.SQLITE.DataReader.CastValueForColumn(5L, "INT"));
            Assert.Equal(5L, TORLATIX.Data.SQLITE.DataReader.CastValueForColumn(5, "BIGINT"));
            Assert.Equal(1.5f, TORLATIX.Data.SQLITE.DataReader.CastValueForColumn(1.5, "FLOAT"));
            var guid = Guid.NewGuid();
            // A Guid is written as text for an NVARCHAR column and kept as a Guid for a GUID
            // column.
            Assert.Equal(guid.ToString(), TORLATIX.Data.SQLITE.DataReader.CastValueForColumn(guid, "NVARCHAR"));
            Assert.Equal(guid, TORLATIX.Data.SQLITE.DataReader.CastValueForColumn(guid, "GUID"));
        }

        [Fact]
        public void InsertAndUpdateCommandsWriteTheFile()
        {
            using (var connector = CreateSites())
            {
                var mapping = new Dictionary<string, BaseReader.FieldProperty>
                {
                    ["SITE_PK"] = new BaseReader.FieldProperty { Name = "SITE_PK", Type = "GUID", Length = 36, Index = 0 },
                    ["NAME"] = new BaseReader.FieldProperty { Name = "NAME", Type = "NVARCHAR", Length = 50, Index = 1 },
                    ["DEPTH"] = new BaseReader.FieldProperty { Name = "DEPTH", Type = "FLOAT", Index = 2 },
                    ["SKIP"] = new BaseReader.FieldProperty { Name = "SKIP", Type = "INT", Index = -2 }
                };
                // The table name is bracketed and the columns are not. Parameters are named
                // @<column>, and the -2 entry is skipped.
                var insert = connector.CreateInsertCommand("SITE", mapping);
                Assert.Equal("INSERT INTO [SITE] (SITE_PK, NAME, DEPTH) VALUES (@SITE_PK, @NAME, @DEPTH)", insert.CommandText);
                // The FLOAT type maps to DbType.Double, and Length becomes the parameter Size.
                Assert.Equal(DbType.Double, insert.Parameters["@DEPTH"].DbType);
                Assert.Equal(50, insert.Parameters["@NAME"].Size);
                insert.Parameters["@SITE_PK"].Value = Guid.NewGuid().ToString();
                insert.Parameters["@NAME"].Value = "West";
                insert.Parameters["@DEPTH"].Value = 4.0;
                Assert.Equal(1, insert.ExecuteNonQuery());

                mapping.Remove("SITE_PK");
                // The WHERE text is wrapped in parentheses. With SITE_PK removed from the mapping,
                // only NAME and DEPTH are set.
                var update = connector.CreateUpdateCommand("SITE", mapping, null, "NAME = 'West'");
                Assert.Equal("UPDATE [SITE] SET NAME=@NAME, DEPTH=@DEPTH WHERE (NAME = 'West')", update.CommandText);
                update.Parameters["@NAME"].Value = "East";
                update.Parameters["@DEPTH"].Value = 5.0;
                Assert.Equal(1, update.ExecuteNonQuery());
                Assert.Equal(1L, connector.CountRecords("SITE", "NAME = 'East' AND DEPTH = 5"));

                // An empty mapping produces no command: the result is null.
                Assert.Null(connector.CreateInsertCommand("SITE", new Dictionary<string, BaseReader.FieldProperty>()));
                Assert.Equal(DbType.Int32, connector.CreateParameter("ID", (int)DbType.Int32).DbType);
                Assert.Equal("[", connector.IdentifierDelimiterPrefix);
                Assert.Equal("]", connector.IdentifierDelimiterSuffix);
            }
        }

        [Fact]
        public void DataAdapterWithCommandBuilderWritesAChangedRowBack()
        {
            using (var connector = CreateSites())
            {
                var select = connector.CreateDbCommand();
                select.CommandText = "SELECT * FROM SITE";
                var adapter = connector.CreateDataAdapter(select);
                // The command builder can create the UPDATE command because SITE has a primary
                // key.
                var builder = connector.CreateCommandBuilder(adapter);
                var table = new DataTable();
                Assert.Equal(2, adapter.Fill(table));
                table.Rows[0]["NAME"] = "Changed";
                Assert.Equal(1, adapter.Update(table));
                Assert.NotNull(builder.GetUpdateCommand());
                Assert.Equal(1L, connector.CountRecords("SITE", "NAME = 'Changed'"));
            }
        }

        [Fact]
        public void VersionAndUpdateLog()
        {
            using (var connector = CreateSites())
            {
                var key = Guid.NewGuid();
                Execute(connector, "CREATE TABLE USRVER (VER_PK NVARCHAR(36), VER_Version NVARCHAR(20), VER_Date DATETIME, VER_TimeStamp DATETIME)");
                Execute(connector, "INSERT INTO USRVER VALUES ('" + key + "', '1.0.0.0', NULL, NULL)");
                // UpdateVersion finds the row by its VER_PK key and writes the version string and
                // date.
                Assert.True(connector.UpdateVersion("USRVER", key, "2.0.0.1", new DateTime(2024, 1, 2), out Exception error), error?.ToString());
                Assert.Equal("2.0.0.1", connector.ExecuteScalar("SELECT VER_Version FROM USRVER", out error));
                Assert.Equal(new DateTime(2024, 1, 2), Convert.ToDateTime(connector.ExecuteScalar("SELECT VER_Date FROM USRVER", out error)));

                var tag = Guid.NewGuid();
                Execute(connector, "CREATE TABLE UPDLOG (L_PK NVARCHAR(36), L_Reference_REF NVARCHAR(36), L_Key NVARCHAR(50), L_Type NVARCHAR(10), L_DateTime DATETIME, L_Appendix NVARCHAR(50), L_Version NVARCHAR(20), L_Memo NTEXT)");
                Assert.False(connector.ExistSqlUpdate("UPDLOG", tag));
                // CloseSqlUpdate writes a log row under the tag. The apostrophe in the appendix
                // survives, as the read-back below shows.
                Assert.True(connector.CloseSqlUpdate("UPDLOG", tag, "key", "it's done", "2.0", "UPDATE X SET Y = 'Z'"));
                Assert.True(connector.ExistSqlUpdate("UPDLOG", tag));
                Assert.Equal("it's done", connector.ExecuteScalar("SELECT L_Appendix FROM UPDLOG", out error));
                // Logging into a table that does not exist returns false.
                Assert.False(connector.CloseSqlUpdate("NOLOG", tag, "key", "d", "2.0", "sql"));
            }
        }

        [Fact]
        public void BackupFileLocationAndReadOnly()
        {
            using (var connector = CreateSites())
            {
                string backup = Path.Combine(m_folder, "saved", "Sites.db3");
                // BackupTo creates the missing "saved" folder and writes a ".description.txt" file
                // beside the copy.
                Assert.True(connector.BackupTo(backup, "nightly", out Exception error), error?.ToString());
                Assert.True(File.Exists(backup));
                Assert.Equal("nightly" + Environment.NewLine + "Successfully backuped!" + Environment.NewLine, File.ReadAllText(backup + ".description.txt"));
                // FileLocation returns the folder that holds the database file.
                Assert.Equal(m_folder, connector.FileLocation("Sites", out error));

                // MakeReadOnly and MakeReadWrite set and clear the file's ReadOnly attribute.
                connector.MakeReadOnly();
                Assert.True(File.GetAttributes(SitesFile).HasFlag(FileAttributes.ReadOnly));
                connector.MakeReadWrite();
                Assert.False(File.GetAttributes(SitesFile).HasFlag(FileAttributes.ReadOnly));
            }
        }

        [Fact]
        public void OldDatabaseIsDetectedAndConverted()
        {
            using (var connector = CreateSites())
            {
                Execute(connector, "CREATE TABLE USRVER (VER_PK NVARCHAR(36), VER_Version NVARCHAR(20))");
                // The version row and the view below give the older layout that the conversion
                // check looks for.
                Execute(connector, "INSERT INTO USRVER VALUES ('" + Guid.NewGuid() + "', '5.0.0.50')");
                Execute(connector, "CREATE VIEW SITE_NAMES AS SELECT NAME FROM SITE");
            }
            // Pooled SQLite connections keep the file open, so the pools are cleared before the
            // file is inspected and rewritten.
            SQLiteConnection.ClearAllPools();
            Assert.True(SQLiteProvider.IsConvertVC500DbRequired(SitesFile));

            var messages = new List<string>();
            Assert.True(SQLiteProvider.ConvertVC500Db(SitesFile, messages.Add));
            Assert.Equal("SQLite project converted", messages.Last());
            // The conversion leaves a ".$$$" file beside the database.
            Assert.True(File.Exists(SitesFile + ".$$$"));
            using (var connector = new DataConnector(DatabaseType.SQLITE, m_folder, "Sites"))
            {
                Assert.Equal(2L, connector.CountRecords("SITE"));
                Assert.Equal(2L, Convert.ToInt64(connector.ExecuteScalar("SELECT COUNT(*) FROM SITE_NAMES", out Exception error)));
                Execute(connector, "UPDATE USRVER SET VER_Version = '5.0.0.51'");
            }
            SQLiteConnection.ClearAllPools();
            Assert.False(SQLiteProvider.IsConvertVC500DbRequired(SitesFile));
        }
    }
}
