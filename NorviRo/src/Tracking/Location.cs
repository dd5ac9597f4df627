/*
 * Runs the background location loop until the token is cancelled. Each pass sends the current
 * location through MainPage, or, while tracking is paused, shows a local notification after asking
 * for permission if needed. It then waits UserData.wayPointsFrequencyInSeconds. Errors are
 * broadcast as a LocationErrorMessage on the "LocationError" MessagingCenter channel, and the loop
 * carries on.
 */
using System;
using Xamarin.Essentials;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Plugin.LocalNotification;


namespace com.ralsarix.ralsarix.Tracking
{
    public class Location
    {
        bool stopping = false;
        public Location()
        {
        }
        public async Task Run(CancellationToken token)
        {
            // Returns at once, without entering the loop, when tracking is not enabled.
            if (!MainPage.LocationTrackingEnabled())
                return;
            while (!token.IsCancellationRequested)
            {
                try
                {
                    if (MainPage.GetLocationTracking())
                        await MainPage.SendCurrentLocation(false);
                    else
                    {
                        if (!await LocalNotificationCenter.Current.AreNotificationsEnabled())
                            await LocalNotificationCenter.Current.RequestNotificationPermission();
                        // Every pass uses the same NotificationId, 100.
                        var notification = new NotificationRequest
                        {
                            NotificationId = 100,
                            Title = "RalsaRix Tracking Paused",
                            Description = "Tracking Paused. Click to enable",
                            CategoryType = Plugin.LocalNotification.NotificationCategoryType.Alarm
                        };
                        await LocalNotificationCenter.Current.Show(notification);
                    }
                    int wayPointsFrequencyInSeconds=MainPage.UserData.wayPointsFrequencyInSeconds;
                    // Waits in one-second steps so cancellation is noticed within about a second.
                    // A frequency of 0 or less gives no wait at all.
                    for ( int i=0;i< wayPointsFrequencyInSeconds && !token.IsCancellationRequested;i++ )
                        await Task.Delay(1*1000);
                }
                catch (Exception ex)
                {
                    var message = new Messages.LocationErrorMessage
                    {
                        Exception = ex,
                    };
                    Xamarin.Forms.MessagingCenter.Send(message, "LocationError");
                    // After an error the whole wait is taken in one step, so cancellation takes
                    // effect only once that wait ends.
                    await Task.Delay(MainPage.UserData.wayPointsFrequencyInSeconds * 1000);
                }
            }
        }
    }
}
