/*
 * Appends messages to a text file, log2.txt by default, resolved against the working directory,
 * and lets one write run at a time through a lock; no timestamp or newline is added.
 */
using System;
using System.Windows.Forms;
using XBook.Plugin;
namespace XBook.Lib
{
    public static class Log
    {
        public static String LogFile = "log2.txt";
        public static void log(String message)
        {
            log(message, LogFile);
        }
        public static void log(String message,String file)
        {
            // Plugins log from several threads; one append at a time.
            lock (LogLock)
            {
                System.IO.File.AppendAllText(file, message);
            }
        }

        private static readonly object LogLock = new object();
    }
}
