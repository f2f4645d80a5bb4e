/*
 * Writes "time level/tag: message" lines, with milliseconds in the time, to the log file in the
 * app data folder, but only while Enabled is true. The lock lets only one thread append at a time,
 * and a failed write is dropped rather than passed to the caller.
 */
using System;
using System.IO;

namespace FirebaseMessagingHelper {
    internal static class Log {
        private static readonly object SyncLock = new object();

        public static bool Enabled { get; set; } = false;

        public static void d(string sTag, string sMessage) {
            Write("D", sTag, sMessage);
        }

        public static void e(string sTag, string sMessage) {
            Write("E", sTag, sMessage);
        }

        public static void e(string sTag, string sMessage, Exception ex) {
            Write("E", sTag, sMessage + " (" + ex + ")");
        }

        private static void Write(string sLevel, string sTag, string sMessage) {
            if(!Enabled) {
                return;
            }
            string sLine = DateTime.Now.ToString(App.DATETIME_FORMAT_CL_MILLISECONDS) + " " + sLevel + "/" + sTag + ": " + sMessage + Environment.NewLine;
            try {
                lock(SyncLock) {
                    File.AppendAllText(Path.Combine(App.AppDataPath, App.LogFile), sLine);
                }
            }
            catch(Exception) {
                // a log that can't be written is not a reason to stop
            }
        }
    }
}
