/*
 * Appends timestamped lines to a daily text file under the application's Log folder through one
 * shared instance. The lock serializes the directory creation and the append, so concurrent
 * callers in the process do not interleave their writes.
 */
using System;
using System.IO;

namespace Torvoza.Common.Dal
{
    /// <summary>
    /// 文本日志: 程序目录下 Log\yyyyMMdd.log
    /// </summary>
    public class Log
    {
        public static readonly Log Instance = new Log();

        private readonly object locker = new object();

        public void SaveLog(string title, string text)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Log");
            lock (locker)
            {
                Directory.CreateDirectory(path);
                File.AppendAllText(Path.Combine(path, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                    string.Format("{0:yyyy-MM-dd HH:mm:ss} {1} {2}{3}", DateTime.Now, title, text, Environment.NewLine));
            }
        }
    }
}
