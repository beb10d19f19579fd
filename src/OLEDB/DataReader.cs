/*
 * Opens a table or query on the connector's OLE DB connection and keeps the live reader for the
 * base reader. Prepare only runs the query, while PrepareMapping also matches each result column,
 * by upper-cased name, against the caller's field map and records its position. When either method
 * has to open the connection itself, the reader takes ownership of it and closes it when the
 * reader closes, and a failed prepare closes it at once.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Linq;

namespace TORLATIX.Data.OLEDB
{
    public class DataReader
        : BaseReader
    {
        public DataReader(DataConnector connector)
            : base(connector)
        {

        }

        /// <summary>
        /// selectSql is a format string whose {0} receives the bracketed table name; an empty one
        /// becomes "SELECT * FROM {0}", so table "Parts" gives "SELECT * FROM [Parts]". Returns
        /// false with the exception in error on failure.
        /// </summary>
        public override bool Prepare(string table, string selectSql, out Exception error)
        {
            bool shouldClose = false;
            error = null;

            try
            {
                if (m_connector.Connection.State != ConnectionState.Open)
                {
                    m_connector.Open();
                    // Marks this call as the owner of the connection it just opened.
                    shouldClose = true;
                }

                if (string.IsNullOrEmpty(selectSql))
                {
                    selectSql = "SELECT * FROM {0}";
                }
                OleDbCommand command = (OleDbCommand)m_connector.Connection.CreateCommand();
                if (!string.IsNullOrEmpty(table))
                {
                    // Because string.Format is applied whenever a table is given, any literal
                    // braces in selectSql must be doubled.
                    m_command = string.Format(selectSql, "[" + table + "]");
                }
                else
                {
                    m_command = selectSql;
                }
                command.CommandType = CommandType.Text;
                command.CommandText = m_command;
                m_dataReader = command.ExecuteReader(shouldClose ? CommandBehavior.CloseConnection : CommandBehavior.Default);

                return true;
            }
            catch (Exception exc)
            {
                // A failure clears the command, reader and field count, so nothing half-prepared
                // stays visible.
                error = exc;
                m_command = null;
                m_dataReader = null;
                m_fieldCount = 0;
            }
            finally
            {
                // When this call opened the connection, it is closed with the reader, or here
                // when the prepare fails.
                if (shouldClose && m_dataReader == null)
                {
                    m_connector.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// The caller's dictionary is kept and changed in place. Keys must be upper-case column
        /// names. A known column gets its ordinal. An unknown column is added with its ordinal when
        /// the map starts empty, or with Index -2 otherwise, so the insert and update builders skip
        /// it. For example, map {ID, NAME} against columns Id, Name, Extra gives ID=0, NAME=1,
        /// EXTRA=-2.
        /// </summary>
        public override bool PrepareMapping(string table, string selectSql, Dictionary<string, FieldProperty> fields, out Exception error)
        {
            m_fields = fields;
            // Fixed before the loop adds entries, so deduction mode stays the same for every
            // column.
            bool deduceMappingFieldsFromDataSource = fields.Count() <= 0;
            bool shouldClose = false;
            error = null;

            try
            {
                if (m_connector.Connection.State != ConnectionState.Open)
                {
                    m_connector.Open();
                    shouldClose = true;
                }

                if (string.IsNullOrEmpty(selectSql))
                {
                    selectSql = "SELECT * FROM {0}";
                }
                OleDbCommand command = (OleDbCommand)m_connector.Connection.CreateCommand();
                if (!string.IsNullOrEmpty(table))
                {
                    m_command = string.Format(selectSql, "[" + table + "]");
                }
                else
                {
                    m_command = selectSql;
                }
                command.CommandType = CommandType.Text;
                command.CommandText = m_command;
                m_dataReader = command.ExecuteReader(shouldClose ? CommandBehavior.CloseConnection : CommandBehavior.Default);
                m_fieldCount = m_dataReader.FieldCount;

                string columnName;
                for (int i = 0; i < m_fieldCount; i++)
                {
                    columnName = m_dataReader.GetName(i);
                    // Upper-casing makes names that differ only in case share one key; a later
                    // duplicate only overwrites the earlier Index.
                    if (fields.ContainsKey(columnName.ToUpperInvariant()))
                    {
                        fields[columnName.ToUpperInvariant()].Index = i;
                    }
                    else if (deduceMappingFieldsFromDataSource)
                    {
                        fields.Add(columnName.ToUpperInvariant(), new FieldProperty
                        {
                            Name = columnName,
                            Type = null,
                            Length = null,
                            Index = i
                        });
                    }
                    else
                    {
                        fields.Add(columnName.ToUpperInvariant(), new FieldProperty
                        {
                            Name = columnName,
                            Type = null,
                            Length = null,
                            Index = -2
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
                if (shouldClose && m_dataReader == null)
                {
                    m_connector.Close();
                }
            }
            return false;
        }
    }
}
