// Stand-in for Microsoft.Practices.EnterpriseLibrary.Data (Enterprise Library Data Access Application Block),
// which no package registry here serves. It holds only the members that the product code calls, written from
// those calls: a database over an ADO.NET provider factory that makes connections and commands and runs them.
using System.Data;
using System.Data.Common;

namespace Microsoft.Practices.EnterpriseLibrary.Data
{
    public class Database
    {
        private readonly string connectionString;
        private readonly DbProviderFactory dbProviderFactory;

        /// <summary>
        /// This stub keeps a null or empty connection string and a null factory as given;
        /// Enterprise Library's Database constructor rejects them with an exception.
        /// </summary>
        public Database(string connectionString, DbProviderFactory dbProviderFactory)
        {
            this.connectionString = connectionString;
            this.dbProviderFactory = dbProviderFactory;
        }

        public DbConnection CreateConnection()
        {
            DbConnection conn = dbProviderFactory.CreateConnection();
            conn.ConnectionString = connectionString;
            return conn;
        }

        public DbCommand GetSqlStringCommand(string query)
        {
            DbCommand comm = dbProviderFactory.CreateCommand();
            comm.CommandText = query;
            comm.CommandType = CommandType.Text;
            return comm;
        }

        public void AddInParameter(DbCommand command, string name, DbType dbType, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.DbType = dbType;
            parameter.Direction = ParameterDirection.Input;
            parameter.Value = value ?? System.DBNull.Value;
            command.Parameters.Add(parameter);
        }

        public DataSet ExecuteDataSet(DbCommand command)
        {
            // Enterprise Library's ExecuteDataSet(command) opens a connection of its own and sets
            // it on the command, but this stub first runs on the command's transaction or on its
            // already open connection.
            if (command.Transaction != null) return ExecuteDataSet(command, command.Transaction);
            if (command.Connection != null && command.Connection.State == ConnectionState.Open) return Fill(command);
            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                command.Connection = conn;
                return Fill(command);
            }
        }

        public DataSet ExecuteDataSet(DbCommand command, DbTransaction transaction)
        {
            command.Connection = transaction.Connection;
            command.Transaction = transaction;
            return Fill(command);
        }

        public object ExecuteScalar(DbCommand command)
        {
            if (command.Transaction != null) return ExecuteScalar(command, command.Transaction);
            if (command.Connection != null && command.Connection.State == ConnectionState.Open) return command.ExecuteScalar();
            using (DbConnection conn = CreateConnection())
            {
                conn.Open();
                command.Connection = conn;
                return command.ExecuteScalar();
            }
        }

        public object ExecuteScalar(DbCommand command, DbTransaction transaction)
        {
            command.Connection = transaction.Connection;
            command.Transaction = transaction;
            return command.ExecuteScalar();
        }

        private static DataSet Fill(DbCommand command)
        {
            DataSet ds = new DataSet();
            using (DbDataReader reader = command.ExecuteReader())
            {
                while (!reader.IsClosed)
                {
                    DataTable dt = new DataTable("Table" + (ds.Tables.Count == 0 ? "" : ds.Tables.Count.ToString()));
                    ds.Tables.Add(dt);
                    dt.Load(reader);
                }
            }
            return ds;
        }
    }
}
