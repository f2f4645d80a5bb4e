using Microsoft.Toolkit.Uwp.Notifications;
using System;
using System.Collections.Generic;
using Windows.UI.Notifications;

namespace NotificationHelper
{
    /// <summary>
    /// Thin wrapper over the toast history, where notifications are identified by their Tag. The
    /// sID passed to each method plays that role.
    /// </summary>
    public static class NotificationManager
    {
        private const String TAG = "NotificationManager";


        /// <summary>
        ///  Send a notification, tagged with the given ID
        ///  
        ///  If a callback accompanies the notification then it is passed along ...
        ///  ... as toast arguments, to be launched when the toast is activated
        /// 
        /// sID - The toast ID
        /// sMessage - The message to send
        /// sCallback - an executable to work with
        /// sCallbackArgs - arguments to the callback
        /// </summary>
        public static bool SendNotification(String sID, String sMessage, String sCallback, String sCallbackArgs)
        {
            // Check paramaters
            if (String.IsNullOrWhiteSpace(sMessage))
            {
                Log.d(TAG, "SendNotification() failed, invalid message");
                return false;
            }

            Log.d(TAG, "SendNotification(" + sMessage + ", " + sID + ")");

            bool bDelivered = false;

            try
            {
                // Build the toast content
                var oToast = new ToastContentBuilder()
                    .AddText(sMessage);
                // The keys include the '-' prefix because the activation handler strips the first
                // character of each key. Null callback values are passed through as they are.
                oToast.AddArgument("-callback", sCallback);
                oToast.AddArgument("-callbackargs", sCallbackArgs);

                oToast.Show(toast =>
                {
                    // The ID property of the toast
                    toast.Tag = sID;

                    // Subscribe to failure events
                    toast.Failed += Toast_Failed;
                });

                // Set only once Show has returned without throwing.
                bDelivered = true;
                Log.d(TAG, "SendNotification() Notification sent");
            }
            catch (System.Exception x)
            {
                Log.e(TAG, "SendNotification()", x);
            }

            // Return the results
            return bDelivered;
        }


        /// <summary>
        ///  Got some sort of failure attempting to deliver the toast - log it
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="args"></param>
        private static void Toast_Failed(ToastNotification sender, ToastFailedEventArgs args)
        {
            Log.e(TAG, "Toast_Failed()", args.ErrorCode);
        }


        /// <summary>
        ///  Clear out all the notifications in the queue
        /// </summary>
        public static bool ClearNotifications()
        {
            Log.d(TAG, "ClearNotifications()");
            ToastNotificationManagerCompat.History.Clear();
            return true;
        }

        /// <summary>
        ///  With this method we clear out a specific notification
        /// </summary>
        public static bool ClearNotification(String sID)
        {
            Log.d(TAG, "ClearNotifications(" + sID + ")");
            // Remove is called only when a toast with this tag is present in the history. The
            // method returns true either way, so callers cannot tell whether anything was removed.
            if (IsNotification(sID))
            {
                ToastNotificationManagerCompat.History.Remove(sID);
            }
            return true;
        }

        /// <summary>
        ///  Does this notification exist in the cache?
        /// </summary>
        public static bool IsNotification(String sID)
        {
            return (FindNotification(sID) != null);
        }

        /// <summary>
        ///  Find the notification in the cache, or null if it's not found
        /// </summary>
        public static ToastNotification FindNotification(String sID)
        {
            // Try to find this entry in the list of messages ...
            ToastNotification oNotification = null;
            foreach (var toast in ToastNotificationManagerCompat.History.GetHistory())
            {
                // Match on the toast's tag
                if (String.Equals(toast.Tag, sID))
                {
                    oNotification = toast;
                    break;
                }
            }

            // Return the object found
            return oNotification;
        }

        public static bool IsNotificationsEnabled
        {
            get
            {
                // Verify that notifications are enabled
                NotificationSetting oNotify = ToastNotificationManagerCompat.CreateToastNotifier().Setting;
                if (oNotify != NotificationSetting.Enabled)
                {
                    Log.d(TAG, "IsNotificationsEnabled returning " + oNotify.ToString());
                }

                return oNotify == NotificationSetting.Enabled;
            }
        }
    }
}
