/*
 * Runs a SQL statement on an open connection, outside any transaction, and returns the affected
 * row count. When a QueryManager is passed, its collected condition parameters are attached first,
 * which requires that manager's Database property to be set.
 */
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Report.Server;

namespace Torvoza.Core
{
    public class DatabaseHelper
    {
        public static int ExecuteCommand(Database db, DbConnection conn, string sql)
        {
            return ExecuteCommand(db, conn, sql, null);
        }

        /// <summary>
        /// 执行语句(带查询条件的参数),返回影响的行数
        /// </summary>
        public static int ExecuteCommand(Database db, DbConnection conn, string sql, QueryManager manager)
        {
            DbCommand comm = db.GetSqlStringCommand(sql);
            if (manager != null) manager.AddParameters(comm);
            comm.Connection = conn;
            return comm.ExecuteNonQuery();
        }
    }
}
