/*
 * Supplies the default, do-nothing behaviour for browsing a database: every browse method returns
 * a new empty list and the record count is zero, so a subclass overrides only the queries its
 * database supports. The one method with real logic turns an integer column type code into a SQL
 * type name for derived browsers to use. GetType is redefined as virtual, so a call through a
 * BaseBrowser reference gives typeof(BaseBrowser) unless a subclass overrides it.
 */
using System;
using System.Collections.Generic;

namespace TORLATIX.Data
{
    public abstract class BaseBrowser
    {
        public virtual List<BrowserInfo> BrowseDatabases(DataConnector connector)
        {
            return new List<BrowserInfo>();
        }

        public virtual List<TORLATIX.Core.AdvancedItem> BrowseDatabasesAI(DataConnector connector)
        {
            return new List<TORLATIX.Core.AdvancedItem>();
        }

        public virtual List<string> BrowseTables(DataConnector connector)
        {
            return new List<string>();
        }

        public virtual List<BrowserItem> BrowseFields(DataConnector connector, string table)
        {
            return new List<BrowserItem>();
        }

        public virtual List<BrowserItem> BrowseConstraints(DataConnector connector, string table)
        {
            return new List<BrowserItem>();
        }

        public virtual List<BrowserItem> BrowseVersion(DataConnector connector, string table)
        {
            return new List<BrowserItem>();
        }

        /// <summary>
        /// Several codes share one result; for example 2, 3 and 56 all give INT. Any code not
        /// listed, such as 0, falls back to NVARCHAR, so the method never returns null.
        /// </summary>
        protected virtual string MapXTypeToDType(int xtype)
        {
            switch (xtype)
            {
                case 2:
                case 3:
                case 56: // INTEGER
                    return "INT";

                case 36:
                case 72: // UNIQUEIDENTIFIER
                    return "UNIQUEIDENTIFIER";

                case 4:
                case 5:
                case 62: // FLOAT, DECIMAL
                    return "DECIMAL";

                case 99: // NTEXT
                    return "NTEXT";

                case 130:
                case 231: // NVARCHAR
                    return "NVARCHAR";

                case 7: // DATETIME
                case 58:
                case 61: // DATE
                    return "DATETIME";

                case 104:
                case 11: // BIT
                    return "BIT";

                default:
                    return "NVARCHAR";
            }
        }

        // The number of records in a given table
        public virtual long CountRecords(DataConnector connector, string table, string selectSql = null)
        {
            return 0L;
        }

        public new virtual Type GetType()
        {
            return typeof(BaseBrowser);
        }
    }
}
