using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using TORLATIX.Data;
using Xunit;

namespace TORLATIX.Data.Tests
{
    /// <summary>
    /// MSSQL, ORACLE, SQLCE and Access have no engine or server here; their engine-free paths run.
    /// </summary>
    public class EngineTests : TempFolder
    {
        /// <summary>
        /// A GUID key at index 0 and an NVARCHAR(50) name at index 1; the command texts below list
        /// the columns in this order.
        /// </summary>
        private static Dictionary<string, BaseReader.FieldProperty> Mapping() => new Dictionary<string, BaseReader.FieldProperty>
        {
            ["KEY"] = new BaseReader.FieldProperty { Name = "KEY", Type = "GUID", Index = 0 },
            ["NAME"] = new BaseReader.FieldProperty { Name = "NAME", Type = "NVARCHAR", Length = 50, Index = 1 }
        };

        [Fact]
        public void DatabaseOperationsCheckTheirArguments()
        {
            Exception error;
            // An empty or null name throws, with one message for create, drop and rename; for
            // rename it is the second name that is empty.
            Assert.Equal("The database name cannot be empty!", Assert.ThrowsAny<Exception>(() => DataConnector.CreateDatabase(DatabaseType.SQLITE, m_folder, "", null, null, null, out error)).Message);
            Assert.Equal("The database name cannot be empty!", Assert.ThrowsAny<Exception>(() => DataConnector.DropDatabase(DatabaseType.SQLITE, m_folder, null, null, null, out error)).Message);
            Assert.Equal("The database name cannot be empty!", Assert.ThrowsAny<Exception>(() => DataConnector.RenameDatabase(DatabaseType.SQLITE, m_folder, "a", "", null, null, out error)).Message);

            // Other argument faults return false and come back through error: an empty source for
            // MSSQL and ORACLE, a null one for SQLCE, and types these operations do not serve.
            Assert.False(DataConnector.CreateDatabase(DatabaseType.MSSQL, "", "Sites", m_folder, "sa", "pw", out error));
            Assert.Equal("The data source (server or service or host) cannot be empty!", error.Message);
            Assert.False(DataConnector.CreateDatabase(DatabaseType.SQLCE, null, "Sites", null, null, null, out error));
            Assert.Equal("The data source and target folder cannot be empty!", error.Message);
            Assert.False(DataConnector.CreateDatabase(DatabaseType.IBMDB2, "srv", "Sites", null, null, null, out error));
            Assert.Equal("Unknown database type!", error.Message);
            Assert.False(DataConnector.DropDatabase(DatabaseType.MYSQL, "srv", "Sites", null, null, out error));
            Assert.Equal("Unknown database type!", error.Message);
            Assert.False(DataConnector.RenameDatabase(DatabaseType.ORACLE, "", "a", "b", null, null, out error));
            Assert.Equal("The data source (server or service or host) cannot be empty!", error.Message);

            // The constructor throws where the static operations return false.
            Assert.Equal("The data source (server or service or host) cannot be empty!", Assert.ThrowsAny<Exception>(() => new DataConnector(DatabaseType.MSSQL, "", "Sites")).Message);
            Assert.Equal("Unknown database type!", Assert.ThrowsAny<Exception>(() => new DataConnector(DatabaseType.MYSQL, "srv", "Sites")).Message);
            // A ".db3" name makes the connector report SQLITE even when SQLCE is asked for.
            Assert.Equal(DatabaseType.SQLITE, new DataConnector(DatabaseType.SQLCE, m_folder, "Sites.db3").GetDatabaseType());
        }

