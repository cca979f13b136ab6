/*
 * Sends one queued central task to the URL configured as CentralAPIUrl and records the outcome on
 * the task row. The task's name, bill and type are read by TaskID, posted as a JSON body, and then
 * the response text or the transport error message is written back with the send time. A missing
 * URL or an unknown TaskID returns before any request or update.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Net;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Central
{
    /// <summary>
    /// 中台接口: 把任务发送到配置 CentralAPIUrl 所指的中台
    /// </summary>
    public class CentralAPI
    {
        /// <summary>
        /// 发送任务并记下结果(Status 1 已发送, 2 失败);未配置中台地址时任务留在队列中
        /// </summary>
        public static void ExecuteTask(int taskID)
        {
            string url = ConfigurationManager.AppSettings["CentralAPIUrl"];
            if (string.IsNullOrEmpty(url)) return;

            Database db = DatabaseService.NewDatabase();
            DbCommand comm = db.GetSqlStringCommand("SELECT TaskName, BillID, TaskType FROM CentralTask WHERE TaskID = @TaskID");
            db.AddInParameter(comm, "TaskID", DbType.Int32, taskID);
            DataTable dt = db.ExecuteDataSet(comm).Tables[0];
            if (dt.Rows.Count == 0) return;

            // The stored type number is cast to Task.TaskType, so string.Format writes the enum
            // member's name when it is defined. TaskID goes in unquoted as a JSON number, while
            // the other fields are quoted strings.
            string body = string.Format("{{\"TaskID\":{0},\"TaskName\":\"{1}\",\"BillID\":\"{2}\",\"TaskType\":\"{3}\"}}", taskID,
                dt.Rows[0]["TaskName"], dt.Rows[0]["BillID"], (Task.TaskType)ConvertService.ConvertToInt(dt.Rows[0]["TaskType"]));
            // The task counts as sent unless the WebException handler below switches it to failed.
            // Any other exception leaves the row unchanged and reaches the caller.
            int status = 1;
            string message = string.Empty;
            try
            {
                using (WebClient client = new WebClient())
                {
                    client.Encoding = Encoding.UTF8;
                    client.Headers[HttpRequestHeader.ContentType] = "application/json";
                    // UploadString sends the body with the POST method and returns the response as
                    // text, which becomes the stored message on success.
                    message = client.UploadString(url, body);
                }
            }
            catch (WebException ex)
            {
                status = 2;
                message = ex.Message;
            }

            // The update runs on a connection opened here, outside any transaction, after the
            // request has finished.
            comm = db.GetSqlStringCommand("UPDATE CentralTask SET Status = @Status, Message = @Message, SendTime = GETDATE() WHERE TaskID = @TaskID");
            db.AddInParameter(comm, "Status", DbType.Int32, status);
            db.AddInParameter(comm, "Message", DbType.String, message);
            db.AddInParameter(comm, "TaskID", DbType.Int32, taskID);
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                comm.Connection = conn;
                comm.ExecuteNonQuery();
            }
        }
    }
}
