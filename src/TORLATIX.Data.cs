/*
 * Wraps an ADO.NET data reader so that columns can be read by position or by name, with database
 * nulls turned into null, and groups rows of values for a named table into a typed collection.
 * BaseReader keeps the reader, a name-to-field map and a field count in protected fields; here
 * only Dispose assigns the reader (to null) and nothing fills the map or count, so name lookups
 * only work once a derived reader sets them. DbDataTransferCollection stores items that each hold
 * an object array, alongside a list of field names and a transfer type.
 */
using TORLATIX.Core;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Transactions;

namespace TORLATIX.Data
{
    public class DataLib
    {
        public DataLib()
        {
        }
    }

    public abstract class BaseReader : IDisposable
    {
        public class FieldProperty
        {
            private string m_name;
            private string m_type;
            private int? m_length;
            /// <summary>
            /// Starts at -1, which is out of range, so a field whose index was never set makes
            /// every name lookup return null.
            /// </summary>
            private int m_index = -1;

            public FieldProperty() { }

            public string Name { get => m_name; set => m_name = value; }
            public string Type { get => m_type; set => m_type = value; }
            public int? Length { get => m_length; set => m_length = value; }
            public int Index { get => m_index; set => m_index = value; }
        }

        #region Member variables

        protected DataConnector m_connector;
        /// <summary>
        /// Name lookups upper-case the requested name first, so an entry keyed in another case is
        /// found only if the dictionary's comparer ignores case.
        /// </summary>
        protected Dictionary<string, FieldProperty> m_fields;
        protected string m_command;
        protected DbDataReader m_dataReader;
        /// <summary>
        /// Bounds the index in GetValue, GetValues, GetValue&lt;T&gt; and GetSpecial, while both
        /// indexers check against the reader's own FieldCount instead.
        /// </summary>
        protected int m_fieldCount;

        #endregion Member variables

        #region Properties

        public Dictionary<string, FieldProperty> Fields
        {
            get
            {
                return m_fields;
            }
        }

        #endregion Properties

        #region Constructors

        public BaseReader(DataConnector connector)
        {
            m_connector = connector;
        }

        #endregion Constructors

        #region IDisposable Members

        /// <summary>
        /// Closes the reader before disposing it and then clears the field, so a second call does
        /// nothing and later Read calls return false.
        /// </summary>
        public void Dispose()
        {
            if (m_dataReader != null)
            {
                if (!m_dataReader.IsClosed)
                {
                    m_dataReader.Close();
                }

                m_dataReader.Dispose();
            }
            m_dataReader = null;
        }

        #endregion IDisposable Members

        #region Public methods

        /// <summary>
        /// The base returns false with a null error, so a caller sees failure without an exception.
        /// </summary>
        public virtual bool Prepare(string table, string selectSql, out Exception error)
        {
            error = null;
            return false;
        }

        public virtual bool PrepareMapping(string table, string selectSql, Dictionary<string, FieldProperty> fields, out Exception error)
        {
            error = null;
            return false;
        }

        /// <summary>
        /// The index is checked against the live reader's FieldCount; an out-of-range index and a
        /// database null both give null.
        /// </summary>
        public virtual object this[int index]
        {
            get
            {
                object result = null;
                if (m_dataReader != null
                    &&
                    index >= 0
                    &&
                    index < m_dataReader.FieldCount)
                {
                    result = m_dataReader[index];

                    if (result == DBNull.Value)
                    {
                        result = null;
                    }
                }

                return result;
            }
        }

        /// <summary>
        /// The name goes straight to the reader, without the m_fields map or upper-casing, so the
        /// reader's own name matching applies.
        /// </summary>
        public virtual object this[string fieldName]
        {
            get
            {
                object result = null;
                if (m_dataReader != null
                    &&
                    !string.IsNullOrEmpty(fieldName))
                {
                    result = m_dataReader[fieldName];

                    if (result == DBNull.Value)
                    {
                        result = null;
                    }
                }

                return result;
            }
        }

        public virtual bool Read()
        {
            return m_dataReader != null ? m_dataReader.Read() : false;
        }

        /// <summary>
        /// Returns null both for a bad index and for a database null, so callers cannot tell the
        /// two apart.
        /// </summary>
        public object GetValue(int index)
        {
            if (m_dataReader != null
                &&
                index >= 0
                &&
                index < m_fieldCount)
            {
                var value = m_dataReader.GetValue(index);
                if (value != DBNull.Value)
                {
                    return value;
                }
            }

            return null;
        }

