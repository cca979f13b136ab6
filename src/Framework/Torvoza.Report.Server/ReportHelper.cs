/*
 * Maps a report ID to its data table name by prefixing RPT_, and drops that table when
 * Generic.ExistsTable finds it, so ReportBase and the drop use one name.
 */
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common;
using Torvoza.Core;

namespace Torvoza.Report.Server
{
    public class ReportHelper
    {
        /// <summary>
        /// 报表数据表名
        /// </summary>
        public static string GetTempDatabaseTable(string reportID)
        {
            return "RPT_" + reportID;
        }

        /// <summary>
        /// 删除报表数据表
        /// </summary>
        public static void DropReportData(string reportID)
        {
            string tableName = GetTempDatabaseTable(reportID);
            // A missing table returns quietly, so a second drop of the same report does nothing.
            if (!Generic.ExistsTable(tableName)) return;
            Database db = DatabaseService.NewDatabase();
            DbCommand comm = db.GetSqlStringCommand("DROP TABLE [" + tableName + "]");
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                comm.Connection = conn;
                comm.ExecuteNonQuery();
            }
        }
    }
}
