/*
 * Lenient conversions for values read from the database, turning null, DBNull and unparseable text
 * into empty, zero, false or DateTime.MinValue defaults.
 */
using System;

namespace Torvoza.Core
{
    /// <summary>
    /// 数据库取值的容错转换(DBNull,"1"/"True")
    /// </summary>
    public class ConvertService
    {
        public static string ConvertToString(object value)
        {
            if (value == null || value == DBNull.Value) return string.Empty;
            return value.ToString();
        }

        public static bool ConvertToBool(object value)
        {
            string text = ConvertToString(value).Trim();
            bool result;
            // Text such as "True" or "false" parses directly. Otherwise any nonzero number is
            // true, and non-numeric text converts to 0 and so to false.
            if (bool.TryParse(text, out result)) return result;
            return ConvertToInt(value) != 0;
        }

        public static int ConvertToInt(object value)
        {
            if (value is bool) return (bool)value ? 1 : 0;
            decimal result;
            // Parsing through decimal accepts text like "3.7". The cast then truncates toward
            // zero, giving 3, and -2.5 gives -2.
            if (decimal.TryParse(ConvertToString(value).Trim(), out result)) return (int)result;
            return 0;
        }

        public static DateTime ConvertToDateTime(object value)
        {
            if (value is DateTime) return (DateTime)value;
            DateTime result;
            if (DateTime.TryParse(ConvertToString(value).Trim(), out result)) return result;
            return DateTime.MinValue;
        }
    }
}
