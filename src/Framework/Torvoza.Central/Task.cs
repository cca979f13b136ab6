/*
 * Adds a row to the central task table through the caller's own connection and transaction. The
 * task is then committed or rolled back together with the bill change made in that transaction.
 */
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Central
{
    /// <summary>
    /// 推送中台的任务队列(CentralTask)
    /// </summary>
    public class Task
    {
        public enum TaskType
        {
            AddBill = 1,
            DeleteBill = 2
        }

        /// <summary>
        /// 在调用者的事务中加入任务,返回任务ID
        /// </summary>
        public static int AddTask(Database db, DbConnection conn, DbTransaction trans, string taskName, string billID, TaskType taskType)
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("DECLARE @TaskID INT");
            // The next ID is MAX+1, or 1 on an empty table. UPDLOCK and HOLDLOCK hold the lock
            // until the caller's transaction ends, so two callers cannot take the same ID.
            sb.AppendLine("SELECT @TaskID = ISNULL(MAX(TaskID),0) + 1 FROM CentralTask WITH (UPDLOCK, HOLDLOCK)");
            sb.AppendLine("INSERT INTO CentralTask (TaskID, TaskName, BillID, TaskType, Status, CreateTime)");
            // New tasks start with Status 0 and the database's current time.
            sb.AppendLine("VALUES (@TaskID, @TaskName, @BillID, @TaskType, 0, GETDATE())");
            sb.AppendLine("SELECT @TaskID");
            DbCommand comm = db.GetSqlStringCommand(sb.ToString());
            db.AddInParameter(comm, "TaskName", DbType.AnsiString, taskName);
            db.AddInParameter(comm, "BillID", DbType.AnsiString, billID);
            db.AddInParameter(comm, "TaskType", DbType.Int32, (int)taskType);
            comm.Connection = conn;
            comm.Transaction = trans;
            // The final SELECT returns the new ID, which ExecuteScalar reads.
            return ConvertService.ConvertToInt(comm.ExecuteScalar());
        }
    }
}
