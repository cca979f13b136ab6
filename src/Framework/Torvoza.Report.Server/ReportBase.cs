/*
 * Holds a report's ID, user number and condition table, and leaves output items and the query to
 * derived classes. GetResultData reads the table named from ID back by RowNumber and adds a
 * one-row ReportResult table with the given count and message.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Report.Server
{
    /// <summary>
    /// 报表: 按查询条件把结果写入报表数据表(ReportHelper.GetTempDatabaseTable(ID)),再取回
    /// </summary>
    public abstract class ReportBase
    {
        public string ID { get; set; }

        public string UserNo { get; set; }

        /// <summary>
        /// 查询条件表(ID, DATA)
        /// </summary>
        public DataTable QueryCondition { get; set; }

        public abstract DataSet GetOutputItem(string userNo);

        public abstract DataSet Query();

        /// <summary>
        /// 报表结果: ReportData(报表数据,按 RowNumber),ReportResult(RowCount, Message)
        /// </summary>
        protected DataSet GetResultData(int rowCount, string message)
        {
            Database db = DatabaseService.NewDatabase();
            // With ID "42" this runs SELECT * FROM [RPT_42] ORDER BY RowNumber, so that table and
            // its RowNumber column must already exist.
            DbCommand comm = db.GetSqlStringCommand("SELECT * FROM [" + ReportHelper.GetTempDatabaseTable(ID) + "] ORDER BY RowNumber");
            DataSet ds = db.ExecuteDataSet(comm);
            ds.Tables[0].TableName = "ReportData";

            DataTable dtResult = ds.Tables.Add("ReportResult");
            dtResult.Columns.Add("RowCount", typeof(int));
            dtResult.Columns.Add("Message", typeof(string));
            dtResult.Rows.Add(rowCount, message);
            return ds;
        }
    }
}
