/*
 * Exercises DataConnector end to end against an SQLite database in the folder given as the only
 * argument. It creates the database, opens a connector, creates table SITE, inserts two rows
 * through one parameterised insert command built from a field mapping, reads them back, lists
 * tables and fields, counts the rows and backs the database up. The calls that report through an
 * out Exception all reuse the one error variable, and each prints its outcome rather than ending
 * the run.
 */
using System;
using System.Collections.Generic;
using System.IO;
using TORLATIX.Data;

namespace Example
{
    /// <summary>
    /// Creates an SQLite database in the given folder, writes and reads two rows, browses the
    /// database and backs it up, printing each result.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // Any argument count other than one prints the usage and exits with 1; a full run
            // returns 0.
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: mono Example.exe <folder>");
                return 1;
            }
            // Resolves a relative folder against the current directory; CreateDirectory leaves an
            // existing folder as it is, so a rerun on the same folder works.
            string folder = Path.GetFullPath(args[0]);
            Directory.CreateDirectory(folder);

            bool created = DataConnector.CreateDatabase(DatabaseType.SQLITE, folder, "Sites", folder, null, null, out Exception error);
            Console.WriteLine("CreateDatabase: " + created + (error == null ? "" : " " + error.Message));

            using (var connector = new DataConnector(DatabaseType.SQLITE, folder, "Sites"))
            {
                Console.WriteLine("Open: " + connector.Open());
                // On a second run in the same folder the table already exists, so error holds that
                // failure, the run goes on and two more rows are added beside the old ones.
                connector.ExecuteCommand("CREATE TABLE SITE (SITE_PK NVARCHAR(36) PRIMARY KEY, NAME NVARCHAR(50), DEPTH FLOAT)", out error);
                Console.WriteLine("CREATE TABLE SITE: " + (error == null ? "ok" : error.Message));

                var mapping = new Dictionary<string, BaseReader.FieldProperty>
                {
                    ["SITE_PK"] = new BaseReader.FieldProperty { Name = "SITE_PK", Type = "GUID", Length = 36, Index = 0 },
                    ["NAME"] = new BaseReader.FieldProperty { Name = "NAME", Type = "NVARCHAR", Length = 50, Index = 1 },
                    ["DEPTH"] = new BaseReader.FieldProperty { Name = "DEPTH", Type = "FLOAT", Index = 2 }
                };
                var insert = connector.CreateInsertCommand("SITE", mapping);
                Console.WriteLine("Insert command: " + insert.CommandText);
                // Values follow the mapping order key, name, depth; a GUID string in the default
                // format is 36 characters, the width of SITE_PK.
                foreach (var row in new[] { new object[] { Guid.NewGuid().ToString(), "North", 1.5 }, new object[] { Guid.NewGuid().ToString(), "South", 2.25 } })
                {
                    // The one command is reused for both rows; only its parameter values change
                    // between executions.
                    insert.Parameters["@SITE_PK"].Value = row[0];
                    insert.Parameters["@NAME"].Value = row[1];
                    insert.Parameters["@DEPTH"].Value = row[2];
                    Console.WriteLine("Inserted rows: " + insert.ExecuteNonQuery());
                }

                var fields = new Dictionary<string, BaseReader.FieldProperty>();
                using (BaseReader reader = connector.CreateReader())
                {
                    reader.PrepareMapping("SITE", null, fields, out error);
                    while (reader.Read())
                    {
                        Console.WriteLine("Row: " + reader.GetValue("NAME") + ", depth " + reader.GetValue("DEPTH") + ", key " + reader.GetValue<Guid>("SITE_PK"));
                    }
                }

                Console.WriteLine("Tables: " + string.Join(", ", connector.BrowseTables()));
                foreach (BrowserItem field in connector.BrowseFields("SITE"))
                {
                    Console.WriteLine("Field: " + field.ItemName + " " + field.ItemType + " (" + field.ItemLength + ")");
                }
                // Counts every row in SITE, so the first run gives 2 and a second run on the same
                // folder gives 4.
                Console.WriteLine("CountRecords(SITE): " + connector.CountRecords("SITE"));

                // The backup lands in a backup subfolder of the database folder.
                string backup = Path.Combine(folder, "backup", "Sites.db3");
                bool backedUp = connector.BackupTo(backup, "Example backup", out error);
                Console.WriteLine("BackupTo " + backup + ": " + backedUp + (error == null ? "" : " " + error.Message));
            }
            return 0;
        }
    }
}
