/*
 * Opens a forward-only data reader on a SQL Server Compact query for the base reader to consume.
 * Prepare only runs the query, while PrepareMapping also records in the caller's field map which
 * result ordinal each field comes from. When either method opens the connection itself, the reader
 * is opened with CloseConnection, so closing the reader also closes that connection; if preparing
 * fails, the finally block closes it instead.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlServerCe;
using System.Linq;

namespace TORLATIX.Data.SQLCE
{
	public class DataReader : BaseReader
	{
		#region Constructors

		/// <summary>
		/// A local database reader constructor
		/// </summary>
		/// <param name="connector">database connector</param>
		public DataReader(DataConnector connector)
			: base(connector)
		{
			// do nothing
		}

		#endregion

		#region Methods

		/// <summary>
		/// Prepares data reader for import (regular SQL)
		/// </summary>
		/// <param name="selectSql">select SQL</param>
		/// <param name="error">error details</param>
		/// <returns>true if ok, false if not</returns>
		public override bool Prepare(string table, string selectSql, out Exception error)
		{
			bool justOpened = false;
			error = null;

			try 
			{
				if (m_connector.Connection.State != System.Data.ConnectionState.Open)
				{
					m_connector.Open();
					justOpened = true;
				}
				// An empty query defaults to selecting all columns; the table name fills {0} in
				// brackets, so Orders becomes SELECT * FROM [Orders].
				if (string.IsNullOrEmpty(selectSql))
				{
					selectSql = "SELECT * FROM {0}";
				}

				// command of database
				SqlCeCommand cmd = (SqlCeCommand)m_connector.Connection.CreateCommand();

				if (!string.IsNullOrEmpty(table))
				{
					m_command = string.Format(selectSql, "[" + table + "]");
				}
				else
				{
					// Without a table, selectSql is used as given, and any {0} placeholder in it
					// is left unfilled.
					m_command = selectSql;
				}

				cmd.CommandType = CommandType.Text;
				cmd.CommandText = m_command;
				// CloseConnection is used only when this call opened the connection, so a
				// connection the caller already had open stays open after the reader closes.
				m_dataReader = cmd.ExecuteReader(justOpened ? CommandBehavior.CloseConnection : CommandBehavior.Default);
				return true;
			}
			catch (Exception ex)
			{
				error = ex;
				m_command = null;
				m_dataReader = null;
				m_fieldCount = 0;
			}
			finally
			{
				// A connection opened here is closed with the reader, or here when the prepare
				// fails.
				if (justOpened && m_dataReader == null)
				{
					m_connector.Close();
				}
			}
			return false;
		}

		public override bool PrepareMapping(string table, string selectSql, Dictionary<string, FieldProperty> fields, out Exception error)
		{
			m_fields = fields;
			// An empty map means every result column is taken. Otherwise columns missing from the
			// map are added with Index -2, which the command builders leave out.
			bool allFields = fields.Count() <= 0;
			bool justOpened = false;
			error = null;

			try
			{
				// connection open
				if (m_connector.Connection.State != System.Data.ConnectionState.Open)
				{
					m_connector.Open();
					justOpened = true;
				}
				if (string.IsNullOrEmpty(selectSql))
				{
					selectSql = "SELECT * FROM {0}";
				}

				// command of database
				SqlCeCommand cmd = (SqlCeCommand)m_connector.Connection.CreateCommand();

				if (!string.IsNullOrEmpty(table))
				{
					m_command = string.Format(selectSql, "[" + table + "]");
				}
				else
				{
					m_command = selectSql;
				}

				cmd.CommandType = CommandType.Text;
				cmd.CommandText = m_command;
				m_dataReader = cmd.ExecuteReader(justOpened ? CommandBehavior.CloseConnection : CommandBehavior.Default);
				m_fieldCount = m_dataReader.FieldCount;
				for (int i = 0; i < m_fieldCount; i++)
				{
					string name = m_dataReader.GetName(i);
					// Lookups use the upper-cased column name, so the map's keys must be
					// upper-case to match. A matched field receives the column's ordinal as its
					// Index.
					if (fields.ContainsKey(name.ToUpperInvariant()))
					{
						fields[name.ToUpperInvariant()].Index = i;
					}
					else
					{
						if (allFields)
						{
							fields.Add(name.ToUpperInvariant(), new FieldProperty { Name = name, Type = null, Length = null, Index = i });
						}
						else
						{
							fields.Add(name.ToUpperInvariant(), new FieldProperty { Name = name, Type = null, Length = null, Index = -2 });
						}
					}
				}
				return true;
			}
			catch (Exception ex)
			{
				error = ex;
				m_command = null;
				m_dataReader = null;
				m_fieldCount = 0;
			}
			finally
			{
				if (justOpened && m_dataReader == null)
				{
					m_connector.Close();
				}
			}
			return false;
		}
		#endregion
	}
}
