// Stand-in for the Entity Framework 6 provider services of System.Data.SQLite.EF6 on
// System.Data.SQLite 2.0.4: the served provider builds its manifest through a
// SQLiteConnection.ParseConnectionString form that 2.0.4 lacks. Every call is handed on to the
// served provider; only the manifest is built here, with 2.0.4's own parser for the token.
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.SQLite;
using System.Data.SQLite.EF6;
using System.Reflection;
using System.Runtime.Serialization;
using System.Xml;

namespace Stubs
{
    public sealed class SQLiteProviderServices : DbProviderServices
    {
        public static readonly SQLiteProviderServices Instance = new SQLiteProviderServices();

        private static readonly DbProviderServices Served = (DbProviderServices)((IServiceProvider)SQLiteProviderFactory.Instance).GetService(typeof(DbProviderServices));

        protected override string GetDbProviderManifestToken(DbConnection connection)
        {
            return Served.GetProviderManifestToken(connection);
        }

        protected override DbCommandDefinition CreateDbCommandDefinition(DbProviderManifest providerManifest, DbCommandTree commandTree)
        {
            return Served.CreateCommandDefinition(providerManifest, commandTree);
        }

        /// <summary>
        /// The served manifest type, initialised as its constructor would: the provider manifest
        /// XML, then the options of the token.
        /// </summary>
        protected override DbProviderManifest GetDbProviderManifest(string manifestToken)
        {
            const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
            Type type = typeof(SQLiteProviderFactory).Assembly.GetType("System.Data.SQLite.EF6.SQLiteProviderManifest");
            object manifest = FormatterServices.GetUninitializedObject(type);
            using (XmlReader xml = XmlReader.Create(type.Assembly.GetManifestResourceStream("System.Data.SQLite.SQLiteProviderServices.ProviderManifest.xml")))
            {
                typeof(DbXmlEnabledProviderManifest).GetConstructor(Any, null, new[] { typeof(XmlReader) }, null).Invoke(manifest, new object[] { xml });
            }
            MethodInfo parse = typeof(SQLiteConnection).GetMethod("ParseConnectionString", Any, null, new[] { typeof(string), typeof(bool), typeof(bool), typeof(bool) }, null);
            var options = (SortedList<string, string>)parse.Invoke(null, new object[] { manifestToken, false, true, false });
            type.GetMethod("SetFromOptions", Any).Invoke(manifest, new object[] { options });
            return (DbProviderManifest)manifest;
        }
    }
}
