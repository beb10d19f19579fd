/*
 * Turns rows into literal SQL text and runs that text in bulk. BulkInsert and BulkUpdate build a
 * statement template from a field mapping, using numbered @NNN placeholders, and keep it twice:
 * CommandText is the unfilled template and ExecText is the copy being filled. A caller formats
 * each value with the Format methods, fills ExecText through SetValues, and passes the BulkSql to
 * BulkCommand.Insert. For SQLCE, Insert runs the statement at once when a connector is set; for
 * other types it appends the statement and a batch separator to a script, and afterwards it
 * restores ExecText from CommandText. Execute sends the gathered script and empties it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using System.Globalization;

namespace TORLATIX.Data
{
    public class BulkCommand : Object
    {
        private DataConnector m_connector;
        private DatabaseType m_dbType;
        private StringBuilder m_bulkCommandText = new StringBuilder("");
        /// <summary>
        /// Set through the out argument of each ExecuteCommand call, so it reflects only the latest
        /// call.
        /// </summary>
        private Exception m_lastError;

        public BulkCommand(DatabaseType dbType, DataConnector connector)
        {
            m_dbType = dbType;
            m_connector = connector;
        }

        public BulkCommand(int dbType, DataConnector connector)
        {
            m_dbType = (DatabaseType)dbType;
            m_connector = connector;
        }

        public StringBuilder BulkCommandText
        {
            get { return m_bulkCommandText; }
            set { m_bulkCommandText = value; }
        }

        public Exception LastError
        {
            get { return m_lastError; }
        }

        public void Insert(BulkSql command)
        {
            // SQLCE statements run one at a time here instead of being batched, and with no
            // connector the row is dropped. Execute later returns 1 for this type without running
            // anything.
            if (m_dbType == DatabaseType.SQLCE)
            {
                if (m_connector != null)
                {
                    m_connector.ExecuteCommand(command.ExecText.ToString(), out m_lastError);
                }
            }
            else
            {
                BulkCommandText.Append(command.ExecText?.ToString() + "\n");
                // Each statement is followed by a separator line: '/' for Oracle and GO for every
                // other non-SQLCE type, so the script holds one batch per row.
                if (m_dbType == DatabaseType.ORACLE)
                {
                    BulkCommandText.Append("/\n");
                }
                else
                {
                    BulkCommandText.Append("GO\n");
                }
            }
            // Resets ExecText to the unfilled template so the same BulkSql can be filled again
            // for the next row.
            command.ExecText = new StringBuilder(command.CommandText.ToString());
        }

        public string FormatGuid(Guid? value)
        {
            if (!value.HasValue)
            {
                return "Null";
            }
            else
            {
                return "'" + value.ToString() + "'";
            }
        }

        /// <summary>
        /// expression lets the caller force Null even when a value is present. Otherwise the
        /// invariant culture keeps a point as the decimal separator, so 1234.5m is written as
        /// 1234.5 even where the locale uses a comma.
        /// </summary>
        public string FormatNumeric(bool expression, decimal? value)
        {
            if (!expression || !value.HasValue)
            {
                return "Null";
            }
            else
            {
                return value.Value.ToString(CultureInfo.InvariantCulture);
            }
        }

        public string FormatString(string value)
        {
            // An empty string is written as Null, the same as a missing one. Otherwise quotes are
            // doubled, so O'Brien becomes 'O''Brien'.
            if (string.IsNullOrEmpty(value))
            {
                return "Null";
            }
            else
            {
                return "'" + value.Replace("'", "''") + "'";
            }
        }

        public string FormatDate(DateTime? value)
        {
            if (!value.HasValue)
            {
                return "Null";
            }
            else
            {
                // The date is written in the sortable ISO 8601 form, whatever the machine's
                // regional settings.
                return "'" + value.Value.ToString("s", CultureInfo.InvariantCulture) + "'";
            }
        }

        public string FormatInteger(int? value)
        {
            if (!value.HasValue)
            {
                return "Null";
            }
            else
            {
                return value.ToString();
            }
        }

        public int Execute()
        {
            if (m_connector != null)
            {
                if (m_dbType != DatabaseType.SQLCE)
                {
                    int retVal = m_connector.ExecuteCommand(BulkCommandText.ToString(), out m_lastError);
                    // The buffer is cleared after each run, so the next batch starts empty
                    // whatever the return value.
                    BulkCommandText.Clear();
                    return retVal;
                }
                else
                {
                    return 1;
                }
            }
            else
            {
                return 0;
            }
        }
    }

    public class BulkSql : Object
    {
        protected StringBuilder m_commandText;
        protected StringBuilder m_execText;

        public StringBuilder CommandText
        {
            get { return m_commandText; }
            set { m_commandText = value; }
        }

        public StringBuilder ExecText
        {
            get { return m_execText; }
            set { m_execText = value; }
        }

        public void SetValuesFromIndex(int offset, params string[] paramArgs)
        {
            for (int ix = 0; ix < paramArgs.Length; ix++)
            {
                ExecText = ExecText.Replace("@" + (ix + offset).ToString("000"), paramArgs[ix]);
            }
        }
    }

    public class BulkInsert : BulkSql
    {
        public BulkInsert(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null)
        {
            string fields = null, values = null;

            // Only mapped fields with an Index of 0 or more take part, and each placeholder number
            // is the field's Index, not its position. Fields Name (Index 0) and Age (Index 2) give
            // INSERT INTO [T] ([Name], [Age]) VALUES (@000, @002); .
            foreach (var map in fieldMapping.Where(r => r.Value.Index >= 0))
            {
                fields = fields + "[" + map.Value.Name + "], ";
                values = values + "@" + map.Value.Index.ToString("000") + ", ";
            }

            // The trailing ', ' separators are cut off here. When no field is usable, both
            // templates stay null.
            if (!string.IsNullOrEmpty(fields) && !string.IsNullOrEmpty(values))
            {
                fields = fields.Substring(0, fields.Length - 2);
                values = values.Substring(0, values.Length - 2);
                CommandText = new StringBuilder(@"INSERT INTO [" + table + @"] (" + fields + @") VALUES (" + values + @"); ");
                ExecText = new StringBuilder(CommandText.ToString());
            }
        }

        /// <summary>
        /// Arguments are matched by position to placeholder numbers. For the template above, three
        /// values are needed, and the second one matches no placeholder.
        /// </summary>
        public void SetValues(params string[] paramArgs)
        {
            SetValuesFromIndex(0, paramArgs);
        }
    }

    public class BulkUpdate : BulkSql
    {
        public BulkUpdate(string table, Dictionary<string, BaseReader.FieldProperty> fieldMapping, string schemaType = null, string whereField = null)
        {
            string statement = null;
            foreach (var map in fieldMapping.Where(r => r.Value.Index >= 0))
            {
                statement = statement + @"[" + map.Value.Name + @"]=@" + map.Value.Index.ToString("000") + ", ";
            }

            // The WHERE clause is added only when a where field is named, with @@ standing for its
            // value.
            if (!string.IsNullOrEmpty(statement))
            {
                statement = statement.Substring(0, statement.Length - 2);
                CommandText = new StringBuilder(@"UPDATE [" + table + @"] SET " + statement);
                if (!string.IsNullOrEmpty(whereField))
                {
                    CommandText.Append(@" WHERE ([" + whereField + @"]=@@); ");
                }
                ExecText = new StringBuilder(CommandText.ToString());
            }
        }

        public void SetValues(string where, params string[] paramArgs)
        {
            for (int ix = 0; ix < paramArgs.Length; ix++)
            {
                ExecText = ExecText.Replace("@" + ix.ToString("000"), paramArgs[ix]);
            }
            if (!string.IsNullOrEmpty(where))
            {
                ExecText = ExecText.Replace("@@", where);
            }
        }
    }
}
