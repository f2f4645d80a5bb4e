using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;

namespace NotificationHelper
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private const String TAG = "App";

        private const String ARGUMENT_MESSAGE = "message";
        private const String ARGUMENT_ID = "id";
        private const String ARGUMENT_CLEAR = "clear";
        private const String ARGUMENT_CALLBACK = "callback";
        private const String ARGUMENT_CALLBACK_ARGS = "callbackargs";
        private const String ARGUMENT_LOG = "log";

        /// <summary>
        ///  Log file management
        ///   Folder and file name of the log file, taken from the -log argument
        /// </summary>
        public static String AppDataPath { get; set; }
        public static String LogFile { get; set; }

 
        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
        }

        /// <summary>
        ///  Application was just launched
        /// </summary>
        /// <param name="e"></param>
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Arguments are passed as -name=value (or just -name) ...
            // ... so we'll always create a dictionary where the value is ...
            // ... null if there was no value given

            // For debugging / logging purposes - create a string of the command lines ...

            if (e.Args == null)
            {
                Console.WriteLine("Args: null");
            }
            else
            {
                // Dump the command line args
                String sArgs = "";
                foreach (String sArg in e.Args)
                {
                    if (sArgs.Length > 0) sArgs += ", ";
                    sArgs += sArg;
                }

                // Write it out - attach to Visual Studio for visibility
                System.Diagnostics.Debug.WriteLine("Args: " + sArgs);
            }

            // If there's no arguments then there's nothing to do ...
            // ... if not then we're going to try to send a message

            if ((e.Args == null) || (e.Args.Length==0))
            {
                Environment.Exit(0);
                return;
            }

            // Try running, in case something goes wrong
            String sMessage = null;
            String sID = null;
            String sCallback = null;
            String sCallbackArgs = null;
            String sClear= null;
            string sLog = null;

            bool bWasCurrentProcessToastActivated = false;

            // Create a dictionary of the command line arguments and their associated values
            // Accept us being called from a toast
            try
            {
                // This is checked before parsing, because the launch-by-toast path further down
                // depends on it. The "-ToastActivated" argument that comes with such a launch is
                // skipped during parsing, so it never reaches the dictionary.
                if (ToastNotificationManagerCompat.WasCurrentProcessToastActivated())
                {
                    bWasCurrentProcessToastActivated = true;
                }

                // Build a dictionary of the command line options and any values
                Dictionary<String, String> CommandLineArgs = new Dictionary<string, string>();
                foreach (String sArg in e.Args)
                {
                    // Ignore empty values
                    if (String.IsNullOrWhiteSpace(sArg)) continue;

                    // Skip if this is the toast parameter
                    if (sArg.Equals("-ToastActivated", StringComparison.InvariantCultureIgnoreCase)) continue;

                    // Specifically reject non arguments ...
                    if (!sArg.StartsWith("-"))
                    {
                        continue;
                    }

                    // See if there's an equals sign - and split at the equals sign if so
                    int nEquals = sArg.IndexOf("=");

                    // Optionally there's a value with an equals sign
                    String sName = null;
                    String sValue = null;
                    if (nEquals>=0)
                    {
                        // Both parsers drop the first character of the name, which is the leading
                        // '-' here. For "-id=42" this gives name "id" and value "42". For
                        // "-clear=" it gives name "clear" and an empty value, which is later
                        // treated as no value.
                        sName = sArg.Substring(1, nEquals-1);
                        sValue = sArg.Substring(nEquals + 1);
                    }
                    else
                    {
                        sName = sArg.Substring(1);
                    }

                    // Names are lowercased so "-ID" and "-id" land on the same key. A repeated
                    // name overwrites, so the last one given on the command line wins.
                    CommandLineArgs[sName.ToLower()] = sValue;
                }

                // Decode the messaging command line arguments ...
                if (CommandLineArgs.ContainsKey(ARGUMENT_MESSAGE))
                {
                    sMessage = CommandLineArgs[ARGUMENT_MESSAGE];
                }
                if (CommandLineArgs.ContainsKey(ARGUMENT_ID))
                {
                    sID = CommandLineArgs[ARGUMENT_ID];
                }
                if (CommandLineArgs.ContainsKey(ARGUMENT_CALLBACK))
                {
                    sCallback = CommandLineArgs[ARGUMENT_CALLBACK];
                }
                if (CommandLineArgs.ContainsKey(ARGUMENT_CALLBACK_ARGS))
                {
                    sCallbackArgs = CommandLineArgs[ARGUMENT_CALLBACK_ARGS];
                }
                if (CommandLineArgs.ContainsKey(ARGUMENT_CLEAR))
                {
                    sClear = CommandLineArgs[ARGUMENT_CLEAR];
                }
                if (CommandLineArgs.ContainsKey(ARGUMENT_LOG))
                {
                    sLog = CommandLineArgs[ARGUMENT_LOG];
                }

                // There should be an ID - but in the case where there's no ID we need to make it up ...
                if (String.IsNullOrWhiteSpace(sID))
                {
                    // Without an ID, every message shares the tag "default". A second message is
                    // then not shown while the first is still in the history.
                    sID = "default";
                }

                // -log - optionally specify a log file, with a specific path
                if (!String.IsNullOrWhiteSpace(sLog))
                {
                    // Split the path into folder and file name
                    FileInfo fi = new System.IO.FileInfo(sLog);
                    // fi.Directory is derived from the path, so a bare file name resolves against
                    // the current working directory.
                    AppDataPath = fi.Directory.FullName;
                    LogFile = fi.Name;

                    // Log output
                    Log.Enabled = true;
                    Log.d(TAG, "Log enabled");

                    String sCommandLine = "";
                    foreach (String key in CommandLineArgs.Keys)
                    {
                        if (sCommandLine.Length>0)
                        {
                            sCommandLine += " ";
                        }
                        sCommandLine += "[" + key + "=" + CommandLineArgs[key] + "]";
                    }
                    Log.d(TAG, "Arguments: " + sCommandLine);
                }

                // -clear - optionally clear out a specific notification or all notifications
                if (CommandLineArgs.ContainsKey(ARGUMENT_CLEAR))
                {
                    if (!String.IsNullOrWhiteSpace(sClear))
                    {
                        NotificationManager.ClearNotification(sClear);
                    }
                    else
                    {
                        NotificationManager.ClearNotifications();
                    }
                }


                // -message - if set then generate a toast
                if (!String.IsNullOrWhiteSpace(sMessage))
                {
                    // Only send the message if a notification with this ID isn't already shown
                    if (NotificationManager.IsNotificationsEnabled)
                    {
                        Log.d(TAG, "OnStartup() Sending message: " + sMessage);

                        // A toast whose tag is already in the history is not sent again.
                        // Re-running with the same ID and a different message therefore leaves the
                        // old text on screen.
                        bool bWasMyMessageSent = NotificationManager.IsNotification(sID);
                        if (bWasMyMessageSent == false)
                        {
                            NotificationManager.SendNotification(sID, sMessage, sCallback, sCallbackArgs);
                        }
                        else
                        {
                            Log.d(TAG, "OnStartup() Message already exists, not re-sending");
                        }

                        // The loop polls the history every 100 ms and gives up after 51 checks,
                        // about 5.1 seconds. "Sent" is written whether the toast appeared or the
                        // wait timed out.
                        int nTimeout = 0;
                        while (NotificationManager.IsNotification(sID) == false)
                        {
                            Log.d(TAG, "Waiting...");
                            Thread.Sleep(100);
                            nTimeout += 1;
                            if (nTimeout > 50) break;
                        }

                        Console.Out.WriteLine("Sent");
                    }
                    else
                    {
                        Console.Out.WriteLine("Disabled");
                    }

                    // Notification is delivered - no need to remain in memory, just exit
                    // We deliver the message then exit
                    Log.d(TAG, "Shutting down");
                    // The process exits without waiting for activation. A click on the toast later
                    // starts a new instance through the toast-activated path.
                    Environment.Exit(0);
                }
                else if (bWasCurrentProcessToastActivated)
                {
                    // Launched because the user activated a toast

                    // Subscribe to events
                    ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;

                    // Don't terminate on our own - we terminate after we handle the message
                    ShutdownMode = ShutdownMode.OnExplicitShutdown;
                    Log.d(TAG, "OnStartup() Launched from notification");
                }
                else
                {
                    Log.d(TAG, "OnStartup() No parameters specified");
                    // This is reached when there is no message and no toast launch, for example
                    // with only -clear or -log given.
                    Environment.Exit(0);
                }
            }
            catch (Exception x)
            {
                // Any failure is logged and the windowless process exits, reporting the failure
                Log.e(TAG, "OnStartup()", x);
                Environment.Exit(1);
            }
        }

        /// <summary>
        ///  We got called as the result of a callback
        /// </summary>
        /// <param name="e"></param>
        private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
        {
            // See if there's an argument ...
            if (!String.IsNullOrWhiteSpace(e.Argument))
            {
                Log.d(TAG, "ToastNotificationManagerCompat_OnActivated()");

                // Parse the arguments ...
                List<String> args = Utility.StringToList(e.Argument, ";");

                // Create a dictionary of the command line options and any values
                Dictionary<String, String> CommandLineArgs = new Dictionary<string, string>();
                foreach (String sArg in args)
                {
                    // See if there's an equals sign - and split at the equals sign if so
                    int nEquals = sArg.IndexOf("=");

                    // Optionally there's a value with an equals sign
                    String sName = null;
                    String sValue = null;
                    if (nEquals >= 0)
                    {
                        // The leading character is dropped here as well. This assumes the toast
                        // arguments were built with "-callback" and "-callbackargs" keys, as
                        // SendNotification does.
                        sName = sArg.Substring(1, nEquals - 1);
                        sValue = Uri.UnescapeDataString(sArg.Substring(nEquals + 1));
                    }
                    else
                    {
                        sName = sArg.Substring(1);
                    }

                    CommandLineArgs[sName.ToLower()] = sValue;
                }

                // Decode the messaging command line arguments ...
                String sCallback = (CommandLineArgs.ContainsKey(ARGUMENT_CALLBACK)) ? CommandLineArgs[ARGUMENT_CALLBACK] : "";
                String sCallbackArgs = (CommandLineArgs.ContainsKey(ARGUMENT_CALLBACK_ARGS)) ? CommandLineArgs[ARGUMENT_CALLBACK_ARGS] : "";

                // Now try launching the callback - using the program's default handler
                if (!String.IsNullOrWhiteSpace(sCallback))
                {
                    try
                    {
                        // The callback is started through the shell's default handler, so it can
                        // be a document or a URL as well as an executable. A failure to start is
                        // logged, and the notifications are still cleared afterwards.
                        Process.Start(new ProcessStartInfo(sCallback, sCallbackArgs) { UseShellExecute = true });
                    }
                    catch (Exception x)
                    {
                        Log.e(TAG, "ToastNotificationManagerCompat_OnActivated()", x);
                    }
                }
            }


            // Clear out the notification
            NotificationManager.ClearNotifications();
            Environment.Exit(0);
        }
    }
}
