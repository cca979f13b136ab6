// The SQL Server replacement for this project (SQL Server can't be had here; the T-SQL is run on SQLite):
// a connection to a SQLite database file ("Data Source=<file>", relative to the application's directory) that
// behaves as SQL Server does for the product: foreign keys enforced, several connections on one file (WAL),
// one local transaction at a time.
using System;
using System.Data;
using System.Data.Common;
using System.IO;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public sealed class SqlServerConnection : DbConnection
    {
        private string connectionString = "";
        private SqliteConnection sqlite;

        static SqlServerConnection()
        {
            Functions.Register();
        }

        public SqlServerConnection()
        {
        }

        public SqlServerConnection(string connectionString)
        {
            ConnectionString = connectionString;
        }

        internal SqliteConnection Sqlite
        {
            get { return sqlite; }
        }

        internal SqlServerTransaction PendingTransaction { get; set; }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? ""; }
        }

        public override string Database
        {
            // Database is the data file's name without its extension here; SqlConnection gives the
            // current database as named by the server.
            get { return Path.GetFileNameWithoutExtension(DataSource); }
        }

        public override string DataSource
        {
            get
            {
                DbConnectionStringBuilder builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
                object file;
                if (!builder.TryGetValue("Data Source", out file)) return "";
                return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, Convert.ToString(file));
            }
        }

        public override string ServerVersion
        {
            // A fixed version string; SqlConnection reports the server's own version and throws
            // while the connection is closed.
            get { return "16.00.1000"; }
        }

        public override ConnectionState State
        {
            get { return sqlite == null ? ConnectionState.Closed : ConnectionState.Open; }
        }

        /// <summary>
        /// ChangeDatabase does nothing here; SqlConnection switches the open connection to the
        /// named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
        }

        public override void Open()
        {
            if (sqlite != null) throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
            string file = DataSource;
            if (file.Length == 0) throw new InvalidOperationException("The ConnectionString property has not been initialized.");
            // Mono's Open sets the journal mode itself (to DELETE unless told), which would wait for the other connections
            SqliteConnection connection = new SqliteConnection("Data Source=" + file + ";Version=3;Journal Mode=WAL;Synchronous=Normal");
            connection.Open();
            using (SqliteCommand command = connection.CreateCommand())
            {
                command.CommandText = "PRAGMA foreign_keys = ON; PRAGMA journal_mode = WAL; PRAGMA busy_timeout = 15000; PRAGMA synchronous = NORMAL;"
                    + " CREATE TABLE IF NOT EXISTS " + BatchRunner.ProcedureTable + " (name VARCHAR(128) COLLATE NOCASE PRIMARY KEY, definition TEXT)";
                command.ExecuteNonQuery();
            }
            sqlite = connection;
        }

        public override void Close()
        {
            if (sqlite == null) return;
            if (PendingTransaction != null) PendingTransaction.Rollback();
            sqlite.Dispose();
            sqlite = null;
        }

        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            if (sqlite == null) throw new InvalidOperationException("BeginTransaction requires an open and available Connection. The connection's current state is closed.");
            if (PendingTransaction != null) throw new InvalidOperationException("SqlConnection does not support parallel transactions.");
            SqliteTransaction transaction;
            try
            {
                transaction = sqlite.BeginTransaction();
            }
            catch (SqliteException e)
            {
                throw SqlServerException.FromSqlite(e, "BEGIN IMMEDIATE");
            }
            // The isolation level is only recorded and reported: the SQLite transaction above is
            // begun by the same call for every level, where SQL Server would apply the level.
            PendingTransaction = new SqlServerTransaction(this, transaction, isolationLevel == IsolationLevel.Unspecified ? IsolationLevel.ReadCommitted : isolationLevel);
            return PendingTransaction;
        }

        protected override DbCommand CreateDbCommand()
        {
            return new SqlServerCommand { Connection = this };
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) Close();
            base.Dispose(disposing);
        }
    }

    public sealed class SqlServerTransaction : DbTransaction
    {
        private SqlServerConnection connection;
        private SqliteTransaction sqlite;
        private readonly IsolationLevel isolationLevel;

        internal SqlServerTransaction(SqlServerConnection connection, SqliteTransaction sqlite, IsolationLevel isolationLevel)
        {
            this.connection = connection;
            this.sqlite = sqlite;
            this.isolationLevel = isolationLevel;
        }

        protected override DbConnection DbConnection
        {
            get { return connection; }
        }

        public override IsolationLevel IsolationLevel
        {
            get { return isolationLevel; }
        }

        public override void Commit()
        {
            Complete().Commit();
        }

        public override void Rollback()
        {
            Complete().Rollback();
        }

        /// <summary>
        /// Ends the transaction: as SqlClient's, a completed one has no connection and can't be used again
        /// </summary>
        private SqliteTransaction Complete()
        {
            if (connection == null) throw new InvalidOperationException("This SqlTransaction has completed; it is no longer usable.");
            SqliteTransaction transaction = sqlite;
            connection.PendingTransaction = null;
            connection = null;
            sqlite = null;
            return transaction;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && connection != null) Rollback();
            base.Dispose(disposing);
        }
    }
}
