/*
 * Parameter type for the XML source. Direction, source version and null mapping report fixed
 * values and ignore assignments, while name, type, size, value, nullability and source column all
 * throw NotSupportedException, so an instance can carry no data.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace TORLATIX.Data.XML
{
    /// <summary>
    /// XML Database Parameter
    /// </summary>
    public class XmlParameter : DbParameter
    {
        public XmlParameter() : base()
        {

        }

        /// <summary>
        /// Bit value to set whether source column is nullable
        /// </summary>
        public override bool SourceColumnNullMapping
        {
            get
            {
                return false;
            }

            set
            {
            }
        }

        /// <summary>
        /// Source version
        /// </summary>
        public override DataRowVersion SourceVersion
        {
            get
            {
                return DataRowVersion.Default;
            }

            set
            {
            }
        }

        /// <summary>
        /// Reset the value of DbType to default value.
        /// </summary>
        public override void ResetDbType()
        {
            // Nothing to reset, since DbType can be neither read nor set.
            return;
        }

        /// <summary>
        /// Both arguments are ignored, so the instance behaves exactly like one made by the
        /// parameterless constructor.
        /// </summary>
        public XmlParameter(string name, SqlDbType dataType)
        {            
        }

        public override DbType DbType
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public override System.Data.ParameterDirection Direction
        {
            get
            {
                // Always Input; assignments are dropped without error.
                return ParameterDirection.Input;
            }

            set
            {
            }
        }

        public override bool IsNullable
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public override string ParameterName
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public override int Size
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public override string SourceColumn
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Throws on both get and set, so no value can be bound through this type.
        /// </summary>
        public override object Value
        {
            get
            {
                throw new NotSupportedException();
            }

            set
            {
                throw new NotSupportedException();
            }
        }
    }
}
