using System;
using System.Data.Entity.Core.EntityClient;
using System.Data.SQLite;
using System.IO;
using TORLATIX.Data;
using Xunit;

namespace TORLATIX.Data.Tests
{
    /// <summary>
    /// A child DataConnector opens the Model metadata (Model/SQLITE) over its parent's SQLite file.
    /// </summary>
    public class EntityFrameworkTests : TempFolder
    {
        private readonly DataConnector m_parent;

        public EntityFrameworkTests()
        {
            DataConnector.MetaResourcePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Model");
            DataConnector.CreateDatabase(DatabaseType.SQLITE, m_folder, "Items", null, null, null, out Exception error);
            m_parent = new DataConnector(DatabaseType.SQLITE, m_folder, "Items");
            m_parent.ExecuteCommand("CREATE TABLE ITEM (ID INTEGER PRIMARY KEY, NAME NVARCHAR(50))", out error);
            m_parent.ExecuteCommand("INSERT INTO ITEM (NAME) VALUES ('first'), ('second')", out error);
        }

        public override void Dispose()
        {
            m_parent.Dispose();
            DataConnector.UseMetadataWorkspace = true;
            base.Dispose();
        }

        private static string ReadNames(EntityConnection connection)
        {
            if (connection.State != System.Data.ConnectionState.Open)
            {
                connection.Open();
            }
            using (var command = new EntityCommand("SELECT VALUE i.NAME FROM Container.ITEM AS i ORDER BY i.ID", connection))
            using (var reader = command.ExecuteReader(System.Data.CommandBehavior.SequentialAccess))
            {
                string names = "";
                while (reader.Read())
                {
                    names += reader.GetString(0) + ";";
                }
                return names;
            }
        }

        [Fact]
        public void ChildConnectorWrapsTheParentsStoreConnection()
        {
            using (var child = new DataConnector(m_parent, "Model"))
            {
                var connection = Assert.IsType<EntityConnection>(child.Connection);
                Assert.Same(m_parent.Connection, connection.StoreConnection);
                Assert.True(child.Open());
                Assert.Equal("first;second;", ReadNames(connection));
                Assert.Equal(DatabaseType.SQLITE, child.GetDatabaseType());
                Assert.Equal(0, child.Save());
            }
        }

        [Fact]
        public void WithoutWorkspaceTheConnectionIsBuiltFromItsString()
        {
            using (var child = new DataConnector(m_parent, "Model", false))
            {
                var connection = Assert.IsType<EntityConnection>(child.Connection);
                Assert.NotSame(m_parent.Connection, connection.StoreConnection);
                Assert.Equal("first;second;", ReadNames(connection));
            }
        }

        [Fact]
        public void ParentThatIsNotEntityCapableIsRefused()
        {
            var xml = new DataConnector(DatabaseType.XML, m_folder, "Items");
            var error = Assert.ThrowsAny<Exception>(() => new DataConnector(xml, "Model"));
            Assert.Equal("This connection is not entity framework capable!", error.Message);
        }

        [Fact]
        public void EntityConnectionOverSQLiteIsSQLite()
        {
            using (var child = new DataConnector(m_parent, "Model"))
            {
                var connector = new DataConnector(child.Connection);
                Assert.Equal(DatabaseType.SQLITE, connector.GetDatabaseType());
                Assert.Equal(DatabaseType.SQLITE, new DataConnector(new SQLiteConnection()).GetDatabaseType());
            }
        }
    }
}
