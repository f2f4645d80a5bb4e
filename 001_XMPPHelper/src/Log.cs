/*
 * Writes diagnostic lines to the console and, once Initialize finds a non-empty log folder in the
 * current user's registry, also appends them to a file there, each with a running number and
 * timestamp.
 */
using System;
using System.IO;
using Microsoft.Win32;

namespace XMPPHelper
{
    public class Log
	{
		public static int Line = 1;
		public static bool Enabled = false;
		public static string FilePath = null;
		private static object syncLock = new object ();

		public static void log (string sLogLine, Exception e)
		{
			log (sLogLine + " (" + e.ToString () + ")");
		}

		public static void log (string sLogLine)
		{
			Console.Out.WriteLine(sLogLine);

			if (!Enabled) {
				return;
			}

			// The lock keeps numbering and appends in order across threads; Line only advances for
			// lines written to the file.
			lock (syncLock) {
				DateTime n = DateTime.Now;

				using (StreamWriter sw = new StreamWriter (FilePath, true)) {
					sLogLine = "<" + Convert.ToString (Line) + "> (" + n.ToString () + ") " + sLogLine;
					sw.WriteLine (sLogLine);
					sw.Close ();
				}
				Line++;
			}
		}

		public static void Initialize()
		{
			string val = (string)Registry.GetValue("HKEY_CURRENT_USER\\Software\\BradaVex", "PPCLog", null);

			if (val != null && val.Length > 0) {
				Enabled = true;
				FilePath = Path.Combine (val, "BriveNoLog.txt");
			} else {
				Enabled = false;
				FilePath = null;
			}
		}

	}
}
