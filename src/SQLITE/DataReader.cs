using System;
using System.Data;
using System.Linq;
using System.Collections.Generic;
using System.Data.SQLite;

namespace TORLATIX
{
  namespace Data
  {
    namespace SQLITE
    {
      /// <summary>
      /// 
      /// Provides the functionality for the sequential
      /// reading (iterating) access to a table or to a sql selection.
      /// 
      /// Iterates in form
      /// while(read())
      ///   {
      ///      test value
      ///   }
      /// </summary>
      public class DataReader : BaseReader
      {
        /// <summary>
        /// Crate new instance of DataReader reader.
        /// </summary>
        /// <param name="connector">Data connector, which may be used for iterating reader.</param>
        public DataReader(DataConnector connector)
          : base(connector)
        { }

        // *************************************
        // : PREPARE METHODS
        // *************************************
        /// <summary>
        /// Prepare reader to iterating a table or a selection defined in filter.
        /// </summary>
        /// <param name="table">Table name or null</param>
        /// <param name="selectSql">Select string to prepare</param>
        /// <param name="error">Occured error</param>
        /// <returns>TRUE or FALSE</returns>
        public override bool Prepare(string table, string selectSql, out Exception error)
        {
          // Tracks whether this call opened the connection. Such a connection is closed with the
          // reader, or in the finally block when the prepare fails.
          bool connectLocaly = false;
          error = null;
          try
          {
            if (m_connector.Connection.State != ConnectionState.Open)
            {
              m_connector.Open();
              connectLocaly = true;
            }

            // With no select string the whole table is read; the {0} placeholder receives the
            // quoted table name.
            if (string.IsNullOrEmpty(selectSql))
            { selectSql = "SELECT * FROM {0}"; }
            SQLiteCommand command = (SQLiteCommand)m_connector.Connection.CreateCommand();
            // The table name is wrapped in double quotes with embedded quotes doubled, so a name
            // such as my"tab becomes "my""tab". Without a table, selectSql is used as given and
            // must contain no {0}.
            if (!string.IsNullOrEmpty(table))
            { m_command = string.Format(selectSql, "\"" + table.Replace("\"", "\"\"") + "\""); }
            else
            { m_command = selectSql; }

            command.CommandType = CommandType.Text;
            command.CommandText = m_command;
            // If this call opened the connection, closing the reader closes it again.
            m_dataReader = command.ExecuteReader(connectLocaly ? CommandBehavior.CloseConnection : CommandBehavior.Default);

            return true;
          }
          catch (Exception e)
          {
            // On failure the reader state is reset, so a later read finds no command, no reader
            // and zero fields.
            error = e;
            m_command = null;
            m_dataReader = null;
            m_fieldCount = 0;
          }
          finally
          {
            if (connectLocaly && m_dataReader == null) { m_connector.Close(); }
          }
          return false;
        }


