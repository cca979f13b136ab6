// The SQL Server replacement for this project (SQL Server can't be had here; the T-SQL is run on SQLite):
// the error SQL Server would raise, with SQL Server's wording for the SQLite errors met.
using System;
using System.Data.Common;
using System.Text.RegularExpressions;

namespace SqlServer
{
    [Serializable]
    public sealed class SqlServerException : DbException
    {
        /// <summary>
        /// Unlike SqlException, this carries no Number, State or Errors collection, so code that
        /// tests SQL Server error numbers finds none here.
        /// </summary>
        public SqlServerException(string message)
            : base(message)
        {
        }

        public SqlServerException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// The SQL Server error for an error of SQLite running the statement sql (kept in Data["SQLite"])
        /// </summary>
        internal static SqlServerException FromSqlite(Exception error, string sql)
        {
            string[] lines = error.Message.Split('\n');
            string message = lines[lines.Length - 1].Trim();
            Match match;
            if ((match = Regex.Match(message, "^no such table: (?:\\w+\\.)?(.+)$")).Success)
            {
                message = string.Format("Invalid object name '{0}'.", match.Groups[1].Value);
            }
            else if ((match = Regex.Match(message, "^no such column: (?:.*\\.)?(.+)$")).Success)
            {
                message = string.Format("Invalid column name '{0}'.", match.Groups[1].Value);
            }
            else if ((match = Regex.Match(message, "^ambiguous column name: (?:.*\\.)?(.+)$")).Success)
            {
                message = string.Format("Ambiguous column name '{0}'.", match.Groups[1].Value);
            }
            else if ((match = Regex.Match(message, "^(?:table|view|index) \"?(.+?)\"? already exists$")).Success)
            {
                message = string.Format("There is already an object named '{0}' in the database.", match.Groups[1].Value);
            }
            else if ((match = Regex.Match(message, "^UNIQUE constraint failed: ([^.]+)\\.")).Success)
            {
                // Every UNIQUE failure becomes a primary key message naming PK_<table> here,
                // whereas SQL Server names the violated constraint and words a unique index
                // violation differently.
                message = string.Format("Violation of PRIMARY KEY constraint 'PK_{0}'. Cannot insert duplicate key in object 'dbo.{0}'.", match.Groups[1].Value);
            }
            else if ((match = Regex.Match(message, "^NOT NULL constraint failed: ([^.]+)\\.(.+)$")).Success)
            {
                message = string.Format("Cannot insert the value NULL into column '{1}', table 'dbo.{0}'; column does not allow nulls.", match.Groups[1].Value, match.Groups[2].Value);
            }
            else if (message.StartsWith("FOREIGN KEY constraint failed", StringComparison.Ordinal))
            {
                message = "The statement conflicted with a FOREIGN KEY constraint.";
            }
            else if (message.Contains("database is locked") || message.Contains("database file is locked"))
            {
                message = "Lock request time out period exceeded.";
            }
            SqlServerException exception = new SqlServerException(message, error);
            exception.Data["SQLite"] = sql;
            return exception;
        }
    }
}
