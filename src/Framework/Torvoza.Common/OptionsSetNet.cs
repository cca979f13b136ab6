/*
 * Reads one system option from OptionsSet by name, using a newly created database object, and
 * returns the trimmed value.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common
{
    /// <summary>
    /// 系统选项
    /// </summary>
    public class OptionsSetNet
    {
        /// <summary>
        /// 按名称取系统选项的值,未设置时为""
        /// </summary>
        public static string GetOptionDataByName(string optionName)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand comm = db.GetSqlStringCommand("SELECT OptionData FROM OptionsSet WHERE OptionName = @OptionName");
            db.AddInParameter(comm, "OptionName", DbType.AnsiString, optionName);
            // The Database object opens and closes its own connection for ExecuteScalar. A missing
            // option yields null, which converts to "".
            return ConvertService.ConvertToString(db.ExecuteScalar(comm)).Trim();
        }
    }
}