        /// <summary>
        /// Prepare reader to iterating a table of a selection defined in filter,
        /// mapping SQL fields to LOGICAL fields.
        /// 
        /// If the mapping is empty, the reader creates a new LOGICAL field for every SQL field.
        /// If the mapping is not empty and a SQL field is not in it, the field is added with index -2 (not mapped).
        /// </summary>
        /// <param name="table">Table name. Can bee null.</param>
        /// <param name="selectSql">Select string to prepare. If null use a default select: "SELECT * FROM table"</param>
        /// <param name="fields">Map for SQL fields/props to LOGICAL fields</param>
        /// <returns>Result of prepare</returns>
        public override bool PrepareMapping(string table, string selectSql, Dictionary<string, BaseReader.FieldProperty> fields, out Exception error)
        {
          // The caller's dictionary is filled in place and kept by the reader, so the caller sees
          // the indexes assigned here.
          m_fields = fields;
          // An empty map means every SQL column becomes a logical field; a non-empty map means
          // columns it lacks are marked not mapped.
          bool addNew = (fields.Count() <= 0);
          bool connectLocaly = false;
          error = null;
          try
          {
            if (m_connector.Connection.State != ConnectionState.Open)
            {
              m_connector.Open();
              connectLocaly = true;
            }

            if (string.IsNullOrEmpty(selectSql))
            { selectSql = "SELECT * FROM {0}"; }
            SQLiteCommand command = (SQLiteCommand)m_connector.Connection.CreateCommand();
            if (!string.IsNullOrEmpty(table))
            { m_command = string.Format(selectSql, "\"" + table.Replace("\"", "\"\"") + "\""); }
            else
            { m_command = selectSql; }

            command.CommandType = CommandType.Text;
            command.CommandText = m_command;
            m_dataReader = command.ExecuteReader(connectLocaly ? CommandBehavior.CloseConnection : CommandBehavior.Default);
            m_fieldCount = m_dataReader.FieldCount;

            // -----------------
            // Prepare SQL fields to predefined dictionary of fields
            string name;
            for (int i = 0; i < m_fieldCount; i++)
            {
              name = m_dataReader.GetName(i);
              // Keys are compared in upper case, so the caller's keys must already be upper case
              // to match. A column named id matches the key ID.
              if (fields.ContainsKey(name.ToUpperInvariant()))
              { fields[name.ToUpperInvariant()].Index = i; }// Fields contains a LOGICAL definition Name => Index mapping
              else if (addNew)
              { // Fields hasn't got any mapping                
                // If a query returns two columns whose names differ only in case, the second Add
                // throws on the duplicate key and the prepare fails.
                fields.Add(name.ToUpperInvariant(), new FieldProperty()
                {
                  Name = name,
                  Type = null,// We can't retrieve SQL base type
                  Length = null,
                  Index = i
                });
              }
              else
              { // Fields has even some fields(not empty), but hasn't the field for the SQL field
                // mark it with a negative index for notmapped fields (-2)
                fields.Add(name.ToUpperInvariant(), new FieldProperty()
                {
                  Name = name,
                  Type = null,// We can't retrieve SQL base type
                  Length = null,
                  Index = -2
                });
              }

            }
            return true;
          }
          catch (Exception e)
          {
            error = e;
            m_command = null;
            m_dataReader = null;
            m_fieldCount = 0;
          }
          finally
          {
            if (connectLocaly && m_dataReader == null) { m_connector.Close(); }
          }
          return false;
        }

        /// <summary>
        /// Convert a value read from the database to the type expected for a column type.
        /// </summary>
        /// <param name="value">Value read from the database</param>
        /// <param name="vxType">Column type name</param>
        /// <returns>Converted value, or null for DBNull</returns>
        public static object CastValueForColumn(object value, string vxType)
        {
          // DBNull always becomes null, whatever the column type.
          if (value is DBNull)
          { return null; }

          // Only the listed source types are converted; any other value type passes through
          // unchanged.
          switch (vxType)
          {
            case "SORT_TYPE":
            case "INT":
            case "INT32":
              if (value is short)
              { return (int)(short)value; }
              if (value is byte)
              { return (int)(byte)value; }
              // The narrowing casts are unchecked by default, so a long above int.MaxValue wraps.
              // For example, 4294967297 becomes 1.
              if (value is long)
              { return (int)(long)value; }
              // The decimal to int cast truncates toward zero, so 2.9m becomes 2 and -2.9m becomes
              // -2.
              if (value is decimal)
              { return (int)(decimal)value; }
              break;

            case "BIGINT":
            case "INT64":
            case "LONG":
              if (value is int)
              { return (long)(int)value; }
              if (value is short)
              { return (long)(short)value; }
              if (value is byte)
              { return (long)(byte)value; }
              if (value is decimal)
              { return (long)(decimal)value; }
              break;

            case "DECIMAL_TYPE":
            case "SYS_TYPE":
            case "FLOAT":
            case "DECIMAL":
              // Double and decimal values are narrowed to float, so precision beyond about seven
              // significant digits is lost.
              if (value is double)
              { return (float)(double)value; }
              if (value is decimal)
              { return (float)(decimal)value; }
              break;

            case "CODE_TYPE":
            case "BITMASK_TYPE":
            case "SHAPE_TYPE":
            case "NVARCHAR":
            case "NTEXT":
            case "CHAR":
              // GUIDs are turned into their string form for text columns, and other values are
              // left as read.
              if (value is Guid)
              { return ((Guid)value).ToString(); }
              break;

            case "REC_GUID":
            case "GUID":
            case "SONAR_TYPE":
            case "SMALLDATETIME":
            case "VARBINARY":
            case "BIT":
            default:
              break;
          }
          return value;
        }

      }
    }
  }
}
