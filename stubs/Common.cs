// Bases shared by the SqlServerCe and Oracle stand-ins: a parameter list, a parameter, and a
// connection, command and command builder for an engine that is not on this machine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;

namespace Stubs
{
    public class ParameterList : DbParameterCollection
    {
        private readonly List<DbParameter> m_items = new List<DbParameter>();

        public override int Count => m_items.Count;
        public override object SyncRoot => m_items;

        public override int Add(object value)
        {
            m_items.Add((DbParameter)value);
            return m_items.Count - 1;
        }

        public override void AddRange(Array values) => m_items.AddRange(values.Cast<DbParameter>());
        public override void Clear() => m_items.Clear();
        public override bool Contains(object value) => m_items.Contains(value);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)m_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => m_items.GetEnumerator();
        public override int IndexOf(object value) => m_items.IndexOf((DbParameter)value);
        public override int IndexOf(string parameterName) => m_items.FindIndex(p => p.ParameterName == parameterName);
        public override void Insert(int index, object value) => m_items.Insert(index, (DbParameter)value);
        public override void Remove(object value) => m_items.Remove((DbParameter)value);
        public override void RemoveAt(int index) => m_items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => m_items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => m_items[index];
        protected override DbParameter GetParameter(string parameterName) => m_items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => m_items[index] = value;
        protected override void SetParameter(string parameterName, DbParameter value) => m_items[IndexOf(parameterName)] = value;
    }

    /// <summary>
    /// A parameter that holds what it is given.
    /// </summary>
    public class Parameter : DbParameter
    {
        public override System.Data.DbType DbType { get; set; }
        public override System.Data.ParameterDirection Direction { get; set; } = System.Data.ParameterDirection.Input;
        public override bool IsNullable { get; set; }
        public override string ParameterName { get; set; }
        public override int Size { get; set; }
        public override string SourceColumn { get; set; }
        public override bool SourceColumnNullMapping { get; set; }
        public override object Value { get; set; }
        public override void ResetDbType() => DbType = System.Data.DbType.String;
    }
}

namespace Stubs
{
    /// <summary>
    /// A connection to an engine that is not on this machine: it holds its connection string and
    /// cannot open.
    /// </summary>
    public abstract class Connection : DbConnection
    {
        private readonly string m_engine;

        protected Connection(string engine, string connectionString)
        {
            m_engine = engine;
            ConnectionString = connectionString;
        }

        public override string ConnectionString { get; set; }
        public override string Database => string.Empty;
        public override string DataSource => string.Empty;
        public override string ServerVersion => throw Missing();
        /// <summary>
        /// State is always Closed in this stub, while a real provider connection reports Open after
        /// a successful Open.
        /// </summary>
        public override System.Data.ConnectionState State => System.Data.ConnectionState.Closed;
        /// <summary>
        /// Open always throws NotSupportedException here, where the real SQL Server Compact and
        /// Oracle connections open the database.
        /// </summary>
        public override void Open() => throw Missing();
        public override void Close() { }
        public override void ChangeDatabase(string databaseName) => throw Missing();
        protected override DbTransaction BeginDbTransaction(System.Data.IsolationLevel isolationLevel) => throw Missing();
        protected NotSupportedException Missing() => new NotSupportedException(m_engine + " is not available on this machine.");
    }

    /// <summary>
    /// A command for an engine that is not on this machine: it holds its text and parameters and
    /// cannot run.
    /// </summary>
    public abstract class Command : DbCommand
    {
        private readonly string m_engine;
        private readonly ParameterList m_parameters;

        protected Command(string engine, ParameterList parameters)
        {
            m_engine = engine;
            m_parameters = parameters;
        }

        public override string CommandText { get; set; }
        public override int CommandTimeout { get; set; }
        public override System.Data.CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override System.Data.UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbParameterCollection DbParameterCollection => m_parameters;
        protected override DbTransaction DbTransaction { get; set; }
        public override void Cancel() { }
        public override void Prepare() { }
        /// <summary>
        /// Gives a plain Parameter, unlike the real SqlCeCommand and OracleCommand, whose
        /// CreateParameter gives their own parameter type.
        /// </summary>
        protected override DbParameter CreateDbParameter() => new Parameter();
        public override int ExecuteNonQuery() => throw Missing();
        public override object ExecuteScalar() => throw Missing();
        protected override DbDataReader ExecuteDbDataReader(System.Data.CommandBehavior behavior) => throw Missing();
        protected NotSupportedException Missing() => new NotSupportedException(m_engine + " is not available on this machine.");
    }

    /// <summary>
    /// A command builder whose parameters are named with the engine's prefix and position.
    /// </summary>
    public abstract class CommandBuilder : DbCommandBuilder
    {
        private readonly string m_prefix;

        protected CommandBuilder(string prefix, DbDataAdapter adapter)
        {
            m_prefix = prefix;
            DataAdapter = adapter;
        }

        /// <summary>
        /// Does nothing in this stub; the real command builders copy the provider type and size
        /// from the schema row into the parameter.
        /// </summary>
        protected override void ApplyParameterInfo(DbParameter parameter, System.Data.DataRow row, System.Data.StatementType statementType, bool whereClause) { }
        protected override string GetParameterName(int parameterOrdinal) => m_prefix + "p" + parameterOrdinal;
        protected override string GetParameterName(string parameterName) => m_prefix + parameterName;
        protected override string GetParameterPlaceholder(int parameterOrdinal) => GetParameterName(parameterOrdinal);
        /// <summary>
        /// Empty here; a real command builder subscribes to the adapter's RowUpdating event to
        /// supply its generated commands.
        /// </summary>
        protected override void SetRowUpdatingHandler(DbDataAdapter adapter) { }
    }
}
