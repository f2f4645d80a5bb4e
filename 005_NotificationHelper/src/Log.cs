using System;
using System.IO;

namespace NotificationHelper
{
    /// <summary>
    ///  Appends timestamped lines to the file that -log names, while enabled
    /// </summary>
    public static class Log
    {
        private static readonly object SyncLock = new object();

        public static bool Enabled { get; set; } = false;

        public static void d(String sTag, String sMessage)
        {
            Write("D", sTag, sMessage);
        }

        public static void e(String sTag, String sMessage, Exception x)
        {
            Write("E", sTag, sMessage + " (" + x + ")");
        }

        private static void Write(String sLevel, String sTag, String sMessage)
        {
            if (!Enabled) return;

            String sLine = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " " + sLevel + "/" + sTag + ": " + sMessage + Environment.NewLine;
            try
            {
                lock (SyncLock)
                {
                    File.AppendAllText(Path.Combine(App.AppDataPath, App.LogFile), sLine);
                }
            }
            catch (Exception)
            {
                // A log that can't be written is not a reason to stop
            }
        }
    }
}