        public virtual object GetValue(string fieldName)
        {
            if (m_dataReader != null
                &&
                !string.IsNullOrEmpty(fieldName)
                &&
                m_fields.ContainsKey(fieldName.ToUpperInvariant()))
            {
                var index = m_fields[fieldName.ToUpperInvariant()].Index;
                if (index >= 0
                    &&
                    index < m_fieldCount)
                {
                    var value = m_dataReader.GetValue(index);
                    if (value != DBNull.Value)
                    {
                        return value;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Builds one string by walking the names in order. A known field adds its value's text, a
        /// name wrapped in single quotes adds the text between them, and any other name adds
        /// itself. Example: with ID mapped to a column holding 7, the names ID, '-' and X give
        /// "7-X". A database null adds nothing, because DBNull's text is empty.
        /// </summary>
        public string GetValues(string[] fields)
        {
            if (m_dataReader != null)
            {
                object result = null;
                foreach (var fieldName in fields)
                {
                    if (m_fields.ContainsKey(fieldName.ToUpperInvariant()))
                    {
                        var index = m_fields[fieldName.ToUpperInvariant()].Index;
                        if (index >= 0 && index < m_fieldCount)
                        {
                            result += m_dataReader.GetValue(index)?.ToString();
                        }
                    }
                    else if (fieldName.StartsWith("'") && fieldName.EndsWith("'"))
                    {
                        result += fieldName.Trim('\'');
                    }
                    else
                    {
                        result += fieldName;
                    }

                }

                // At this point result is null or a string, never DBNull, so this branch runs
                // whenever a reader exists; an empty array yields "" rather than null.
                if (result != DBNull.Value)
                {
                    return $"{result}";
                }
            }

            return null;
        }

        /// <summary>
        /// For any T other than Guid the raw value is cast directly. A boxed value type must match
        /// T exactly, so an Int64 column read as int fails the cast.
        /// </summary>
        public T GetValue<T>(string fieldName)
        {
            object result = null;
            if (m_dataReader != null
                &&
                !string.IsNullOrEmpty(fieldName)
                &&
                m_fields.ContainsKey(fieldName.ToUpperInvariant()))
            {
                var index = m_fields[fieldName.ToUpperInvariant()].Index;
                if (index >= 0 && index < m_fieldCount)
                {
                    // DBNull is replaced by null before the Guid conversion, so ToGuid receives
                    // null for an empty column.
                    result = m_dataReader.GetValue(index);
                    if (result == DBNull.Value)
                    {
                        result = null;
                    }

                    if (typeof(T) == typeof(Guid))
                    {
                        result = result.ToGuid();
                    }
                }
            }

            return (T)result;
        }

        /// <summary>
        /// Turns values that look like Guids into Guid. A Guid is returned as is, a byte array goes
        /// through the Guid byte constructor (which needs 16 bytes), and any other value whose text
        /// parses as a Guid is parsed. Anything else comes back unchanged.
        /// </summary>
        public object GetSpecial(string fieldName)
        {
            if (m_dataReader != null
                &&
                !string.IsNullOrEmpty(fieldName)
                &&
                m_fields.ContainsKey(fieldName.ToUpperInvariant()))
            {
                var index = m_fields[fieldName.ToUpperInvariant()].Index;
                if (index >= 0 && index < m_fieldCount)
                {
                    var result = m_dataReader.GetValue(index);
                    if (result != DBNull.Value)
                    {
                        var type = result.GetType();
                        if (type == typeof(Guid))
                        {
                            return (Guid)result;
                        }
                        else if (type == typeof(byte[]))
                        {
                            return new Guid((byte[])result);
                        }
                        else if (Guid.TryParse(result.ToString(), out var r))
                        {
                            return r;
                        }
                        else
                        {
                            return result;
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Counts by reading through every remaining row, so afterwards Read returns false and
        /// those rows can no longer be read.
        /// </summary>
        public int Count()
        {
            var count = 0;
            if (m_dataReader != null)
            {
                while (m_dataReader.Read())
                {
                    count++;
                }
            }

            return count;
        }

        #endregion Public methods

        #region Internal properties

        /// <summary>
        /// Only this assembly can set the command text; others can only read it.
        /// </summary>
        public string Command
        {
            get
            {
                return m_command;
            }
            internal set
            {
                m_command = value;
            }
        }

        #endregion Internal properties
    }

    /// <summary>
    /// Class for importing data for a specific table
    /// </summary>
    public class DbDataTransferCollection : List<DbDataTransferCollection.DbDataTransferItem>
    {
        #region Constructors

        /// <summary>
        /// The transfer type defaults to Unknown when none is given, and the table name is fixed
        /// after construction.
        /// </summary>
        public DbDataTransferCollection(string tableName, DbDataTransferType transferType = DbDataTransferType.Unknown)
        {
            TableName = tableName;
            TransferType = transferType;
        }

        #endregion Constructors

        #region Public methods

        /// <summary>
        /// ToList enumerates the sequence once, so later changes to the source do not reach
        /// FieldNames; until this is called, FieldNames is null.
        /// </summary>
        public void SetFields(IEnumerable<string> fieldNames)
        {
            FieldNames = fieldNames.ToList();
        }

        #endregion Public methods

        #region Properties

        internal List<string> FieldNames
        {
            get;
            private set;
        }

        internal string TableName
        {
            get;
            private set;
        }

        public DbDataTransferType TransferType
        {
            get;
            private set;
        }

        #endregion Properties

        #region Help classes

        public class DbDataTransferItem
        {
            #region Member variables

            private object[] m_values;

            #endregion Member variables

            #region Properties

            /// <summary>
            /// Settable per item and separate from the collection's TransferType; nothing here
            /// keeps the two in step.
            /// </summary>
            public DbDataTransferType TransferType { get; set; }

            #endregion Properties

            #region Constructors

            public DbDataTransferItem(object[] values)
            {
                // The array is kept by reference, and GetValues returns that same array, so
                // changes made by a caller show up in the item.
                m_values = values;
            }

            #endregion Constructors

            #region Public methods

            public object[] GetValues()
            {
                return m_values;
            }

            #endregion Public methods
        }

        #endregion Help classes
    }
}
