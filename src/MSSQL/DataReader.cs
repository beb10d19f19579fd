/*
 * Opens a SQL Server data reader over a table or a query on the connector's connection. Both
 * methods fill in a default query, substitute the bracket-quoted table name for {0} and execute
 * the command. They report failure through error and a false result, with the command, reader and
 * field count cleared. PrepareMapping also matches the result columns against a caller-supplied
 * dictionary keyed by upper-case names and records each column's ordinal.
 */
using TORLATIX.Core;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace TORLATIX.Data.MSSQL
{
    public class DataReader : BaseReader
    {
        /*
         * ---    
         * ctors        
         * ---        
         */
        public DataReader(DataConnector connector) : base(connector) { }

        /// <summary>
        /// Eingabeparameter: Tabellenname oder SQL-Abfrage.
        /// </summary>
        /// <param name="selectSql">
        /// Falls nicht null, wird als SQL-Abfrage aufgefasst. {0} wird ersetzt mit Tabellenname.
        /// </param>
        /// <param name="table">
        /// 1. Falls selectSql == null -> Tabellenname.
        /// 2. Falls selectSql != null -> Optional.
        /// </param>
        public override bool Prepare(string table, string selectSql, out Exception error)
        {
            bool closeConnection = false;
            error = null;
            try
            {
                // A connection this call opened is closed with the reader, or in finally when the
                // prepare fails. A connection the caller opened stays open.
                if (m_connector.Connection.State != ConnectionState.Open)
                {
                    m_connector.Open();
                    closeConnection = true;
                }
                if (String.IsNullOrEmpty(selectSql))
                {
                    // An empty query falls back to selecting every column of the {0} table.
                    selectSql = "SELECT * FROM {0}";
                }
                SqlCommand cmd = (SqlCommand)m_connector.Connection.CreateCommand();
                if (!String.IsNullOrEmpty(table))
                {
                    // Closing brackets are doubled before quoting, so table "a]b" makes "SELECT *
                    // FROM [a]]b]". A query holding other format items makes String.Format throw
                    // into the catch.
                    m_command = String.Format(selectSql, String.Format("[{0}]", table.Replace("]", "]]")));
                }
                else
                {
                    m_command = selectSql;
                }
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = m_command;
                m_dataReader = cmd.ExecuteReader(closeConnection ? CommandBehavior.CloseConnection : CommandBehavior.Default);
                return true;
            }
            catch (Exception exc)
            {
                error = exc;
                m_command = null;
                m_dataReader = null;
                m_fieldCount = 0;
            }
            finally
            {
                // m_dataReader is null here only when the prepare failed, since the catch clears
                // it and a successful ExecuteReader sets it.
                if (closeConnection && m_dataReader == null)
                {
                    m_connector.Close();
                }
            }
            return false;
        }

        public override bool PrepareMapping(string table, string selectSql, Dictionary<string, BaseReader.FieldProperty> fields, out Exception error)
        {
            // Kept in m_fields, so the Index values set below are visible through that field.
            // fields must not be null: Count runs before the try, so a null throws to the caller
            // instead of landing in error.
            m_fields = fields;
            // This flag is fixed before the loop, so once the first column is added to an empty
            // dictionary, every later column is still added with its ordinal.
            bool unknownFields = (fields.Count() <= 0);
            bool closeConnection = false;
            error = null;
            try
            {
                if (m_connector.Connection.State != ConnectionState.Open)
                {
                    m_connector.Open();
                    closeConnection = true;
                }
                if (String.IsNullOrEmpty(selectSql))
                {
                    selectSql = "SELECT * FROM {0}";
                }
                SqlCommand cmd = (SqlCommand)m_connector.Connection.CreateCommand();
                if (!String.IsNullOrEmpty(table))
                {
                    m_command = String.Format(selectSql, String.Format("[{0}]", table.Replace("]", "]]")));
                }
                else
                {
                    m_command = selectSql;
                }
                cmd.CommandType = CommandType.Text;
                cmd.CommandText = m_command;
                m_dataReader = cmd.ExecuteReader(closeConnection ? CommandBehavior.CloseConnection : CommandBehavior.Default);
                m_fieldCount = m_dataReader.FieldCount;
                string name;
                for (int ix = 0; ix < m_fieldCount; ix++)
                {
                    name = m_dataReader.GetName(ix);
                    // Keys are upper-case column names. A matched entry gets its ordinal; for
                    // example, column "Qty" at ordinal 2 sets fields["QTY"].Index to 2.
                    if (fields.ContainsKey(name.ToUpperInvariant()))
                    {
                        fields[name.ToUpperInvariant()].Index = ix;
                    }
                    else if (unknownFields)
                    {
                        fields.Add(name.ToUpperInvariant(), new BaseReader.FieldProperty()
                        {
                            Name = name,
                            Type = null,
                            Length = null,
                            Index = ix,
                        });
                    }
                    else
                    {
                        // When specific fields were requested, extra columns are still added but
                        // marked with Index -2. Two columns whose names differ only by case make
                        // Add throw, which returns false.
                        fields.Add(name.ToUpperInvariant(), new BaseReader.FieldProperty()
                        {
                            Name = name,
                            Type = null,
                            Length = null,
                            Index = -2,
                        }); 
                    }
                }
                return true;
            }
            catch (Exception exc)
            {
                error = exc;
                m_command = null;
                m_dataReader = null;
                m_fieldCount = 0;
            }
            finally
            {
                if (closeConnection && m_dataReader == null)
                {
                    m_connector.Close();
                }
            }
            return false;
        }
    }
}
