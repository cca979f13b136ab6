/*
 * Builds the WHERE additions for a report from its condition rows and keeps the matching
 * parameters. Callers add each wanted condition with its column and type, put GetConditionSQL into
 * their statement, and call AddParameters on the command. AddParameters uses the Database
 * property, which must be set beforehand. Every parameter is named after its condition ID.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Text;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Common.QueryManager;
using Torvoza.Core;

namespace Torvoza.Report.Server
{
    /// <summary>
    /// 把报表查询条件行(ID, DATA)转为 "AND 字段 比较 @ID" 条件及参数
    /// </summary>
    public class QueryManager
    {
        private readonly DataTable dtCondition;
        private readonly StringBuilder conditionSQL = new StringBuilder();
        private readonly ParameterList parameters = new ParameterList();

        public QueryManager(DataTable dtCondition)
        {
            this.dtCondition = dtCondition;
        }

        public Database Database { get; set; }

        public string GetDataByID(string id)
        {
            string value = string.Empty;
            DataGenerateSQL.GetValue(dtCondition, id, ref value);
            return value.Trim();
        }

        /// <summary>
        /// 条件有值时加入: ...Begin 为 >=, ...End 为 <= 当天最后时刻, 含 % 为 LIKE, 其它为 =
        /// </summary>
        public void AddSQLCondition(string id, string fieldName, DbType dbType)
        {
            string value = GetDataByID(id);
            // An empty or missing condition adds nothing, so unused filters leave the SQL
            // unchanged.
            if (value.Length == 0) return;

            string compare = "=";
            object parameterValue = value;
            // A ...Begin date drops its time part: 15:30 on a day becomes midnight of that day,
            // compared with >=.
            if (dbType == DbType.DateTime && id.EndsWith("Begin", StringComparison.OrdinalIgnoreCase))
            {
                compare = ">=";
                parameterValue = ConvertService.ConvertToDateTime(value).Date;
            }
            else if (dbType == DbType.DateTime && id.EndsWith("End", StringComparison.OrdinalIgnoreCase))
            {
                compare = "<=";
                // A ...End date becomes the next midnight minus 3 ms, which is 23:59:59.997 of the
                // same day. This is the same cut-off as Commons.AppendDateMaxMillisecond.
                parameterValue = ConvertService.ConvertToDateTime(value).Date.AddDays(1).AddMilliseconds(-3);
            }
            else if (dbType == DbType.Boolean)
            {
                parameterValue = ConvertService.ConvertToBool(value);
            }
            else if (value.Contains("%"))
            {
                // Only text not caught by the branches above can switch to LIKE, so a date or
                // boolean containing % still uses = or a date comparison. For example, AB% gives "
                // AND field LIKE @id".
                compare = "LIKE";
            }
            // Each condition starts with AND, so the text belongs after an existing WHERE clause,
            // and each ends with a line break. Adding the same ID twice adds a second parameter
            // with the same name.
            conditionSQL.AppendFormat(" AND {0} {1} @{2}", fieldName, compare, id);
            conditionSQL.AppendLine();
            parameters.Add(id, dbType, parameterValue);
        }

        public string GetConditionSQL()
        {
            return conditionSQL.ToString();
        }

        /// <summary>
        /// 把条件参数加到命令上
        /// </summary>
        public void AddParameters(DbCommand comm)
        {
            foreach (KeyValuePair<string, KeyValuePair<DbType, object>> parameter in parameters)
            {
                Database.AddInParameter(comm, parameter.Key, parameter.Value.Key, parameter.Value.Value);
            }
        }
    }
}
