// Stand-in for the Android device's IIsDeveloperMode service (not a real device): it answers as an ordinary phone does,
// with no developer mode, GPS and background refresh on, and no push token.
using com.ralsarix.ralsarix.Messages;
using Phone;
using Xamarin.Forms;

namespace com.ralsarix.ralsarix
{
    public class IsDeveloperMode : IIsDeveloperMode
    {
        public bool isDeveloperMode() => false;
        public bool IsMobileDataUsageDisabled() => false;
        public bool IsGSPEnabled() => true;
        public bool IsLocationEnabled() => true;
        public bool IsBackgroundRefreshEnabled() => true;
        public string Manufacturer() => "Phone stand-in";
        public string GetFirebaseToken() => null;

        // A GPS fix goes to whoever listens for "Location".
        public void GetLocation()
        {
            if (Hardware.Position is (double latitude, double longitude))
                MessagingCenter.Send(new LocationMessage { Latitude = latitude, Longitude = longitude }, "Location");
        }
    }
}
