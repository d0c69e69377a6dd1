/*
 * Writes timestamped text lines into one file per day under a named folder; error lines take the
 * same path into the ErrorLogs folder, prefixed with file, class and method.
 */
using System;
using System.IO;

namespace eBuzz.Common
{
    /// <summary>
    ///     Appends dated lines to the day's log file of a folder beside the program
    /// </summary>
    public static class LogWriter
    {
        private static readonly object oLock = new object();

        public static void WriteErrorLog(string strFileName, string strClassName, string strMethodName, string strText)
        {
            WriteMISLog("ErrorLogs", strFileName + " " + strClassName + "." + strMethodName + ": " + strText);
        }

        public static void WriteMISLog(string strFolderName, string strText)
        {
            // One lock serializes every write within this process, so lines from different threads
            // do not interleave; other processes are not covered.
            lock (oLock)
            {
                string strFolder = Path.Combine(AppContext.BaseDirectory, strFolderName);
                Directory.CreateDirectory(strFolder);
                // The folder is created if missing, and the file name follows the local date as
                // yyyyMMdd.log, so each calendar day gets its own file.
                File.AppendAllText(Path.Combine(strFolder, DateTime.Now.ToString("yyyyMMdd") + ".log"),
                                   DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + strText + Environment.NewLine);
            }
        }
    }
}
