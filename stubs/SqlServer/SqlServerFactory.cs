// The SQL Server replacement for this project (SQL Server can't be had here; the T-SQL is run on SQLite):
// the ADO.NET provider factory that the configuration names (invariant name SqlServerReplacement,
// type "SqlServer.SqlServerFactory, SqlServer"), as production's names System.Data.SqlClient.
using System.Data.Common;

namespace SqlServer
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        private SqlServerFactory()
        {
        }

        public override DbConnection CreateConnection()
        {
            return new SqlServerConnection();
        }

        public override DbCommand CreateCommand()
        {
            return new SqlServerCommand();
        }

        public override DbParameter CreateParameter()
        {
            return new SqlServerParameter();
        }
    }
}
