// Stand-in for Oracle.DataAccess.Client (the Oracle client), which is not on this machine, nor is
// an Oracle server. Only the members that src/ calls; the connection string builder works, and
// whatever needs the client throws NotSupportedException.
using System.Data.Common;
using Stubs;

namespace Oracle.DataAccess.Client
{
    public class OracleConnection : Connection
    {
        public OracleConnection(string connectionString) : base("The Oracle client", connectionString)
        {
        }

        /// <summary>
        /// Always throws in this stub; ODP.NET gives the host name of the connected server.
        /// </summary>
        public string HostName => throw Missing();
        public new OracleCommand CreateCommand() => new OracleCommand { Connection = this };
        protected override DbCommand CreateDbCommand() => CreateCommand();
    }

    /// <summary>
    /// Writes the settings that src/ sets into the connection string.
    /// </summary>
    public class OracleConnectionStringBuilder : DbConnectionStringBuilder
    {
        public string DataSource { set => this["Data Source"] = value; }
        public string UserID { set => this["User Id"] = value; }
        public string Password { set => this["Password"] = value; }
        public bool PersistSecurityInfo { set => this["Persist Security Info"] = value; }
        public string DBAPrivilege { set => this["DBA Privilege"] = value; }
        public int ConnectionTimeout { set => this["Connection Timeout"] = value; }
        public bool Pooling { set => this["Pooling"] = value; }
    }

    public enum OracleDbType
    {
        Blob,
        Char,
        Date,
        Decimal,
        Int32,
        Int64,
        NVarchar2,
        Raw
    }

    public class OracleCommand : Command
    {
        public OracleCommand() : base("The Oracle client", new ParameterList())
        {
        }

        public OracleCommand(string commandText, OracleConnection connection) : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public bool BindByName { get; set; }
        public new OracleDataReader ExecuteReader() => throw Missing();
    }

    public class OracleParameter : Parameter
    {
        public OracleParameter(string parameterName, object value)
        {
            ParameterName = parameterName;
            Value = value;
        }

        /// <summary>
        /// The OracleDbType is ignored here, unlike ODP.NET, which sets the parameter's
        /// OracleDbType from it.
        /// </summary>
        public OracleParameter(string parameterName, OracleDbType dbType)
        {
            ParameterName = parameterName;
        }
    }

    public abstract class OracleDataReader : DbDataReader
    {
    }

    public class OracleDataAdapter : DbDataAdapter
    {
        public OracleDataAdapter()
        {
        }

        public OracleDataAdapter(OracleCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }

    public class OracleCommandBuilder : CommandBuilder
    {
        public OracleCommandBuilder(OracleDataAdapter adapter) : base(":", adapter)
        {
        }
    }
}
