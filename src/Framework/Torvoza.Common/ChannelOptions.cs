/*
 * Looks up a per-channel option value from ChannelOptions by channel type, channel ID and option
 * name. One overload opens its own connection; the other runs on a connection and optional
 * transaction from the caller. ChannelOptionsSet fixes the channel type to Customer for both
 * overloads.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Common
{
    /// <summary>
    /// 渠道选项
    /// </summary>
    public class ChannelOptions
    {
        /// <summary>
        /// 取渠道(类型 channelType,如 Customer)的选项值,未设置时为""
        /// </summary>
        public static string GetOptionData(string channelType, string channelID, string optionName)
        {
            // The connection is opened here and disposed on return, and no transaction is used.
            Database db = DatabaseService.NewDatabase();
            using (DbConnection conn = db.CreateConnection())
            {
                conn.Open();
                return GetOptionData(db, conn, null, channelType, channelID, optionName);
            }
        }

        public static string GetOptionData(Database db, DbConnection conn, DbTransaction trans, string channelType, string channelID, string optionName)
        {
            DbCommand comm = db.GetSqlStringCommand("SELECT OptionData FROM ChannelOptions WHERE ChannelType = @ChannelType AND Channel_ID = @ChannelID AND OptionName = @OptionName");
            db.AddInParameter(comm, "ChannelType", DbType.AnsiString, channelType);
            db.AddInParameter(comm, "ChannelID", DbType.AnsiString, channelID);
            db.AddInParameter(comm, "OptionName", DbType.AnsiString, optionName);
            comm.Connection = conn;
            comm.Transaction = trans;
            // A missing row makes ExecuteScalar return null, which ConvertToString turns into "".
            // Stored values are trimmed, so an all-blank value also reads as "".
            return ConvertService.ConvertToString(comm.ExecuteScalar()).Trim();
        }
    }

    /// <summary>
    /// Customer shortcuts that pass the literal channel type Customer to ChannelOptions.
    /// </summary>
    public class ChannelOptionsSet
    {
        public static string GetCustomerOptionData(string customerID, string optionName)
        {
            return ChannelOptions.GetOptionData("Customer", customerID, optionName);
        }

        public static string GetCustomerOptionData(Database db, DbConnection conn, DbTransaction trans, string customerID, string optionName)
        {
            return ChannelOptions.GetOptionData(db, conn, trans, "Customer", customerID, optionName);
        }
    }
}
