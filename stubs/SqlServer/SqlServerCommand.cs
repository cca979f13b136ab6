// The SQL Server replacement for this project (SQL Server can't be had here; the T-SQL is run on SQLite):
// a command holding a T-SQL batch (or a procedure name) and its parameters; it runs on its connection and
// transaction and returns every result set, as SqlCommand does.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace SqlServer
{
    public sealed class SqlServerCommand : DbCommand
    {
        private readonly SqlServerParameterCollection parameters = new SqlServerParameterCollection();
        private string commandText = "";

        public override string CommandText
        {
            get { return commandText; }
            set { commandText = value ?? ""; }
        }

        public override int CommandTimeout { get; set; } = 30;

        public override CommandType CommandType { get; set; } = CommandType.Text;

        public override bool DesignTimeVisible { get; set; }

        public override UpdateRowSource UpdatedRowSource { get; set; }

        protected override DbConnection DbConnection { get; set; }

        protected override DbParameterCollection DbParameterCollection
        {
            get { return parameters; }
        }

        protected override DbTransaction DbTransaction { get; set; }

        /// <summary>
        /// Cancel does nothing in this stub; SqlCommand's Cancel tries to stop a command that is
        /// running.
        /// </summary>
        public override void Cancel()
        {
        }

        public override void Prepare()
        {
        }

        protected override DbParameter CreateDbParameter()
        {
            return new SqlServerParameter();
        }

        public override int ExecuteNonQuery()
        {
            return Run("ExecuteNonQuery").RowsAffected;
        }

        public override object ExecuteScalar()
        {
            BatchRunner runner = Run("ExecuteScalar");
            if (runner.Results.Count == 0 || runner.Results[0].Rows.Count == 0 || runner.Results[0].Columns.Count == 0) return null;
            return runner.Results[0].Rows[0][0];
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            // The behavior argument is ignored here, so CommandBehavior.CloseConnection leaves the
            // connection open when the reader closes, unlike SqlCommand; every result set is
            // already read into tables before the reader is returned.
            BatchRunner runner = Run("ExecuteReader");
            if (runner.Results.Count == 0) runner.Results.Add(new DataTable());
            return new DataTableReader(runner.Results.ToArray());
        }

        private BatchRunner Run(string method)
        {
            SqlServerConnection connection = DbConnection as SqlServerConnection;
            if (DbConnection == null) throw new InvalidOperationException(method + ": Connection property has not been initialized.");
            if (connection == null) throw new InvalidOperationException(method + ": the connection is not a connection of the SQL Server replacement.");
            if (connection.State != ConnectionState.Open) throw new InvalidOperationException(method + " requires an open and available Connection. The connection's current state is closed.");
            if (connection.PendingTransaction != null && DbTransaction == null)
            {
                throw new InvalidOperationException(method + " requires the command to have a transaction when the connection assigned to the command is in a pending local transaction.  The Transaction property of the command has not been initialized.");
            }
            if (DbTransaction != null && DbTransaction != connection.PendingTransaction)
            {
                throw new InvalidOperationException("The transaction is either not associated with the current connection or has been completed.");
            }
            return BatchRunner.Run(connection, this);
        }
    }

    public sealed class SqlServerParameter : DbParameter
    {
        private DbType dbType = DbType.String;
        private bool dbTypeSet;

        public override DbType DbType
        {
            get { return dbType; }
            set
            {
                dbType = value;
                dbTypeSet = true;
            }
        }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; } = "";

        public override int Size { get; set; }

        public override string SourceColumn { get; set; } = "";

        public override bool SourceColumnNullMapping { get; set; }

        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public override object Value { get; set; }

        public override void ResetDbType()
        {
            dbType = DbType.String;
            dbTypeSet = false;
        }

        /// <summary>
        /// The SQL Server type of the parameter: from its DbType, or from its value when no DbType was given
        /// </summary>
        internal SqlType SqlType
        {
            get { return dbTypeSet ? SqlType.FromDbType(dbType) : SqlType.FromClr(Value); }
        }

        /// <summary>
        /// The value converted to the parameter's type, as SQLite holds it
        /// </summary>
        internal object StorageValue
        {
            get { return SqlType.FromClr(Value, SqlType); }
        }
    }

    public sealed class SqlServerParameterCollection : DbParameterCollection
    {
        private readonly List<SqlServerParameter> items = new List<SqlServerParameter>();
        private readonly object syncRoot = new object();

        public override int Count
        {
            get { return items.Count; }
        }

        public override object SyncRoot
        {
            get { return syncRoot; }
        }

        public override bool IsFixedSize
        {
            get { return false; }
        }

        public override bool IsReadOnly
        {
            get { return false; }
        }

        public override bool IsSynchronized
        {
            get { return false; }
        }

        private static bool SameName(string a, string b)
        {
            return string.Equals((a ?? "").TrimStart('@'), (b ?? "").TrimStart('@'), StringComparison.OrdinalIgnoreCase);
        }

        public override int Add(object value)
        {
            // SqlParameterCollection.Add throws for a null and for a parameter already held by
            // another collection; this stub adds both as given.
            items.Add((SqlServerParameter)value);
            return items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object value in values)
            {
                Add(value);
            }
        }

        public override void Clear()
        {
            items.Clear();
        }

        public override bool Contains(object value)
        {
            return items.Contains(value as SqlServerParameter);
        }

        public override bool Contains(string value)
        {
            return IndexOf(value) >= 0;
        }

        public override void CopyTo(Array array, int index)
        {
            ((ICollection)items).CopyTo(array, index);
        }

        public override IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public override int IndexOf(object value)
        {
            return items.IndexOf(value as SqlServerParameter);
        }

        public override int IndexOf(string parameterName)
        {
            return items.FindIndex(item => SameName(item.ParameterName, parameterName));
        }

        public override void Insert(int index, object value)
        {
            items.Insert(index, (SqlServerParameter)value);
        }

        public override void Remove(object value)
        {
            items.Remove(value as SqlServerParameter);
        }

        public override void RemoveAt(int index)
        {
            items.RemoveAt(index);
        }

        public override void RemoveAt(string parameterName)
        {
            items.RemoveAt(CheckedIndex(parameterName));
        }

        protected override DbParameter GetParameter(int index)
        {
            return items[index];
        }

        protected override DbParameter GetParameter(string parameterName)
        {
            return items[CheckedIndex(parameterName)];
        }

        protected override void SetParameter(int index, DbParameter value)
        {
            items[index] = (SqlServerParameter)value;
        }

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            items[CheckedIndex(parameterName)] = (SqlServerParameter)value;
        }

        private int CheckedIndex(string parameterName)
        {
            int index = IndexOf(parameterName);
            if (index < 0) throw new IndexOutOfRangeException(string.Format("An SqlParameter with ParameterName '{0}' is not contained by this SqlParameterCollection.", parameterName));
            return index;
        }
    }
}
