/*
 * Forwards string, int and date conversions to ConvertService unchanged. Null, DBNull and
 * unparseable input therefore give the same defaults as there: "", 0 and DateTime.MinValue.
 */
using System;
using Torvoza.Core;

namespace Torvoza.Common
{
    /// <summary>
    /// ConvertService 的别名
    /// </summary>
    public class DataConvert
    {
        public static string ToString(object value)
        {
            return ConvertService.ConvertToString(value);
        }

        public static int ToInt(object value)
        {
            return ConvertService.ConvertToInt(value);
        }

        public static DateTime ToDateTime(object value)
        {
            return ConvertService.ConvertToDateTime(value);
        }
    }
}