        [Fact]
        public void SqlServerBuildsItsConnectionAndCommandsWithoutAServer()
        {
            using (var connector = new DataConnector(DatabaseType.MSSQL, "localhost", "Sites", "sa", "pw"))
            {
                var built = new SqlConnectionStringBuilder(connector.ToString());
                Assert.Equal(("localhost", "Sites", "sa", "pw", false), (built.DataSource, built.InitialCatalog, built.UserID, built.Password, built.IntegratedSecurity));

                var watch = Stopwatch.StartNew();
                // No server answers here, so TryConnect must fail with a SqlException, and within
                // 30 seconds.
                Assert.Equal(CheckStateType.CannotConnect, connector.TryConnect());
                Assert.IsType<SqlException>(connector.InformationEx.ServerError);
                Assert.True(watch.Elapsed < TimeSpan.FromSeconds(30));

                // The name gains "@", stays plain as SourceColumn, and the int is read as a
                // SqlDbType.
                var parameter = (SqlParameter)connector.CreateParameter("ID", (int)SqlDbType.Int, 4);
                Assert.Equal(("@ID", SqlDbType.Int, "ID", 4), (parameter.ParameterName, parameter.SqlDbType, parameter.SourceColumn, parameter.Size));
                var insert = (SqlCommand)connector.CreateInsertCommand("SITE", Mapping());
                // The table is bracketed but the columns are not; GUID maps to UniqueIdentifier.
                Assert.Equal("INSERT INTO [SITE] (KEY, NAME) VALUES (@KEY, @NAME)", insert.CommandText);
                Assert.Equal(SqlDbType.UniqueIdentifier, insert.Parameters["@KEY"].SqlDbType);
                Assert.Equal("UPDATE [SITE] SET KEY=@KEY, NAME=@NAME WHERE (ID = 1)", connector.CreateUpdateCommand("SITE", Mapping(), null, "ID = 1").CommandText);
            }
            var attached = new SqlConnectionStringBuilder(new DataConnector(DatabaseType.MSSQL, @".\SQLEXPRESS", "Sites.mdf", null, null, true, false, "ATTACH").ToString());
            Assert.Equal(("Sites.mdf", true, true), (attached.AttachDBFilename, attached.UserInstance, attached.IntegratedSecurity));
            // A full connection string given alone passes through unchanged, and its type is not
            // read back from it.
            Assert.Equal("Server=x;Database=y", new DataConnector(DatabaseType.MSSQL, "Server=x;Database=y").ToString());
            Assert.Equal(DatabaseType.Unknown, new DataConnector(DatabaseType.ORACLE, "Data Source=x").GetDatabaseType());
        }

        [Fact]
        public void OracleBuildsItsConnectionStringsWithoutAClient()
        {
            // The port after the colon goes into the address; "orcl.example" becomes SERVICE_NAME,
            // while "XE" below becomes a SID on port 1521.
            Assert.Contains("(HOST=db1)(PORT=1522)))", new DataConnector(DatabaseType.ORACLE, @"db1:1522\orcl.example", "", "u", "p").ToString());
            Assert.Contains("(SERVICE_NAME=orcl.example)", new DataConnector(DatabaseType.ORACLE, @"db1:1522\orcl.example", "", "u", "p").ToString());
            // With the seventh argument true, the password is taken as encrypted and written in
            // plain text.
            Assert.Contains("User ID=u;Password=p;", new DataConnector(DatabaseType.ORACLE, @"db1\XE", "", "u", Data.CryptoLib.EncryptString("p"), false, true).ToString());
            using (var connector = new DataConnector(DatabaseType.ORACLE, @"db1\XE", "", "u", "p", false, false, "SYSDBA"))
            {
                Assert.Contains("(HOST=db1)(PORT=1521)))", connector.ToString());
                Assert.Contains("(SID=XE)", connector.ToString());
                Assert.Equal(("\"", "\""), (connector.IdentifierDelimiterPrefix, connector.IdentifierDelimiterSuffix));

                // ChangeDatabase switches to the short form: "Sites" on host db1 gives
                // "Sites.db1".
                connector.ChangeDatabase("Sites");
                Assert.Equal("Data Source=Sites.db1;User Id=u;Password=p;Persist Security Info=False;DBA Privilege=SYSDBA;Connection Timeout=15;Pooling=True", connector.ToString());
                // The new pair reaches the string, and later forms, but the stored Password is not
                // the plain text.
                connector.ChangeUserPassword("u2", "p2");
                Assert.Contains("User ID=u2;Password=p2;", connector.ToString());
                Assert.NotEqual("p2", connector.InformationEx.Password);
                connector.ChangeDatabase("Other");
                Assert.Contains("User Id=u2;Password=p2;", connector.ToString());

                // Without the client the attempt raises NotSupportedException; Open returns false
                // instead of throwing.
                Assert.Equal(CheckStateType.CannotConnect, connector.TryConnect());
                Assert.IsType<NotSupportedException>(connector.InformationEx.ServerError);
                Assert.False(connector.Open());

                var insert = connector.CreateInsertCommand("SITE", Mapping(), "APP");
                // With a schema the table is qualified, every identifier quoted, parameters take
                // ":", and length 50 becomes the size.
                Assert.Equal("INSERT INTO \"APP\".\"SITE\" (\"KEY\", \"NAME\") VALUES (:KEY, :NAME)", insert.CommandText);
                Assert.Equal(50, insert.Parameters[1].Size);
                Assert.StartsWith("INSERT INTO \"SITE\" (", connector.CreateInsertCommand("SITE", Mapping()).CommandText);
            }
        }

