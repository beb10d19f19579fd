/*
 * Runs DataConnector against XML databases, with each test working in the fresh temp folder that
 * TempFolder provides. WriteSites builds a DataSet by hand and saves it as Sites.xml, which gives
 * tests a known file with two SITE rows and one SYSVER row. Other tests call CreateDatabase
 * instead. Each test then opens a connector on the folder and database name and checks the
 * connection state, browse results or record counts. Connectors are disposed in using blocks so
 * they are closed before TempFolder deletes the folder.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Xml;
using TORLATIX.Data;
using Xunit;

namespace TORLATIX.Data.Tests
{
    public class XmlTests : TempFolder
    {
        /// <summary>
        /// Writes Sites.xml with a SITE table of two rows and a SYSVER table of one version row.
        /// </summary>
        private DataConnector WriteSites()
        {
            var set = new DataSet("WinCan");
            var site = set.Tables.Add("SITE");
            site.Columns.Add("SITE_PK", typeof(Guid));
            site.Columns.Add("NAME", typeof(string)).MaxLength = 50;
            site.PrimaryKey = new[] { site.Columns[0] };
            site.Rows.Add(Guid.NewGuid(), "North");
            site.Rows.Add(Guid.NewGuid(), "South");
            var version = set.Tables.Add("SYSVER");
            // These columns are added without a type, so they hold strings; the GUID and the date
            // are stored as text, and BrowseVersion is expected to turn them back into Guid and
            // DateTime.
            foreach (string column in new[] { "VER_PK", "VER_Version", "VER_Type", "VER_Update", "VER_Date", "VER_Creator" })
            {
                version.Columns.Add(column);
            }
            version.Rows.Add("6f9619ff-8b86-d011-b42d-00c04fc964ff", "3.1", "SYS", "x", "2024-05-06", "me");
            // WriteXml with only a path writes the data without a schema; the root element takes
            // the DataSet name, WinCan.
            set.WriteXml(Path.Combine(m_folder, "Sites.xml"));
            return new DataConnector(DatabaseType.XML, m_folder, "Sites");
        }

        [Fact]
        public void CreatedDatabaseConnects()
        {
            // The error is passed as the assertion message, so a failed create shows its
            // exception.
            Assert.True(DataConnector.CreateDatabase(DatabaseType.XML, m_folder, "Sites", null, null, null, out Exception error), error?.ToString());
            var document = new XmlDocument();
            document.Load(Path.Combine(m_folder, "Sites.xml"));
            Assert.Equal("WinCan", document.DocumentElement.Name);
            Assert.Equal("TORLATIX.WinCan.Data.XML", document.DocumentElement.NamespaceURI);
            Assert.Equal("1.0.0.0", document.DocumentElement.GetAttribute("Version"));

            using (var connector = new DataConnector(DatabaseType.XML, m_folder, "Sites"))
            {
                Assert.Equal(CheckStateType.Successful, connector.TryConnect());
                Assert.Equal("1.0.0.0", connector.Information.ServerVersion);
                Assert.True(connector.Exists("Sites"));
                // Exists accepts the bare name and also the name with an extension in a different
                // letter case.
                Assert.True(connector.Exists("Sites.XML"));
                Assert.False(connector.Exists("Other"));
                Assert.Equal(m_folder, connector.FileLocation("Sites", out error));
            }
        }

        [Fact]
        public void MissingFileCannotConnect()
        {
            using (var connector = new DataConnector(DatabaseType.XML, m_folder, "Missing"))
            {
                Assert.Equal(CheckStateType.CannotConnect, connector.TryConnect());
                Assert.Equal("Invalid data file or data file not accessible!", connector.Information.ServerError.Message);
                Assert.False(connector.Open());
            }
            // Dropping a file that does not exist returns false without reporting an exception.
            Assert.False(DataConnector.DropDatabase(DatabaseType.XML, m_folder, "Missing", null, null, out Exception error));
            Assert.Null(error);
        }

        [Fact]
        public void BrowseDatabasesListsTheXmlFiles()
        {
            WriteSites();
            Directory.CreateDirectory(Path.Combine(m_folder, "sub"));
            Assert.True(DataConnector.CreateDatabase(DatabaseType.XML, Path.Combine(m_folder, "sub"), "Deep", null, null, null, out Exception error));
            using (var connector = new DataConnector(DatabaseType.XML, m_folder, "Sites"))
            {
                // BrowseDatabases sees only Sites.xml in the top folder, while the ServerBrowser
                // call below also finds Deep.xml in the sub folder; its keys are sorted because
                // file enumeration order is not fixed.
                Assert.Equal(new[] { "Sites.xml" }, connector.BrowseDatabases().Select(b => b.DatabaseName));
                Assert.Null(connector.BrowseDatabasesAI());
                var items = new XML.ServerBrowser().BrowseDatabasesAI(connector);
                Assert.Equal(new[] { "Deep.xml", "Sites.xml" }, items.Select(i => i.Key).OrderBy(k => k));
            }
        }

        [Fact]
        public void BrowseTablesFieldsConstraintsAndCount()
        {
            using (var connector = WriteSites())
            {
                Assert.Equal(new[] { "SITE", "SYSVER" }, connector.BrowseTables());
                var fields = connector.BrowseFields("SITE");
                Assert.Equal(new[] { "SITE_PK", "NAME" }, fields.Select(f => f.ItemName));
                Assert.Equal(new[] { 0, 1 }, fields.Select(f => f.ItemOrder));
                // An unknown table gives a single item whose name starts with "$ERROR: " instead
                // of throwing.
                Assert.StartsWith("$ERROR: ", connector.BrowseFields("NOWHERE").Single().ItemName);
                Assert.Empty(connector.BrowseConstraints("SYSVER"));
                Assert.StartsWith("$ERROR: ", connector.BrowseConstraints("NOWHERE").Single().ItemName);
                Assert.Equal(2L, connector.CountRecords("SITE", "NAME = 'North'"));
                // An unknown table counts as -1.
                Assert.Equal(-1L, connector.CountRecords("NOWHERE"));
                // With no table given, the count covers every table: 2 SITE rows plus 1 SYSVER row
                // gives 3.
                Assert.Equal(3L, connector.CountRecords());
            }
        }

        [Fact]
        public void BrowseVersionReadsTheFirstVersionRow()
        {
            using (var connector = WriteSites())
            {
                var version = connector.BrowseVersion("SYSVER").Single();
                Assert.Equal(new Guid("6f9619ff-8b86-d011-b42d-00c04fc964ff"), version.ItemGuid);
                Assert.Equal("3.1", version.ItemName);
                Assert.Equal("SYS", version.ItemType);
                Assert.Equal(0, version.ItemLength);
                // The text "2024-05-06" is read as that day at midnight.
                Assert.Equal(new DateTime(2024, 5, 6), version.ItemDate);
                Assert.Equal("me", version.ItemCreator);
                // SITE exists but has no VER_ columns, so it gives an empty list, while the absent
                // USRVER table gives an error item.
                Assert.Empty(connector.BrowseVersion("SITE"));
                Assert.StartsWith("$ERROR: ", connector.BrowseVersion("USRVER").Single().ItemName);
            }
        }
    }
}
