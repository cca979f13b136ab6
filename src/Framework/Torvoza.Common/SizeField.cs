/*
 * Builds a comma-separated list of numbered size columns, with a prefix and a suffix on each.
 */
using System.Text;

namespace Torvoza.Common
{
    public class SizeField
    {
        /// <summary>
        /// 尺码字段列表 "S1, S2, ..., Sn",每个字段加前缀和后缀
        /// </summary>
        public static string GetSizeField(int sizeCount, string prefix, string suffix)
        {
            StringBuilder sb = new StringBuilder();
            // Example: 3, "B.", "" gives "B.S1, B.S2, B.S3". A count below 1 gives "".
            for (int i = 1; i <= sizeCount; i++)
            {
                sb.AppendFormat("{0}{1}S{2}{3}", i == 1 ? "" : ", ", prefix, i, suffix);
            }
            return sb.ToString();
        }
    }
}