        [Fact]
        public void CompactDatabaseFilesWithoutTheEngine()
        {
            string file = Path.Combine(m_folder, "Sites.sdf");
            Assert.False(DataConnector.CreateDatabase(DatabaseType.SQLCE, m_folder, "Sites", null, null, null, out Exception error));
            Assert.IsType<NotSupportedException>(error);

            // An empty Sites.sdf is enough for Exists, and dropping deletes it without the engine.
            File.WriteAllText(file, "");
            using (var connector = new DataConnector(DatabaseType.SQLCE, m_folder, "Sites"))
            {
                Assert.True(connector.Exists("Sites"));
                Assert.Equal(CheckStateType.CannotConnect, connector.TryConnect());
                Assert.IsType<NotSupportedException>(connector.InformationEx.ServerError);
            }
            Assert.True(DataConnector.DropDatabase(DatabaseType.SQLCE, m_folder, "Sites", null, null, out error));
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void AccessChoosesJetOrAce()
        {
            // A bare name gets ".mdb" for Jet; ACC2007 uses ACE with ".accdb".
            var jet = new DataConnector(DatabaseType.ACC2003, m_folder, "Sites");
            Assert.Equal("Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + Path.Combine(m_folder, "Sites.mdb") + ";Persist Security Info=True;", jet.ToString());
            Assert.Equal(("Sites.mdb", ".mdb", DatabaseType.ACC2003), (jet.InformationEx.DatabaseName, jet.InformationEx.FileBaseExtension, jet.InformationEx.DatabaseType));
            var ace = new DataConnector(DatabaseType.ACC2007, m_folder, "Sites.accdb");
            Assert.Equal("Provider=Microsoft.ACE.OLEDB.12.0;Data Source=" + Path.Combine(m_folder, "Sites.accdb") + ";Persist Security Info=True;", ace.ToString());
            Assert.Equal(DatabaseType.ACC2007, ace.InformationEx.DatabaseType);

            File.WriteAllText(Path.Combine(m_folder, "Sites.mdb"), "");
            // Exists looks only for the connector's own extension, so only Jet finds Sites.mdb.
            Assert.True(jet.Exists("Sites"));
            Assert.False(ace.Exists("Sites"));
            Assert.Equal("", jet.IdentifierDelimiterPrefix);
            Assert.Equal(CheckStateType.Successful, new DataConnector(DatabaseType.ACC2003, m_folder, null).TryConnect());
            Assert.False(DataConnector.CreateDatabase(DatabaseType.ACC2007, m_folder, "New", null, null, null, out Exception error));
            Assert.IsType<NotSupportedException>(error);
        }
    }
}
