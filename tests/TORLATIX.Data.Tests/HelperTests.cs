/*
 * Tests for the data-layer helpers, mostly pure in-memory checks with a few runs against real
 * SQLite files. ConnectionInfo is covered in its serialized form, its text-line form, its validity
 * rules, option flags, file-type detection and equality. The static Data and TypeConverter lookups
 * are covered too. SqlQuery and BulkCommand are checked on the SQL text they build for each
 * engine, with some of that text executed through a DataConnector. A last test sets the current
 * culture to German and checks that numbers and dates are still written with invariant formatting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using TORLATIX.Core;
using TORLATIX.Data;
using TORLATIX.Data.DataExchange;
using Xunit;

namespace TORLATIX.Data.Tests
{
    public class ConnectionInfoTests
    {
        /// <summary>
        /// Builds a fresh, fully filled MSSQL info on each call, so tests can compare independent
        /// instances that differ only in the user name.
        /// </summary>
        private static ConnectionInfo Server(string user = "me") =>
            new ConnectionInfo(DatabaseType.MSSQL) { DataSource = @"srv\XE", DatabaseName = "Sites", UserName = user, Password = "secret" };

        [Fact]
        public void SerializedFormReadsBack()
        {
            // AsSerialized joins type, data source, database, user and password with semicolons,
            // and assigning that string to a new info rebuilds every field.
            var copy = new ConnectionInfo { AsSerialized = Server().AsSerialized };
            Assert.Equal(@"MSSQL;srv\XE;Sites;me;secret", copy.AsSerialized);
            Assert.True(copy.Equals(Server()));
            Assert.Equal(AuthenticationType.SQLSERVER, copy.Authentication);
            // An empty user name in the serialized string selects trusted authentication instead
            // of SQL Server authentication.
            Assert.Equal(AuthenticationType.TRUSTED, new ConnectionInfo { AsSerialized = @"MSSQL;srv;Sites;;" }.Authentication);
        }

        [Fact]
        public void TextLinesHoldTheEncryptedPassword()
        {
            var lines = new List<string>();
            Server().ToTextLines(lines);
            // The data source is split at the backslash into server and service lines. The "2"
            // line is the authentication code, which is SQLSERVER according to the TypeConverter
            // test below.
            Assert.Equal(new[] { "MSSQL", "srv", "XE", "Sites", "2", "me" }, lines.Take(6));
            Assert.Equal(7, lines.Count);
            // The seventh line holds the password in encoded form, never the plain text.
            Assert.DoesNotContain("secret", lines[6]);
            Assert.NotEqual(lines[6], new CryptoCoder().EncryptString("secret"));

            lines.Clear();
            new ConnectionInfo(DatabaseType.SQLITE) { DataSource = "/data", DatabaseName = "Sites.db3" }.ToTextLines(lines);
            // Empty service, user and password are written as ";" placeholders. The authentication
            // code here is 3, which maps to SIMPLEPW.
            Assert.Equal(new[] { "SQLITE", "/data", ";", "Sites.db3", "3", ";", ";" }, lines);

            Assert.Equal(@"MSSQL(): srv\XE\Sites: me", $"{Server()}");
            string dump = Server().Dump("\n");
            Assert.Contains("Database type      = MSSQL\n", dump);
            Assert.Contains("Service (SID)      = XE\n", dump);
        }

        [Fact]
        public void ValidityRules()
        {
            Assert.True(ConnectionInfo.IsValid(Server()));
            Assert.False(ConnectionInfo.IsValid(Server("")));
            // Oracle needs only a data source and a user, while MSSQL also needs a database name
            // (next line). SQLite needs a source and a database name but no user.
            Assert.True(ConnectionInfo.IsValid(new ConnectionInfo(DatabaseType.ORACLE) { DataSource = "ora", UserName = "u" }));
            Assert.False(ConnectionInfo.IsValid(new ConnectionInfo(DatabaseType.MSSQL) { DataSource = "srv", UserName = "u" }));
            Assert.True(ConnectionInfo.IsValid(new ConnectionInfo(DatabaseType.SQLITE) { DataSource = "/d", DatabaseName = "a.db3" }));
            // An info built without a database type is invalid even when every field is filled.
            Assert.False(ConnectionInfo.IsValid(new ConnectionInfo { DataSource = "/d", DatabaseName = "a", UserName = "u" }));
            Assert.False(ConnectionInfo.IsValid(null));
        }

        [Fact]
        public void OptionFlagsAreSetAndCleared()
        {
            var info = new ConnectionInfo(DatabaseType.ORACLE);
            info.AsSYSDBA = true;
            info.MultiDB = true;
            info.ATTACHFile = true;
            info.ReadOnly = true;
            info.Exclusive = true;
            // Options concatenates the names of the set flags in a fixed order, and clearing a
            // flag removes just its token.
            Assert.Equal("SYSDBAMULTIDBATTACHREADONLYEXCLUSIVE", info.Options);
            info.AsSYSDBA = false;
            info.ReadOnly = false;
            Assert.Equal("MULTIDBATTACHEXCLUSIVE", info.Options);
            Assert.True(info.MultiDB && info.ATTACHFile && info.Exclusive && !info.AsSYSDBA && !info.ReadOnly);
        }

        [Fact]
        public void ServerServiceAndFileTypes()
        {
            // For a server engine, "srv\XE" splits into the server "srv" and the service "XE".
            Assert.Equal(("srv", "XE"), (Server().ServerOrPath, Server().Service));
            var file = new ConnectionInfo(DatabaseType.SQLCE) { DataSource = @"srv\XE" };
            // For a file engine the whole data source is a path, so Service stays null.
            Assert.Equal((@"srv\XE", null), (file.ServerOrPath, file.Service));
            file.DatabaseName = "Sites.DB3";
            // Assigning a name with a .DB3 extension switches the type to SQLITE. The extension
            // match ignores case, as the next two lines confirm.
            Assert.Equal(DatabaseType.SQLITE, file.DatabaseType);
            Assert.Equal(DatabaseType.SQLCE, ConnectionInfo.TypeFromExtension(".SDF"));
            Assert.Equal(DatabaseType.SQLITE, ConnectionInfo.TypeFromExtension(".db3"));
            Assert.Equal(DatabaseType.Unknown, ConnectionInfo.TypeFromExtension(".xml"));
        }

        [Fact]
        public void FileEngineExistsWhenItsFileDoes()
        {
            string folder = Path.GetTempPath();
            string name = Guid.NewGuid().ToString("N") + ".db3";
            // The trailing slash is trimmed because the temp path may end with one and the info
            // joins folder and name itself.
            var info = new ConnectionInfo(DatabaseType.SQLITE) { DataSource = folder.TrimEnd('/'), DatabaseName = name };
            // For a file engine, Exists checks the file on disk, so it turns true only after the
            // file is written.
            Assert.False(info.Exists);
            File.WriteAllText(Path.Combine(folder, name), "");
            try
            {
                Assert.True(info.Exists);
            }
            finally
            {
                File.Delete(Path.Combine(folder, name));
            }
        }

        [Fact]
        public void OperatorComparesFewerFieldsThanEquals()
        {
            var other = Server("someone else");
            // The == operator and Equals(object) ignore the user name, while the typed
            // Equals(ConnectionInfo) compares it.
            Assert.True(Server() == other);
            Assert.True(Server().Equals((object)other));
            Assert.False(Server().Equals(other));
            Assert.True(Server() != new ConnectionInfo(Server(), "Other"));
            // Because hashing and Equals(object) both ignore the user, the set keeps only one of
            // the two infos.
            Assert.Single(new HashSet<ConnectionInfo> { Server(), other });
            // The copy constructor carries the Oracle password along with the other fields.
            Assert.Equal("secret", new ConnectionInfo(new ConnectionInfo(DatabaseType.ORACLE) { OraPassword = "secret" }).OraPassword);
        }

        [Fact]
        public void BrowserItemsEqualWithoutRegardToCaseHashAlike()
        {
            // The comparer ignores case. The typed "NAME" absorbs its lower-case twin, and the
            // untyped "Name" absorbs the later untyped "NAME". Fields besides the name still keep
            // the typed and untyped entries apart, so two items remain in insertion order.
            var items = new HashSet<BrowserItem>(new BrowserItemComparer())
            {
                new BrowserItem(null, "NAME", "NVARCHAR", 50),
                new BrowserItem(null, "name", "nvarchar"),
                new BrowserItem(null, "Name"),
                new BrowserItem(null, "NAME")
            };
            Assert.Equal(new[] { "NAME", "Name" }, items.Select(i => i.ItemName));
        }
    }

    public class DataHelperTests
    {
        [Fact]
        public void TypeNamesBothWays()
        {
            // The display-name lookup ignores case. Unknown names and null both fall back to
            // DatabaseType.Unknown.
            Assert.Equal(DatabaseType.SQLITE, Data.GetTypeByDbTypeDisplay("sqlite"));
            Assert.Equal(DatabaseType.Unknown, Data.GetTypeByDbTypeDisplay("dbase"));
            Assert.Equal(DatabaseType.Unknown, Data.GetTypeByDbTypeDisplay(null));
            Assert.Equal("ACC2007", Data.GetDbTypeDisplayByType(DatabaseType.ACC2007));
            Assert.Equal(DatabaseType.ACC2003, TypeConverter.SetDbType("ACC2003"));
            Assert.Equal(DatabaseType.Unknown, TypeConverter.SetDbType("XML"));
            // Authentication codes convert both ways between their string digits and the enum;
            // null yields NONE.
            Assert.Equal(AuthenticationType.SIMPLEPW, TypeConverter.GetAuthenticationType("3"));
            Assert.Equal(AuthenticationType.NONE, TypeConverter.GetAuthenticationType((string)null));
            Assert.Equal(2, TypeConverter.GetAuthenticationType(AuthenticationType.SQLSERVER));
            Assert.Equal(0, TypeConverter.GetAuthenticationType(AuthenticationType.NONE));
        }

        [Fact]
        public void ConnectionStringParts()
        {
            // The key match ignores case. An empty value returns "", and a key that is absent
            // returns null.
            Assert.Equal("b", Data.GetPartFromConnectionString("Server=a;Database=b", "database="));
            Assert.Equal("", Data.GetPartFromConnectionString("Server=a;Database=;", "Database="));
            Assert.Null(Data.GetPartFromConnectionString("Server=a", "Database="));
            // An existing value is replaced, and the result ends with a semicolon.
            Assert.Equal("Server=a;Connect Timeout=30;", Data.SetPartFromConnectionString("Server=a;Connect Timeout=5", "Connect Timeout=", "30"));
            Assert.Equal("Server=a;;", Data.SetPartFromConnectionString("Server=a;", "Connect Timeout=", "30"));
            // SplitDataSource always appends one empty element after the backslash-separated
            // parts.
            Assert.Equal(new[] { "SERVER", "" }, Data.SplitDataSource("SERVER"));
            Assert.Equal(new[] { "SERVER", "INST", "" }, Data.SplitDataSource(@"SERVER\INST"));
        }

        [Fact]
        public void GeneratedErrorsCarryTheirMessage()
        {
            var inner = new InvalidOperationException();
            // Error code 5 selects a fixed message, and the inner exception and text parameters
            // are kept on the result.
            var error = Data.GenerateError("Owner", "Method", 5, inner, "p");
            Assert.Equal("The database name cannot be empty!", error.Message);
            Assert.Same(inner, error.InnerException);
            Assert.Equal(new object[] { "p" }, error.TextParams);
            Assert.Equal((int)ExceptionSeverity.SeverityError, error.Severity);
            // An unmapped code such as 99 yields "#UNSPECIFIED" with unspecified severity.
            Assert.Equal("#UNSPECIFIED", Data.GenerateError("Owner", "Method", 99).Message);
            Assert.Equal((int)ExceptionSeverity.SeverityUnspecified, Data.GenerateError("Owner", "Method", 99).Severity);
            // Code 13 formats its first text parameter into the message.
            Assert.Equal("Connection fails for [Data Source=x]!", Data.GenerateError("Owner", "Method", 13, null, "Data Source=x").Message);
            Assert.Throws<IndexOutOfRangeException>(() => Data.GenerateError("Owner", "Method", 13));
        }

        [Fact]
        public void ValidDatabaseNames()
        {
            // For Oracle, leading digits and the hyphen are dropped and the rest is uppercased, so
            // "123my-db_01" becomes "MYDB_01". "123-45" keeps nothing and yields null.
            Assert.Equal("MYDB_01", BaseProvider.ValidDatabaseName("123my-db_01", DatabaseType.ORACLE));
            Assert.Null(BaseProvider.ValidDatabaseName("123-45", DatabaseType.ORACLE));
            // For SQLite, ':' and '?' become '_' and the case is kept.
            Assert.Equal("my_db_01", BaseProvider.ValidDatabaseName("my:db?01", DatabaseType.SQLITE));
            Assert.Null(BaseProvider.ValidDatabaseName("", DatabaseType.MSSQL));
        }
    }

    public class SqlQueryTests : TempFolder
    {
        [Fact]
        public void BuiltQueryRunsOnSQLite()
        {
            DataConnector.CreateDatabase(DatabaseType.SQLITE, m_folder, "Q", null, null, null, out Exception error);
            using (var connector = new DataConnector(DatabaseType.SQLITE, m_folder, "Q"))
            {
                connector.ExecuteCommand("CREATE TABLE SITE (NAME NVARCHAR(50), DEPTH FLOAT); INSERT INTO SITE VALUES ('O''Brien', 1), ('North', 2), ('South', 3)", out error);
                // Dotted identifiers are bracketed part by part. String values are quoted with
                // apostrophes doubled, NUM values are written bare, and the OR group is wrapped in
                // parentheses.
                string sql = connector.CreateQuery()._SELECT_("S.NAME n")._FROM_("SITE")._AS_("S")
                    ._WHERE_()._CRITERIA_("NAME", "=", "O'Brien")._OR_()._CRITERIA_("DEPTH", ">", "2.5", "NUM")._ORDERBY_("NAME").End().ToString();
                Assert.Equal("SELECT [S].[NAME] n FROM [SITE] AS [S] WHERE ( ([NAME] = 'O''Brien') OR ([DEPTH] > 2.5) ) ORDER BY [NAME];", sql);
                // Both O'Brien (a name match) and South (3 > 2.5) qualify. Ordered by name,
                // O'Brien comes first and is what ExecuteScalar returns.
                Assert.Equal("O'Brien", connector.ExecuteScalar(sql, out error));

                string max = connector.CreateQuery()._SELECT_("NAME")._AGGREGATE_("MAX", "DEPTH", "M")._FROM_("SITE").End().ToString();
                Assert.Equal("SELECT [NAME],MAX([DEPTH]) AS [M] FROM [SITE];", max);
                // With MAX and a bare column, SQLite takes NAME from the row holding the maximum
                // DEPTH of 3, which is South.
                Assert.Equal("South", connector.ExecuteScalar(max, out error));
                Assert.Null(error);
            }
        }

        [Fact]
        public void SelectClauses()
        {
            // The schema passed to the constructor prefixes the FROM table, and "10 percent" is
            // written as TOP 10 PERCENT.
            Assert.Equal("SELECT TOP 10 PERCENT [A],[B] FROM [dbo].[T];", new SqlQuery(DatabaseType.MSSQL, "dbo")._SELECT_()._TOP_("10 percent")._SELECT_("A", "B")._FROM_("T").End().ToString());
            // Oracle quotes identifiers with double quotes and leaves TOP out of the text,
            // whichever order it is called in (see the last assertion).
            Assert.Equal("SELECT \"A\" FROM \"T\";", new SqlQuery(DatabaseType.ORACLE)._SELECT_("A")._TOP_("10")._FROM_("T").End().ToString());
            Assert.Equal("SELECT DISTINCT [A],MAX([T].[B]) AS [M] FROM [T];", new SqlQuery(DatabaseType.SQLITE)._SELECT_()._DISTINCT_()._SELECT_("A")._AGGREGATE_("MAX", "T.B", "M")._FROM_("T").End().ToString());
            // A TOP argument that is not a number is rejected with ArgumentException.
            Assert.Throws<ArgumentException>(() => new SqlQuery(DatabaseType.MSSQL)._SELECT_()._TOP_("ten"));
            // "*" inside an aggregate is not bracketed, and string interpolation gives the same
            // text as ToString.
            Assert.Equal("SELECT COUNT(*) FROM [T];", $"{new SqlQuery(DatabaseType.MSSQL)._SELECT_()._AGGREGATE_("COUNT", "*")._FROM_("T").End()}");
            Assert.Equal("SELECT \"A\" FROM \"T\";", new SqlQuery(DatabaseType.ORACLE)._SELECT_()._TOP_("10")._SELECT_("A")._FROM_("T").End().ToString());
        }

        [Fact]
        public void JoinsAndGrouping()
        {
            // Each join is followed by _ON_ and _EQUALS_ for its two key columns. The NUM
            // criterion takes a boxed integer here rather than a string.
            string sql = new SqlQuery(DatabaseType.MSSQL)._SELECT_("T.A")._FROM_("T")._INNERJOIN_("U")._ON_("T.ID")._EQUALS_("U.T_ID")
                ._LOUTERJOIN_("V")._ON_("V.ID")._EQUALS_("T.V")._ROUTERJOIN_("W")._ON_("W.ID")._EQUALS_("T.W")
                ._WHERE_()._CRITERIA_("T.A", "<>", "x")._AND_()._CRITERIA_("T.N", "=", 5, "NUM")._GROUPBY_("T.A").End().ToString();
            Assert.Equal("SELECT [T].[A] FROM [T] INNER JOIN [U] ON [T].[ID] = [U].[T_ID] LEFT OUTER JOIN [V] ON [V].[ID] = [T].[V] "
                + "RIGHT OUTER JOIN [W] ON [W].[ID] = [T].[W] WHERE ( ([T].[A] <> 'x') AND ([T].[N] = 5) ) GROUP BY [T].[A];", sql);
            Assert.Equal("SELECT * FROM [T] WHERE ( ([A] = 'b'));", new SqlQuery(DatabaseType.SQLITE)._SELECT_("*")._FROM_("T")._WHERE_()._CRITERIA_("A", "=", "b").End().ToString());
        }

        [Fact]
        public void CriteriaByType()
        {
            var key = new Guid("00112233-4455-6677-8899-aabbccddeeff");
            // Oracle compares GUIDs with REGEXP_LIKE against bare hex. In that hex the first three
            // groups have their bytes reversed, matching the byte order of Guid.ToByteArray.
            Assert.Equal("(REGEXP_LIKE(\"K\", '33221100554477668899AABBCCDDEEFF')) ", new SqlQuery(DatabaseType.ORACLE)._CRITERIA_("K", "=", key, "GUI").ToString());
            Assert.Equal("([K] = '" + key + "') ", new SqlQuery(DatabaseType.MSSQL)._CRITERIA_("K", "=", key, "GUI").ToString());
            // SQLite dates are written as 'yyyy-MM-dd HH:mm:ss' literals.
            Assert.Equal("([D] >= '2024-01-02 03:04:05') ", new SqlQuery(DatabaseType.SQLITE)._CRITERIA_("D", ">=", new DateTime(2024, 1, 2, 3, 4, 5), "DAT").ToString());
            // Text that is not a number is refused with ArgumentException when the criterion is
            // typed NUM.
            Assert.Throws<ArgumentException>(() => new SqlQuery(DatabaseType.MSSQL)._CRITERIA_("N", "=", "1; DROP TABLE T", "NUM"));
        }
    }

    public class BulkCommandTests : TempFolder
    {
        /// <summary>
        /// The SKIP entry has index -2, and such entries are left out of the generated column lists
        /// and placeholders.
        /// </summary>
        private static Dictionary<string, BaseReader.FieldProperty> Mapping() => new Dictionary<string, BaseReader.FieldProperty>
        {
            ["NAME"] = new BaseReader.FieldProperty { Name = "NAME", Index = 0 },
            ["DEPTH"] = new BaseReader.FieldProperty { Name = "DEPTH", Index = 1 },
            ["SKIP"] = new BaseReader.FieldProperty { Name = "SKIP", Index = -2 }
        };

        [Fact]
        public void InsertsAreCollectedIntoOneScript()
        {
            var bulk = new BulkCommand(DatabaseType.MSSQL, null);
            var insert = new BulkInsert("SITE", Mapping());
            // Placeholders are numbered @000, @001 … in mapping order, one per included column.
            Assert.Equal("INSERT INTO [SITE] ([NAME], [DEPTH]) VALUES (@000, @001); ", insert.CommandText.ToString());
            // FormatString doubles the apostrophe. FormatNumeric writes the number when its flag
            // is true and writes Null when it is false.
            insert.SetValues(bulk.FormatString("O'Brien"), bulk.FormatNumeric(true, 1.5m));
            bulk.Insert(insert);
            // Insert fills ExecText and leaves the CommandText template untouched.
            Assert.Equal(insert.CommandText.ToString(), insert.ExecText.ToString());
            insert.SetValues(bulk.FormatString(""), bulk.FormatNumeric(false, 2m));
            bulk.Insert(insert);
            // For MSSQL each collected statement is followed by a "\nGO\n" batch separator. An
            // empty string is formatted as Null.
            Assert.Equal("INSERT INTO [SITE] ([NAME], [DEPTH]) VALUES ('O''Brien', 1.5); \nGO\nINSERT INTO [SITE] ([NAME], [DEPTH]) VALUES (Null, Null); \nGO\n", bulk.BulkCommandText.ToString());
            // With no connector, Execute runs nothing and returns 0.
            Assert.Equal(0, bulk.Execute());

            var oracle = new BulkCommand((int)DatabaseType.ORACLE, null);
            oracle.Insert(insert);
            // Oracle batches are closed with "\n/\n" instead of GO.
            Assert.EndsWith("\n/\n", oracle.BulkCommandText.ToString());
        }

        [Fact]
        public void UpdateFillsValuesAndKey()
        {
            var update = new BulkUpdate("SITE", Mapping(), null, "SITE_PK");
            // Passing a key column adds a WHERE clause whose @@ placeholder takes the key value.
            Assert.Equal("UPDATE [SITE] SET [NAME]=@000, [DEPTH]=@001 WHERE ([SITE_PK]=@@); ", update.CommandText.ToString());
            var bulk = new BulkCommand(DatabaseType.SQLITE, null);
            var key = Guid.NewGuid();
            // The first value is the key and the rest fill the columns in order. The example
            // yields "… [DEPTH]=3 WHERE ([SITE_PK]='<key>')".
            update.SetValues(bulk.FormatGuid(key), bulk.FormatString("East"), bulk.FormatInteger(3));
            Assert.Equal("UPDATE [SITE] SET [NAME]='East', [DEPTH]=3 WHERE ([SITE_PK]='" + key + "'); ", update.ExecText.ToString());
            // Without a key column the template has no WHERE clause and no trailing "; ".
            Assert.Equal("UPDATE [SITE] SET [NAME]=@000, [DEPTH]=@001", new BulkUpdate("SITE", Mapping()).CommandText.ToString());
            Assert.Equal(new[] { "Null", "Null", "Null" }, new[] { bulk.FormatGuid(null), bulk.FormatDate(null), bulk.FormatInteger(null) });
        }

        [Fact]
        public void ExecuteHandsTheScriptToTheConnector()
        {
            using (var connector = new DataConnector(DatabaseType.SQLITE, m_folder, "B"))
            {
                // The connector already exists here, so creating the file afterwards is enough for
                // its later commands.
                DataConnector.CreateDatabase(DatabaseType.SQLITE, m_folder, "B", null, null, null, out Exception error);
                connector.ExecuteCommand("CREATE TABLE SITE (NAME NVARCHAR(50), DEPTH FLOAT)", out error);
                var bulk = new BulkCommand(DatabaseType.SQLITE, connector);
                var insert = new BulkInsert("SITE", Mapping());
                insert.SetValues("'North'", "1");
                bulk.Insert(insert);
                // SQLite does not accept the GO separator, so Execute returns -1 with an error
                // that names GO. The script text is cleared even after this failure.
                Assert.Equal(-1, bulk.Execute());
                Assert.Contains("GO", bulk.LastError.Message);
                Assert.Equal(0, bulk.BulkCommandText.Length);

                bulk.BulkCommandText.Append("INSERT INTO SITE VALUES ('South', 2);");
                // A script without separators runs, Execute returns 1 and LastError is reset to
                // null.
                Assert.Equal(1, bulk.Execute());
                Assert.Null(bulk.LastError);
            }
            // On SQLCE, Insert records a NotSupportedException in LastError.
            var compact = new BulkCommand(DatabaseType.SQLCE, new DataConnector(DatabaseType.SQLCE, m_folder, "C"));
            var row = new BulkInsert("SITE", Mapping());
            row.SetValues("'North'", "1");
            compact.Insert(row);
            Assert.IsType<NotSupportedException>(compact.LastError);
            Assert.Equal(row.CommandText.ToString(), row.ExecText.ToString());
            Assert.Equal(1, compact.Execute());
        }
    }

    public class CommaCultureTests
    {
        [Fact]
        public void NumbersAndDatesAreWrittenInvariant()
        {
            CultureInfo culture = CultureInfo.CurrentCulture;
            // German formatting uses a comma as the decimal separator, so each assertion below
            // proves that the code formats with invariant rules.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                var bulk = new BulkCommand(DatabaseType.MSSQL, null);
                Assert.Equal("1.5", bulk.FormatNumeric(true, 1.5m));
                // FormatDate writes ISO 8601 with a 'T' separator, inside quotes.
                Assert.Equal("'2024-01-02T03:04:05'", bulk.FormatDate(new DateTime(2024, 1, 2, 3, 4, 5)));
                Assert.Equal("([D] = 2.5) ", new SqlQuery(DatabaseType.MSSQL)._CRITERIA_("D", "=", 2.5, "NUM").ToString());

                Assert.Equal("5.5", ShapeWKTHelper.FromWktLineToPointWkt("LINESTRING ZM(1 2 3 4, 5.5 1 7 8)").Last().X);
                // Coordinates are rounded to five decimals, so 1.123456 becomes "1.12346".
                Assert.Equal("1.12346", ShapeWKTHelper.FromWktPolygon("POLYGON ZM((0 0 1 0, 1.123456 2 1 0, 0 0 1 0))")[0].ElementAt(1).X);
                // An M value of 1.5 comes back as 1, so GetM drops the fractional part.
                Assert.Equal(1, ShapeWKTHelper.GetM(ShapeWKTHelper.ToWKTPoint("1", "2", "3", "1.5")));
            }
            finally
            {
                // The original culture is restored even when an assertion throws, so later tests
                // keep their own formatting.
                CultureInfo.CurrentCulture = culture;
            }
        }
    }
}
