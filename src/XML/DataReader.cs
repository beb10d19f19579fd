using System.Collections.Generic;
using System.Data;
using System.Linq;
using System;
using TORLATIX.Core;
using TORLATIX.Data;

namespace TORLATIX.Data.XML
{
    /// <summary>
    /// Reader for the XML database that runs a select command and maps its columns to field
    /// definitions.
    /// </summary>
    public class DataReader : BaseReader
    {
		#region Constructor

		public DataReader(DataConnector connector) 
			: base(connector)
		{
		}
		#endregion


		#region Public Methods

		/// <summary> Prepare possibly a multi table sql to fulfill the list request, or query command. </summary>
		/// <param name="table">	 The target table.  </param>
		/// <param name="selectSql"> The command to execute. (Can be NULL to use "SELECT * FROM [TABLE]".
		/// 						 Can contain the wildcard {0} which will be replaced by the 
		/// 						 given target table.
		/// 						 The command must read all table columns since the 
		/// 						 reader will verify the target fields from the column names. )   </param>
		/// <param name="error">	 [out] The error while fail.   </param>
		/// <returns>  true if it succeeds, false if it fails.  </returns>
		public override bool Prepare(string table, string selectSql, out Exception error)
		{
			bool CloseAtEnd = false;
			error = null;
			try
			{
				// A connection opened here is closed with the reader, or in finally when the
				// prepare fails.
				if (m_connector.Connection.State != ConnectionState.Open)
				{
					m_connector.Open();
					CloseAtEnd = true;
				}

				if (string.IsNullOrEmpty(selectSql))
					selectSql = "SELECT * FROM {0}";

                XmlCommand command = (XmlCommand)m_connector.Connection.CreateCommand();
				if (!string.IsNullOrEmpty(table))
					m_command = String.Format(selectSql, "\"" + table + "\"");
				else
					m_command = selectSql;

				command.CommandType = CommandType.Text;
				command.CommandText = m_command;

                m_dataReader = command.ExecuteReader(CloseAtEnd ? CommandBehavior.CloseConnection : CommandBehavior.Default);
				return true;
			}
			catch (Exception x)
			{
				error = x;
				m_command = null;
				m_dataReader = null;
				m_fieldCount = 0;
			}
			finally
			{
				if (CloseAtEnd && m_dataReader == null)
					m_connector.Close();
			}
			return false;
		}

		/// <summary> Prepare possibly a multi table sql to fulfill the list request, or query command with  </summary>
		/// <param name="table">	 The target table.  </param>
		/// <param name="selectSql"> The command to execute with read all fields.   </param>
		/// <param name="fields">	 The fields to map.  </param>
		/// <param name="error">	 [out] The error while fail.   </param>
		/// <returns>  true if it succeeds, false if it fails.  </returns>
		public override bool PrepareMapping(string table, string selectSql, Dictionary<string, FieldProperty> fields, out Exception error)
		{
			m_fields = fields;
			// An empty mapping means every column read is added as a usable field.
			bool addMatching = (fields.Count() <= 0);
			bool CloseAtEnd = false;
			error = null;
			try
			{
				if (m_connector.Connection.State != ConnectionState.Open)
				{
					m_connector.Open();
					CloseAtEnd = true;
				}

				if (string.IsNullOrEmpty(selectSql))
					selectSql = "SELECT * FROM {0}";

                XmlCommand command = (XmlCommand)m_connector.Connection.CreateCommand();
				if (!string.IsNullOrEmpty(table))
					m_command = String.Format(selectSql, "\"" + table + "\"");
				else
					m_command = selectSql;

				command.CommandType = CommandType.Text;
				command.CommandText = m_command;

                m_dataReader = command.ExecuteReader(CloseAtEnd ? CommandBehavior.CloseConnection : CommandBehavior.Default);
				m_fieldCount = m_dataReader.FieldCount;
				string fieldName;
				for (int iFieldIdx = 0; iFieldIdx < m_fieldCount; iFieldIdx++)
				{
					fieldName = m_dataReader.GetName(iFieldIdx);
					// Keys are compared in upper case, so the mapping dictionary must use
					// upper-case keys.
					if (fields.ContainsKey(fieldName.ToUpperInvariant()))
					{
						fields[fieldName.ToUpperInvariant()].Index = iFieldIdx;
					}
					else if (addMatching)
					{
						fields.Add(fieldName.ToUpperInvariant(), new FieldProperty() { Name = fieldName, Type = null, Length = null, Index = iFieldIdx });
					}
					else
					{
						// Columns not requested are recorded with Index -2 so the insert and
						// update builders skip them.
						fields.Add(fieldName.ToUpperInvariant(), new FieldProperty() { Name = fieldName, Type = null, Length = null, Index = -2 });
					}
				}
				return true;
			}
			catch (Exception x)
			{
				error = x;
				m_command = null;
				m_dataReader = null;
				m_fieldCount = 0;
			}
			finally
			{
				if (CloseAtEnd && m_dataReader == null)
					m_connector.Close();
			}
			return false;
		}
		#endregion
	}
} // TORLATIX.Data.XML
