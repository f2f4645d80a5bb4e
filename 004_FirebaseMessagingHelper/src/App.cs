/*
 * Runs as a short-lived helper process that takes one request over a named pipe and forwards it as
 * a Firebase push message. OnStartup parses the command line and, when a pipe name is given,
 * OpenPipeListener opens the pipes and starts WaitForPipeMessage. WaitForPipeMessage reads one
 * request on a background task and hands the decoded list to OnPipeMessage on the UI thread.
 * OnPipeMessage routes to a send-and-exit handler that calls FirebaseCloudMessagingHelper, closes
 * the pipes and ends the process with exit code 0 on success or 1 on failure. Without a usable
 * pipe name the process exits at once with code 0.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace FirebaseMessagingHelper {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {
        private const string TAG = "App";

        /// <summary>
        /// Wire values for the first integer parameter of each pipe request; the sender and
        /// WaitForPipeMessage must agree on these numbers, and each one fixes what the three
        /// strings that follow mean.
        /// </summary>
        public enum PipeMessage {
            SendMessageAndExit = 0,
            SendSyncMessageAndExit = 1,
        }

        public const string DATETIME_FORMAT_CL = "yyyy-MM-dd HH:mm:ss";
        public const string DATETIME_FORMAT_CL_MILLISECONDS = "yyyy-MM-dd HH:mm:ss.fff";
        public const string DATE_FORMAT_CL = "yyyy-MM-dd";

        /// <summary>
        /// Shared between the UI thread and the background read task; created once in
        /// OpenPipeListener and reused when the pipes are closed and reopened.
        /// </summary>
        private SellazaPipeHelper PipeListener;
        /// <summary>
        /// Checked by the read task and by its continuation; while it is false, each finished read
        /// immediately starts another wait.
        /// </summary>
        private bool PipeListenerCancel;
        private Task<List<Object>> PipeListenerTask;

        private string PipeName { get; set; }
        public bool ShowDebugPrompt;

        /// <summary>
        /// Set from the current user's registry when the class is first used, then overwritten in
        /// OnStartup if an appdatapath argument is given.
        /// </summary>
        public static string AppDataPath { get; set; } = GetAppDataPathFromRegistry();
        public static string LogFile { get; } = "FirebaseMessagingHelper.log";

        public static bool IsLibrary { get; } = false;
        public static string AppName { get; } = "BradaVex";

        public static string RegistryAppPathCL {
            get {
                return @"Software\BradaVex\BradaVex\DataPath";
            }
        }

        public static string GetAppDataPathFromRegistry() {
            return RegistryHelper.GetString(Registry.CurrentUser, RegistryAppPathCL, @"c:\program files (x86)\companionlink", null);
        }

        /// <summary>
        /// Resolves a string resource by key. Blank keys give an empty string, and the key AppName
        /// gives the AppName property instead of a resource. Any other key goes through
        /// Application.FindResource, which throws when the key is not found, and the cast throws if
        /// the resource is not a string.
        /// </summary>
        public static string GetString(string sResourceID) {
            if(string.IsNullOrWhiteSpace(sResourceID)) {
                return "";
            }
            string sRet = "";
            if(sResourceID == "AppName") {
                sRet = AppName;
            }
            else {
                return (string)Current.FindResource(sResourceID);
            }
            return sRet;
        }

        /// <summary>
        /// Formats a resource with up to three arguments, using only the leading run of non-null
        /// values. With value1 "a", value2 null and value3 "c", only "a" reaches string.Format;
        /// with value1 null the resource is returned unformatted. Unlike the one-argument overload,
        /// AppName gets no special case here.
        /// </summary>
        public static string GetString(string sResourceID, string value1, string value2 = null, string value3 = null) {
            string sRet = (string)Current.FindResource(sResourceID);
            if(value1 != null && value2 != null && value3 != null) {
                sRet = string.Format(sRet, value1, value2, value3);
            }
            else if(value1 != null && value2 != null) {
                sRet = string.Format(sRet, value1, value2);
            }
            else if(value1 != null) {
                sRet = string.Format(sRet, value1);
            }
            return sRet;
        }

        private static string GetCommandValue(string sArg) {
            if(sArg==null || !sArg.Contains(@"=")) {
                return null;
            }
            // Returns everything after the first equals sign, so "-pipename=a=b" yields "a=b" and
            // "-pipename=" yields an empty string, which OnStartup then treats as no pipe name.
            return sArg.Substring(sArg.IndexOf(@"=") + 1);
        }

        /// <summary>
        /// Reads the command line, enables logging and then either opens the pipe listener or exits
        /// the process.
        /// </summary>
        protected override void OnStartup(StartupEventArgs e) {
            base.OnStartup(e);
            bool bLog = true;
            bool bExit = false;

            if(e.Args != null && e.Args.Length != 0) {
                // Each recognized option accepts a leading dash, a slash or no prefix and is
                // matched without regard to case. A later occurrence of the same option overrides
                // an earlier one, and unrecognized arguments are ignored.
                foreach(string sArg in e.Args) {
                    if(sArg.StartsWith("-appdatapath=", StringComparison.InvariantCultureIgnoreCase) ||
                        sArg.StartsWith("appdatapath=", StringComparison.InvariantCultureIgnoreCase) ||
                        sArg.StartsWith("/appdatapath=", StringComparison.InvariantCultureIgnoreCase)) {
                        AppDataPath = GetCommandValue(sArg);
                    }
                    else if(sArg.Equals("-log", StringComparison.InvariantCultureIgnoreCase) ||
                        sArg.Equals("log", StringComparison.InvariantCultureIgnoreCase) ||
                        sArg.Equals("/log", StringComparison.InvariantCultureIgnoreCase)) {
                        bLog = true;
                    }
                    else if(sArg.StartsWith("-pipename=", StringComparison.InvariantCultureIgnoreCase) ||
                        sArg.StartsWith("pipename=", StringComparison.InvariantCultureIgnoreCase) ||
                        sArg.StartsWith("/pipename=", StringComparison.InvariantCultureIgnoreCase)) {
                        PipeName = GetCommandValue(sArg);
                    }
                    else if(sArg.Equals("-showdebugprompt", StringComparison.InvariantCultureIgnoreCase) ||
                        sArg.Equals("showdebugprompt", StringComparison.InvariantCultureIgnoreCase) ||
                        sArg.Equals("/showdebugprompt", StringComparison.InvariantCultureIgnoreCase)) {
                        ShowDebugPrompt = true;
                    }
                }
            }

            if(bLog) {
                Log.Enabled = true;
                Log.d(TAG, "Logging enabled");
            }

            // Dump command-line args
            if(e.Args!=null) {
                Log.d(TAG, "Args: " +e.Args.Length);
                for(int nIndex = 0; nIndex < e.Args.Length; nIndex++) {
                    Log.d(TAG, "Arg: " + e.Args[nIndex]);
                }
            }

            // A pipe name that is missing, empty or only whitespace ends the process with exit
            // code 0, since there is no channel to receive a request on.
            if(string.IsNullOrWhiteSpace(PipeName)) {
                Log.d(TAG, "Pipes not specified");
                bExit = true;
            }
            else {
                OpenPipeListener();
            }
            if(bExit) {
                Environment.Exit(0);
            }
        }

        /// <summary>
        /// Returns early when the helper is already connected. Otherwise it reuses or creates the
        /// helper and opens both pipes under the same name before starting the read loop.
        /// </summary>
        protected void OpenPipeListener() {
            if(PipeListener!=null && PipeListener.IsConnected) {
                return;
            }
            if(PipeListener == null) {
                PipeListener = new SellazaPipeHelper();
            }
            string sPipeName = PipeName;
            if(PipeListener.OpenPipes(sPipeName, sPipeName)) {
                Log.d(TAG, "OpenPipeListener() opened pipes");
                PipeListenerCancel = false;
                // The message box blocks this thread until it is dismissed, so WaitForPipeMessage
                // starts only after it is closed.
                if(ShowDebugPrompt) {
                    MessageBox.Show("Connect now");
                }
                WaitForPipeMessage();
            }
            else {
                Log.d(TAG, "OpenPipeListener() failed to create pipes");
            }
        }

        /// <summary>
        /// Runs one blocking connect-and-read cycle on a thread-pool task; a continuation then
        /// starts the next cycle and dispatches what was read.
        /// </summary>
        private void WaitForPipeMessage() {
            PipeListenerTask = Task.Run<List<Object>>(() => {
                SellazaPipeHelper.SellazaPipeParameters pipeParameters = null;
                int nMessage = -1;
                List<Object> messageList = new List<Object>();
                try {
                    // If the first connect with a 10000 timeout fails, the pipes are recreated and
                    // connected once more unless the listener was cancelled. A second failure
                    // leaves the pipe disconnected, so no read happens and an empty list is
                    // returned.
                    if(!PipeListener.IsConnected) {
                        if(!PipeListener.ConnectPipes(10000)) {
                            if(!PipeListenerCancel) {
                                PipeListener.RecreatePipes();
                                PipeListener.ConnectPipes(10000);
                            }
                        }
                    }
                    if(!PipeListenerCancel && PipeListener.IsConnected) {
                        pipeParameters = PipeListener.ReadFromPipe2();
                        if(pipeParameters!=null) {
                            // The list starts with the message id as a boxed PipeMessage, followed
                            // by three strings read in the order the sender wrote them; for an id
                            // outside the enum only the id is added. For example, id 1 with "tok",
                            // "sync" and "Hello" gives [SendSyncMessageAndExit, "tok", "sync",
                            // "Hello"].
                            pipeParameters.ReadParameterInt(out nMessage);
                            messageList.Add((PipeMessage)nMessage);
                            switch((PipeMessage)nMessage) {
                                case PipeMessage.SendMessageAndExit: {
                                    string sToken = null, sIPAddress = null, sNotificationText = null;
                                    pipeParameters.ReadParameterString(out sToken);
                                    pipeParameters.ReadParameterString(out sIPAddress);
                                    pipeParameters.ReadParameterString(out sNotificationText);
                                    messageList.Add(sToken);
                                    messageList.Add(sIPAddress);
                                    messageList.Add(sNotificationText);
                                    break;
                                }
                                case PipeMessage.SendSyncMessageAndExit: {
                                    string sToken = null, sAction = null, sNotificationText = null;
                                    pipeParameters.ReadParameterString(out sToken);
                                    pipeParameters.ReadParameterString(out sAction);
                                    pipeParameters.ReadParameterString(out sNotificationText);
                                    messageList.Add(sToken);
                                    messageList.Add(sAction);
                                    messageList.Add(sNotificationText);
                                    break;
                                }
                            }
                        }
                    }
                } catch(Exception ex) {
                    // Any failure while connecting or reading closes and reopens the pipes and
                    // waits for a new connection. The list is then returned with whatever it held
                    // so far, so an id read before the failure is still dispatched.
                    Log.e(TAG, "WaitForPipeMessage()", ex);
                    string sPipeName = PipeName;
                    PipeListener.ClosePipes();
                    PipeListener.OpenPipes(sPipeName, sPipeName);
                    PipeListener.ConnectPipes(10000);
                }
                return messageList;
            });
            // FromCurrentSynchronizationContext captures the context of the thread calling
            // WaitForPipeMessage, so OnPipeMessage runs on the UI thread. Because the recursive
            // call is made from this continuation, every later cycle captures the same context.
            PipeListenerTask.ContinueWith((Task<List<Object>> message) => {
                if(!PipeListenerCancel) {
                    // The next wait is started before dispatching, so the listener is reading
                    // again while the current request is handled.
                    WaitForPipeMessage();
                }
                else {
                    Log.d(TAG, "WaitForPipeMessage() closing");
                }
                List<Object> list = message.Result;
                // list[0] holds a boxed PipeMessage, which unboxes to its underlying int. An empty
                // list, from a failed connect or a null read, gives -1 and nothing is dispatched.
                // The id is removed so the handlers receive only the three strings.
                int nMessage = (list!=null && list.Count>0) ? (int)list[0] : -1;
                if(nMessage != -1) {
                    list.RemoveAt(0);
                    OnPipeMessage((PipeMessage)nMessage, list);
                }
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void OnPipeMessage(PipeMessage message, List<Object> list) {
            Log.d(TAG, "OnPipeMessage(" + message.ToString() + ")");
            switch(message) {
                case PipeMessage.SendMessageAndExit: {
                    SendMessageAndExit(list);
                    break;
                }
                case PipeMessage.SendSyncMessageAndExit: {
                    SendSyncMessageAndExit(list);
                    break;
                }
                // Reached for any id read from the pipe that has no enum member, such as 5; the
                // process keeps running and the listener stays open.
                default:
                    Log.e(TAG, "OnPipeMessage(" + message.ToString() + ") Unsupported");
                    break;
            }
        }

        /// <summary>
        /// Closes the pipes and ends the process whatever the send result, so the process handles
        /// at most one supported request.
        /// </summary>
        private void SendMessageAndExit(List<Object> list) {
            bool bSent = SendMessage(list);
            PipeListener.ClosePipes();
            Log.d(TAG, "Exiting...");
            Environment.Exit(bSent ? 0 : 1);
        }

        private bool SendMessage(List<Object> list) {
            if(list == null || list.Count < 2) {
                Log.e(TAG, "SendMessage() Insufficient parameters");
                return false;
            }
            int nIndex = 0;
            // Positions follow the order WaitForPipeMessage stored them in: token, IP address,
            // notification text. The as cast turns any non-string entry into null.
            string sToken = list[nIndex++] as string;
            string sIPAddress = list[nIndex++] as string;
            string sNotificationText = list[nIndex++] as string;
            string sError = null;
            Log.d(TAG, "Sending message...");
            // The helper fills sError only for Firebase messaging errors; for other failures it
            // stays null and this log line shows no reason.
            bool bSent = FirebaseCloudMessagingHelper.SendStartWifiSyncMessage(sToken, sIPAddress, sNotificationText, out sError);
            if(!bSent) {
                Log.e(TAG, "SendMessage() failed: " + sError);
            }
            Log.d(TAG, "Done sending message");
            return bSent;
        }

        private void SendSyncMessageAndExit(List<Object> list) {
            bool bSent = SendSyncMessage(list);
            PipeListener.ClosePipes();
            Log.d(TAG, "Exiting...");
            Environment.Exit(bSent ? 0 : 1);
        }

        private bool SendSyncMessage(List<Object> list) {
            if(list == null || list.Count < 2) {
                Log.e(TAG, "SendSyncMessage() Insufficient parameters");
                return false;
            }
            int nIndex = 0;
            // Positions are token, action and notification text, matching the
            // SendSyncMessageAndExit branch of WaitForPipeMessage.
            string sToken = list[nIndex++] as string;
            string sAction = list[nIndex++] as string;
            string sNotificationText = list[nIndex++] as string;
            string sError = null;
            Log.d(TAG, "Sending message...");
            bool bSent = FirebaseCloudMessagingHelper.SendStartSyncMessage(sToken, sAction, sNotificationText, out sError);
            if(!bSent) {
                Log.e(TAG, "SendSyncMessage() failed: " + sError);
            }
            Log.d(TAG, "Done sending message");
            return bSent;
        }
    }
}
