/*
 * Builds Firebase Cloud Messaging messages for a single device token and sends them. The two
 * public senders assemble a data dictionary with an action, an optional IP address and a fresh
 * unique id, then pass it to SendMessage. SendMessage adds a notification titled with the app name
 * and sends synchronously through the default FirebaseMessaging instance. That instance depends on
 * AppInstance, which lazily creates the default FirebaseApp from a Google credential decrypted in
 * memory from hex constants. Failures come back as false, with a short reason in sError only for
 * Firebase messaging errors.
 */
using FirebaseAdmin;
using FirebaseAdmin.Messaging;
using Google.Apis.Auth.OAuth2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;

namespace FirebaseMessagingHelper {
    internal static class FirebaseCloudMessagingHelper {
        private const string TAG = "FirebaseCloudMessagingHelper";

        /// <summary>
        /// Keys of the data payload delivered with each message; the receiving app must read the
        /// same strings.
        /// </summary>
        private const string MESSAGE_DATA_NAME = "DPC.FCM.Name";
        private const string MESSAGE_DATA_PHONE = "DPC.FCM.Phone";
        private const string MESSAGE_DATA_ACTION = "DPC.FCM.Action";
        private const string MESSAGE_DATA_MESSAGE = "DPC.FCM.Message";
        private const string MESSAGE_DATA_ID = "DPC.FCM.ID";
        private const string MESSAGE_DATA_IPADDRESS = "DPC.FCM.IPAddress";
        private const string ACTION_START_WIFI_SYNC = "Action.StartWifiSync";

        private const string CredentialEncryptedData = "<ENCRYPTED_CREDENTIAL_DATA_HEX>";
        private const string CredentialEncryptedKey = "<ENCRYPTED_CREDENTIAL_KEY_HEX>";
        private const string CredentialEncryptedIV = "<ENCRYPTED_CREDENTIAL_IV_HEX>";

        /// <summary>
        /// Decrypts the JSON on every access and wraps its UTF-8 bytes in a new stream that the
        /// caller owns and disposes. A blank decryption result yields null, which AppInstance
        /// treats as a missing credential.
        /// </summary>
        private static Stream CredentialStream {
            get {
                string sCredentialJson = AesEncryptionHelper.DecryptString(AesEncryptionHelper.FromHexString(CredentialEncryptedData), AesEncryptionHelper.FromHexString(CredentialEncryptedKey), AesEncryptionHelper.FromHexString(CredentialEncryptedIV));
                if(!string.IsNullOrWhiteSpace(sCredentialJson)) {
                    return new MemoryStream(Encoding.UTF8.GetBytes(sCredentialJson));
                }
                return null;
            }
        }

        /// <summary>
        /// Cached once creation succeeds. While it stays null, each access retries creation, so a
        /// failure during one send does not block later ones.
        /// </summary>
        private static FirebaseApp _AppInstance = null;
        private static FirebaseApp AppInstance {
            get {
                if(_AppInstance==null) {
                    try {
                        GoogleCredential credential = null;
                        using (var stream = CredentialStream) {
                            if (stream != null) {
                                credential = GoogleCredential.FromStream(stream);
                            }
                        }
                        if(credential != null) {
                            // Creating the app without a name registers it as the default
                            // FirebaseApp, which FirebaseMessaging.DefaultInstance in SendMessage
                            // relies on.
                            _AppInstance = FirebaseApp.Create(new AppOptions() {
                                Credential = credential,
                            });
                        }
                        else {
                            Log.e(TAG, "AppInstance failed to be created");
                        }
                    } catch(Exception ex) {
                        Log.e(TAG, "AppInstance [get] failed", ex);
                    }
                }
                return _AppInstance;
            }
        }

