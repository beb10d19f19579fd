// Stand-in for System.Data.SqlServerCe (SQL Server Compact 4.0), whose engine is not on this
// machine. Only the members that src/ calls; whatever needs the engine throws NotSupportedException.
using System;
using System.Data;
using System.Data.Common;
using Stubs;

namespace System.Data.SqlServerCe
{
    public class SqlCeConnection : Connection
    {
        public SqlCeConnection(string connectionString) : base("The SQL Server Compact engine", connectionString)
        {
        }

        public override DataTable GetSchema(string collectionName, string[] restrictionValues) => throw Missing();
        public new SqlCeCommand CreateCommand() => new SqlCeCommand { Connection = this };
        protected override DbCommand CreateDbCommand() => CreateCommand();
    }

    public class SqlCeParameterCollection : ParameterList
    {
        /// <summary>
        /// Passes NVarChar whatever the value is, while the real AddWithValue infers the type from
        /// the value.
        /// </summary>
        public SqlCeParameter AddWithValue(string parameterName, object value)
        {
            var parameter = new SqlCeParameter(parameterName, SqlDbType.NVarChar) { Value = value };
            Add(parameter);
            return parameter;
        }
    }

    public class SqlCeCommand : Command
    {
        public SqlCeCommand() : base("The SQL Server Compact engine", new SqlCeParameterCollection())
        {
        }

        public SqlCeCommand(string commandText, SqlCeConnection connection) : this()
        {
            CommandText = commandText;
            Connection = connection;
        }

        public string IndexName { get; set; }
        public new SqlCeParameterCollection Parameters => (SqlCeParameterCollection)DbParameterCollection;
        public new SqlCeDataReader ExecuteReader() => throw Missing();
        public SqlCeResultSet ExecuteResultSet(ResultSetOptions options) => throw Missing();
    }

    public class SqlCeParameter : Parameter
    {
        public SqlCeParameter(string parameterName, SqlDbType dbType)
        {
            ParameterName = parameterName;
        }
    }

    public abstract class SqlCeDataReader : DbDataReader
    {
    }

    [Flags]
    public enum ResultSetOptions
    {
        Updatable = 1,
        Scrollable = 2
    }

    public abstract class SqlCeResultSet : SqlCeDataReader
    {
        public abstract SqlCeUpdatableRecord CreateRecord();
        public abstract void Insert(SqlCeUpdatableRecord record);
    }

    public abstract class SqlCeUpdatableRecord
    {
        public abstract void SetValue(int ordinal, object value);
    }

    public class SqlCeDataAdapter : DbDataAdapter
    {
        public SqlCeDataAdapter()
        {
        }

        public SqlCeDataAdapter(SqlCeCommand selectCommand)
        {
            SelectCommand = selectCommand;
        }
    }

    public class SqlCeCommandBuilder : CommandBuilder
    {
        public SqlCeCommandBuilder(SqlCeDataAdapter adapter) : base("@", adapter)
        {
        }
    }

    public class SqlCeEngine : IDisposable
    {
        /// <summary>
        /// The connection string is ignored and CreateDatabase always throws, whereas the real
        /// SqlCeEngine creates the database file that the connection string names.
        /// </summary>
        public SqlCeEngine(string connectionString)
        {
        }

        public void CreateDatabase() => throw new NotSupportedException("The SQL Server Compact engine is not available on this machine.");

        public void Dispose()
        {
        }
    }
}
