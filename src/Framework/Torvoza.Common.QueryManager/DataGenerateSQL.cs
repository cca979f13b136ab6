/*
 * Reads named values from a condition table whose rows pair an ID with DATA, and holds typed query
 * parameters in the order they are added. Lookups compare the trimmed ID without regard to case
 * and take the first matching row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using Torvoza.Core;

namespace Torvoza.Common.QueryManager
{
    /// <summary>
    /// 查询条件表(ID, DATA)的取值
    /// </summary>
    public class DataGenerateSQL
    {
        /// <summary>
        /// The ref argument keeps the caller's default when no row has this ID, and non-numeric
        /// DATA yields 0.
        /// </summary>
        public static void GetValue(DataTable dtCondition, string id, ref int value)
        {
            DataRow row = FindRow(dtCondition, id);
            if (row != null) value = ConvertService.ConvertToInt(row["DATA"]);
        }

        public static void GetValue(DataTable dtCondition, string id, ref string value)
        {
            DataRow row = FindRow(dtCondition, id);
            if (row != null) value = ConvertService.ConvertToString(row["DATA"]);
        }

        private static DataRow FindRow(DataTable dtCondition, string id)
        {
            foreach (DataRow row in dtCondition.Rows)
            {
                if (string.Equals(ConvertService.ConvertToString(row["ID"]).Trim(), id, StringComparison.OrdinalIgnoreCase)) return row;
            }
            return null;
        }
    }

    /// <summary>
    /// 查询参数列表
    /// </summary>
    public class ParameterList : List<KeyValuePair<string, KeyValuePair<DbType, object>>>
    {
        /// <summary>
        /// Pairs the parameter name with its DbType and value. The list keeps insertion order and
        /// accepts duplicate names.
        /// </summary>
        public void Add(string name, DbType dbType, object value)
        {
            Add(new KeyValuePair<string, KeyValuePair<DbType, object>>(name, new KeyValuePair<DbType, object>(dbType, value)));
        }
    }
}
