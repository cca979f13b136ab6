/*
 * Checks a user's permission by counting UserRight rows for the user and right ID, using a newly
 * created database object.
 */
using System.Data;
using System.Data.Common;
using Microsoft.Practices.EnterpriseLibrary.Data;
using Torvoza.Core;

namespace Torvoza.Eip.DAL
{
    public class Right
    {
        /// <summary>
        /// 用户是否有某项权限(UserRight)
        /// </summary>
        public static bool IsHaveRight(string userNo, string rightID)
        {
            Database db = DatabaseService.NewDatabase();
            DbCommand comm = db.GetSqlStringCommand("SELECT COUNT(1) FROM UserRight WHERE UserNo = @UserNo AND RightID = @RightID");
            db.AddInParameter(comm, "UserNo", DbType.AnsiString, userNo);
            db.AddInParameter(comm, "RightID", DbType.AnsiString, rightID);
            // Any count above zero means granted, so duplicate grant rows still read as true. A
            // null result converts to 0.
            return ConvertService.ConvertToInt(db.ExecuteScalar(comm)) > 0;
        }
    }
}
