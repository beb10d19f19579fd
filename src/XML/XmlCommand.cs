/*
 * Command type for the XML data source with no command behaviour of its own: most members throw
 * NotSupportedException, and the rest return fixed values or null. Members declared with new
 * (Connection, Transaction, Parameters, CreateParameter, ExecuteReader) apply only when the caller
 * holds an XmlCommand reference. Through a DbCommand reference, the base members call the
 * protected overrides instead, and these throw or return null.
 */
using System;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;

namespace TORLATIX.Data.XML
{
    /// <summary>
    /// XML Database command executor
    /// </summary>
    public class XmlCommand : DbCommand
    {
        /// <summary>
        /// Constructor
        /// </summary>
        public XmlCommand() : base()
        {
            
        }

        /// <summary>
        ///  在发生超时错误前查找执行命令并生成错误之间的等待时间。
        /// </summary>
        public override int CommandTimeout
        {
            // Always reports 0 and ignores assignments, so no timeout can be set.
            get
            {
                return 0;
            }

            set
            {
            }
        }

        /// <summary>
        /// Null, so Parameters returns null through both the base property and the new one.
        /// </summary>
        protected override DbParameterCollection DbParameterCollection
        {
            get
            {
                return null;
            }
        }

        /// <summary>
        /// 指示命令对象是否在设计时间可见。
        /// </summary>
        public override bool DesignTimeVisible
        {
            // Always false; assignments are ignored.
            get
            {
                return false;
            }

            set
            {
            }
        }

        protected override DbTransaction DbTransaction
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
        /// Hides the base property. Both versions throw, so a transaction can never be attached to
        /// this command.
        /// </summary>
        public new DbTransaction Transaction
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

        public override void Cancel()
        {
            throw new NotSupportedException();
        }

        public override void Prepare()
        {
            throw new NotSupportedException();
        }

        // Properties...
        public override String CommandText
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

        public override CommandType CommandType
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

        public new DbConnection Connection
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

        protected override DbConnection DbConnection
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
        /// Passes through base.Parameters, which reads the null DbParameterCollection above.
        /// </summary>
        public new DbParameterCollection Parameters
        {
            get
            {
                return base.Parameters;
            }
        }

        public override UpdateRowSource UpdatedRowSource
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

        protected override DbParameter CreateDbParameter()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null through an XmlCommand reference, whereas DbCommand.CreateParameter calls
        /// CreateDbParameter and throws.
        /// </summary>
        public new DbParameter CreateParameter()
        {
            return null;
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            throw new NotSupportedException();
        }

        public override int ExecuteNonQuery()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns null without running anything. Called through DbCommand, ExecuteReader ends in
        /// ExecuteDbDataReader and throws instead.
        /// </summary>
        public new XmlDataReader ExecuteReader()
        {
            return null;
        }

        public new XmlDataReader ExecuteReader(CommandBehavior behavior)
        {
            return null;
        }

        public override object ExecuteScalar()
        {
            throw new NotSupportedException();
        }
    }
}