        /// <summary>
        /// Validates in the order app, token, data, so a missing credential is reported even when
        /// the token is also blank. Each early failure returns false with sError null.
        /// </summary>
        private static bool SendMessage(string sToken, Dictionary<string, string> values, string sNotificationText, out string sError) {
            sError = null;
            if(AppInstance==null) {
                Log.d(TAG, "SendMessage() failed to load AppInstance (" + sNotificationText + ")");
                return false;
            }
            if(string.IsNullOrWhiteSpace(sToken)) {
                Log.d(TAG, "SendMessage() failed, invalid token (" + sNotificationText + ")");
                return false;
            }
            if(values == null) {
                Log.d(TAG, "SendMessage() failed, invalid data (" + sNotificationText + ")");
                return false;
            }
            bool bRet = false;
            Log.d(TAG, "SendMessage(" + sNotificationText + ")");
            try {
                Message firebaseMessage = new FirebaseAdmin.Messaging.Message();
                // Whitespace around the token is trimmed before sending, since tokens passed
                // through the pipe arrive as given.
                firebaseMessage.Token = sToken.Trim();
                firebaseMessage.Data = values;

                firebaseMessage.Notification = new FirebaseAdmin.Messaging.Notification();
                // App.GetString("AppName") returns the AppName property rather than a resource.
                // The same title and body are set on both the generic notification and the
                // Android-specific one, with a fixed tag on Android.
                firebaseMessage.Notification.Title = App.GetString("AppName");
                firebaseMessage.Notification.Body = sNotificationText;

                firebaseMessage.Android = new AndroidConfig();
                firebaseMessage.Android.Notification = new AndroidNotification();
                firebaseMessage.Android.Notification.Title = App.GetString("AppName");
                firebaseMessage.Android.Notification.Body = sNotificationText;
                firebaseMessage.Android.Notification.Tag = "FirebaseMessagingHelper";

                Task<string> response = FirebaseMessaging.DefaultInstance.SendAsync(firebaseMessage);

                // Wait blocks the calling thread until the send completes and wraps any failure in
                // an AggregateException, which is why the handler below unwraps InnerException.
                response.Wait();
                Log.d(TAG, "SendMessage() Result: " + response.Result);
                bRet = true;
            }
            catch(Exception ex) {
                bool bHandled = false;
                if(ex is AggregateException) {
                    FirebaseMessagingException messagingException = (ex as AggregateException).InnerException as FirebaseMessagingException;
                    if(messagingException != null) {
                        // A NotFound error maps to the localized InvalidFCMID resource. Any other
                        // Firebase code is reported by its enum name, such as Unavailable, and
                        // these handled cases are not logged here.
                        if(messagingException.ErrorCode == ErrorCode.NotFound) {
                            sError = App.GetString("InvalidFCMID");
                        }
                        else {
                            sError = messagingException.ErrorCode.ToString();
                        }
                        bHandled = true;
                    }
                }
                // Any other exception is logged with its details and leaves sError null.
                if(!bHandled) {
                    Log.e(TAG, "SendMessage() failed (" + sNotificationText + ")", ex);
                }
            }
            return bRet;
        }

        /// <summary>
        /// Builds the Wi-Fi sync payload: blank notification text becomes "Wi-Fi Sync", and the IP
        /// address key is added only when it is non-blank. For example, token "abc", IP "" and null
        /// text send data holding only the action and a new GUID id, with body "Wi-Fi Sync".
        /// </summary>
        public static bool SendStartWifiSyncMessage(string sToken, string sIPAddress, string sNotificationText, out string sError) {
            sError = null;
            if(string.IsNullOrWhiteSpace(sToken)) {
                Log.d(TAG, "SendStartWifiSyncMessage() failed, invalid token");
                return false;
            }
            Log.d(TAG, "SendStartWifiSyncMessage() START");
            Dictionary<string, string> values = new Dictionary<string, string>();
            if(string.IsNullOrWhiteSpace(sNotificationText)){
                sNotificationText = "Wi-Fi Sync";
            }
            if(!string.IsNullOrWhiteSpace(sIPAddress)) {
                values[MESSAGE_DATA_IPADDRESS] = sIPAddress;
            }
            values[MESSAGE_DATA_ACTION] = ACTION_START_WIFI_SYNC;
            // A new GUID per call gives each message a distinct id, even when the same request is
            // repeated.
            values[MESSAGE_DATA_ID] = Guid.NewGuid().ToString();
            bool bRet = SendMessage(sToken, values, sNotificationText, out sError);
            Log.d(TAG, "SendStartWifiSyncMessage() END");
            return bRet;
        }

        /// <summary>
        /// Passes the action through unchanged, null included, and sets no default notification
        /// text, unlike SendStartWifiSyncMessage.
        /// </summary>
        public static bool SendStartSyncMessage(string sToken, string sAction, string sNotificationText, out string sError) {
            sError = null;
            if(string.IsNullOrWhiteSpace(sToken)) {
                Log.d(TAG, "SendStartSyncMessage() failed, invalid token");
                return false;
            }
            Log.d(TAG, "SendStartSyncMessage() START");
            Dictionary<string, string> values = new Dictionary<string, string>();
            values[MESSAGE_DATA_ACTION] = sAction;
            values[MESSAGE_DATA_ID] = Guid.NewGuid().ToString();
            bool bRet = SendMessage(sToken, values, sNotificationText, out sError);
            Log.d(TAG, "SendStartSyncMessage() END");
            return bRet;
        }

        private static void CreateEncryptedCredentialDataForCode() {
            // google-server-key.json
            string sJson = System.IO.File.ReadAllText(System.IO.Path.Combine(App.AppDataPath, "google-server-key.json"));
            byte[] SHA256Key = null;
            byte[] IV = null;
            byte[] encrypted = null;
            StringBuilder sb = new StringBuilder();
            encrypted = AesEncryptionHelper.EncryptStringRandom(sJson, out SHA256Key, out IV);
            if(encrypted!=null && SHA256Key!=null && IV!=null) {
                sb.Append("private const string CredentialEncryptedData = \"" + AesEncryptionHelper.ToHexString(encrypted) + "\";\n");
                sb.Append("private const string CredentialEncryptedKey = \"" + AesEncryptionHelper.ToHexString(SHA256Key) + "\";\n");
                sb.Append("private const string CredentialEncryptedIV = \"" + AesEncryptionHelper.ToHexString(IV) + "\";\n");
                Log.d(TAG, "CreateEncryptedCredentialDataForCode()\n" + sb.ToString());
            }
        }
    }
}
