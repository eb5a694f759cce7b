/*
 * Appends each log line to chat.log in the application base directory; the file is only appended
 * to, so it keeps entries from earlier runs.
 */
using System;
using System.IO;

namespace Common
{
    public class LogHelper
    {
        //日志文件，在程序旁边
        private static readonly string logFile = Path.Combine(AppContext.BaseDirectory, "chat.log");
        /// <summary>
        /// Shared lock object so concurrent writers do not interleave lines.
        /// </summary>
        private static readonly object obj = new object();

        //写日志，多个线程同时调用，所以加锁
        public static void WriteLog(string log)
        {
            lock (obj)
            {
                File.AppendAllText(logFile, log + Environment.NewLine);
            }
        }
    }
}
