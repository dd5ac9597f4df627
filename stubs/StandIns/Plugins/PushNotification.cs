// Stand-in for Plugin.FirebasePushNotification (not the real library): no Firebase here; a data message arrives when
// the phone user types `push KEY=VALUE...`, and the phone hands it to Receive, which raises OnNotificationReceived.
using System;
using System.Collections.Generic;

namespace Plugin.FirebasePushNotification
{
    public delegate void FirebasePushNotificationDataEventHandler(object source, FirebasePushNotificationDataEventArgs e);

    public class FirebasePushNotificationDataEventArgs : EventArgs
    {
        public FirebasePushNotificationDataEventArgs(IDictionary<string, object> data) { Data = data; }
        public IDictionary<string, object> Data { get; }
    }

    public static class CrossFirebasePushNotification
    {
        public static FirebasePushNotificationManager Current { get; } = new FirebasePushNotificationManager();
    }

    public sealed class FirebasePushNotificationManager
    {
        public event FirebasePushNotificationDataEventHandler OnNotificationReceived;

        /// <summary>A data message arrives (the phone's `push` command); raised on the caller's thread.</summary>
        internal void Receive(IDictionary<string, object> data)
            => OnNotificationReceived?.Invoke(this, new FirebasePushNotificationDataEventArgs(data));
    }
}
