/*
 * Writes a message as one line to standard output, or to standard error for errors, after Stamp
 * has put the local date and time, to the millisecond, and a space in front of it.
 */
using System;

namespace CalneVio.Utils.Common
{
    public static class Debugger
    {
        /// <summary>
        /// 输出日志：一行带时间的文字到标准输出
        /// </summary>
        public static void Log(string message)
        {
            Console.WriteLine(Stamp(message));
        }

        /// <summary>
        /// 输出错误：一行带时间的文字到标准错误
        /// </summary>
        public static void LogError(string message)
        {
            Console.Error.WriteLine(Stamp(message));
        }

        private static string Stamp(string message)
        {
            return DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + message;
        }
    }
}
