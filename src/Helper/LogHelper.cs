/*
 * Writes a console line that starts with the local time. Placeholders are filled only when
 * arguments are passed, so a message with no arguments may contain braces.
 */
using System;

namespace BrariVia
{
    /// <summary>
    /// 日志输出
    /// </summary>
    public static class LogHelper
    {
        public static void ShowMsg(string format, params object[] args)
        {
            string msg = args == null || args.Length == 0 ? format : string.Format(format, args);
            Console.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + msg);
        }
    }
}
