/*
 * Builds the About page. On construction it hides the navigation bar and, when the user setting
 * asks for it, replaces the title logo with one stored in the SetupData table. It then reads the
 * geofence distance and mobile flag bitmask from that table and turns the set bits into a text
 * list placed right after the build number. The page also shows the notification token and the
 * local database path. OnCloseAbout pops the modal stack, so the page only closes correctly when
 * it was pushed modally.
 */
using System;

using Xamarin.Forms;
using Xamarin.Essentials;
using SQLite;
using System.IO;

namespace com.ralsarix.ralsarix
{
    public partial class About : ContentPage
    {
        public About()
        {
            NavigationPage.SetHasNavigationBar(this, false);

            // InitializeComponent creates the named elements, so it must run before TitleLogo,
            // MenuBackground and AboutRalsaRix are used below.
            InitializeComponent();

            if (MainPage.UserData.SwapLogo)
            {
                var CompanyLogo = RalsaRixDatabase.ExecuteByteArray("SELECT CompanyLogo FROM [SetupData]");

                // The stream factory wraps the same byte array each time it runs, so the image can
                // be reloaded. A null result leaves the logo defined in XAML in place.
                if (CompanyLogo != null)
                    TitleLogo.Source = ImageSource.FromStream(() => new MemoryStream(CompanyLogo));
            }

            MenuBackground.Source = MainPage.GetMenuBackground();

            var dbPath = App.Database.DatabasePath;

            var geoFenseInMeters = RalsaRixDatabase.ExecuteInt("SELECT GeoFenseInMeters FROM [SetupData]");
            var mobileAppFlags = RalsaRixDatabase.ExecuteInt("SELECT MobileAppFlags FROM [SetupData]");
            
            // Starts null, and C# concatenation treats null as empty, so the first += gives only
            // the appended text. Every piece starts with a separator because the whole string
            // follows the build number directly: build 57 with only PUNCH_SNAP set gives "Build:
            // 57, Punch snap".
            string appFlags = null;

            string fireBaseToken = DependencyService.Get<IIsDeveloperMode>().GetFirebaseToken() ?? "NA";

            // Geofence flags and the distance line appear only when a geofence value was read.
            // Example: 100 meters with only NO_PENALTY set adds ", No Penalty", then a new line
            // "Geo Fence: 100 meters".
            if (geoFenseInMeters != null)
            {
                if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.FACE_ATTENDANCE_MONITORED) != 0)
                    appFlags += ", Attendance Monitored";

                if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.NO_PENALTY) != 0)
                    appFlags += ", No Penalty";

                if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.MOBILE_ATTENDANCE_MONITORED) != 0)
                    appFlags += ", Mobile Attendance";

                if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.WEB_CHECKIN) != 0)
                    appFlags += ", Web Checkin";

                appFlags += "\r\nGeo Fence: " + geoFenseInMeters + " meters";

                // Appended after the distance line, so this text ends up on the "Geo Fence" line.
                if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.NO_PUNCH_OUT_OF_GEOFENCE) != 0)
                    appFlags += ", Cannot punch out of Geo Fence";
            }

            if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.PUNCH_SNAP) != 0)
                appFlags += ", Punch snap";

            if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.ODOMETER_SNAP) != 0)
                appFlags += ", Odometer Snap";

            if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.ENABLE_WORK_PUNCH) != 0)
                appFlags += ", Work punch";

            if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.FACE_MATCH_REQUIRED) != 0)
                appFlags += ", Face match required";

            if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.LOCATION_OFF_BACKGROUND) != 0)
                appFlags += ", Live tracking in background @" + MainPage.UserData.wayPointsFrequencyInSeconds + " seconds";

            if ((mobileAppFlags & (int)App.MOBILE_SETTINGS.NO_NOTIFICATION_WAY_POINTS) != 0)
                appFlags += ", Live tracking from notification";

            // Unlike the entries above, this one depends on the tracking state at runtime rather
            // than on the stored bitmask. It shares the waypoint interval with the background
            // tracking entry.
            if (MainPage.LocationTrackingEnabled())
                appFlags += ", Auto way points @" + MainPage.UserData.wayPointsFrequencyInSeconds + " seconds";

            if (MainPage.GroupPunchStr != null)
                appFlags += "\r\nGroup punch for:\r\n" + MainPage.GroupPunchStr;

            AboutRalsaRix.Text = "Copyright © " + DateTime.Now.Year + " BelmeLia Technologies\r\nAll rights reserved\r\n\r\n" +
                                                 "Version: " + VersionTracking.CurrentVersion + "\r\n\r\n" +
                                                 "Build: " + VersionTracking.CurrentBuild + appFlags + "\r\n\r\nNotification Token: " + fireBaseToken + "\r\n" +
                                                 "Database: " + dbPath + "\r\n\r\nSupport and Feedback: support@vendor.example";
        }

		private void OnCloseAbout(object sender, EventArgs e)
		{
			// Pops the top modal page without awaiting the returned task.
			Navigation.PopModalAsync();
        }
	}
}
