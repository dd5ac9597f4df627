/*
 * Runs the attendance home screen: it records punches and location points as rows in a local
 * SQLite Attendance table and later posts them to the server. A punch goes through GetPunch, which
 * calls itself again each time it fills one missing piece (location and address, distance to the
 * nearest location, photos, work-punch remarks), until SaveAttendance stores a row and
 * ActivateTimer schedules an upload. A background loop started by the constructor ticks every
 * second, shows a countdown through ShowRetry and, when the timer runs out, calls
 * UploadAttendance, which sends the pending rows through _UploadAttendance. Static state links
 * these steps: UserData, groupPunch, inOut, timerData and postAttendanceInOutResponse, and each
 * transaction started here is taken under DBTransactionLock. User-facing results are stored in a
 * Messages table and redrawn by ShowMessages.
 */
using com.ralsarix.ralsarix.Messages;
using Newtonsoft.Json;
using OtpNet;
using Plugin.BreachDetector;
using Plugin.FirebasePushNotification;
using Plugin.Media;
using Plugin.Media.Abstractions;
using Plugin.SimpleAudioPlayer;
using SQLite;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using Xamarin.Essentials;
using Xamarin.Forms;
using static Xamarin.Essentials.Permissions;

namespace com.ralsarix.ralsarix
{
    public partial class MainPage : ContentPage
    {
        public const bool showStackTrace = false;
        /// <summary>
        /// Seconds the upload timer waits before an upload is attempted; ActivateTimer and
        /// ShowRetry both measure from this value.
        /// </summary>
        public const int uploadInterval = 60;

        /// <summary>
        /// Current employee profile, read by almost every method. Server refreshes and upload
        /// responses replace the whole object, so code should read it fresh rather than keep a
        /// reference to it.
        /// </summary>
        public static ValidateURLResponse UserData = null;
        public static string GroupPunchStr = null;

        /// <summary>
        /// Holds the timer start so the object can serve as a fixed lock target while its field
        /// changes; a null start time means no upload is scheduled.
        /// </summary>
        public class TimerData
        {
            public DateTime? timeStartTime;
        }
        /// <summary>
        /// Mode flag that the punch entry points set before calling GetPunch. It disables the
        /// geofence lookup and picks the rear camera at full quality, and SaveAttendance stores it
        /// in the GroupPunch column.
        /// </summary>
        public static bool groupPunch = false;

        /// <summary>
        /// Read and reset in OnAppearing: 1 rebuilds the whole UI, 2 only re-enables the punch
        /// buttons.
        /// </summary>
        public static int RefreshUI = 0;

        public static TimerData timerData = new TimerData();

        /// <summary>
        /// Status lines keyed by slot: 2 is used for the location and address lookup, 3 for
        /// tracking actions and 4 for the upload countdown. SetActivityMessage joins them for
        /// display.
        /// </summary>
        public static Dictionary<int, string> activityMessages = new Dictionary<int, string>();

        public static string URLDecode(string s) { return HttpUtility.UrlDecode(s); }
        /// <summary>
        /// Cancels any pending upload and clears the countdown line in slot 4.
        /// </summary>
        internal void StopTimer() {
            _StopTimer();
            SetActivityMessage(4, null);
        }
        public static void _StopTimer()
        {
            lock (timerData)
            {
                timerData.timeStartTime = null;
            }           
        }

        /// <summary>
        /// Serialises every transaction started in this class, because SQLite transactions here run
        /// on one shared connection from both the UI thread and background tasks.
        /// </summary>
        public static object DBTransactionLock = new Object();

        /// <summary>
        /// Backdates the start so the first upload comes about two seconds later instead of a full
        /// interval. Example: with uploadInterval 60 the start is set 58 seconds in the past, so
        /// the loop sees 60 or more seconds after two ticks.
        /// </summary>
        private static void ActivateTimer()
        {
            lock (timerData)
            {
                timerData.timeStartTime = DateTime.Now.AddSeconds(-(uploadInterval - 2));
            }
        }
        /// <summary>
        /// Copy of UserData.InOut made by UpdateUI. GetPunch uses it to decide whether a plain
        /// punch is a check-in or a check-out.
        /// </summary>
        public static bool inOut = false;

        /// <summary>
        /// Reacts only to push payloads whose Title key equals SendCurrentLocation; any other
        /// notification is ignored.
        /// </summary>
        async void Current_OnNotificationReceived(object source, FirebasePushNotificationDataEventArgs message)
        {
            if (!message.Data.ContainsKey("Title")) return;
            if ((String) message.Data["Title"] != "SendCurrentLocation") return;
            await SendCurrentLocation();
        }

        /// <summary>
        /// info and error are optional messages shown once the profile has loaded. A passed-in
        /// error takes priority over any error from the server refresh.
        /// </summary>
        public MainPage(string info = null, string error = null)
        {
            InitializeComponent();
            CrossFirebasePushNotification.Current.OnNotificationReceived += new FirebasePushNotificationDataEventHandler(Current_OnNotificationReceived);

            PunchButtonLabel.Text= App.Translate("Punch");
            WorkPunchLabel.Text= App.Translate("Work Punch");
            GroupPunchLabel.Text= App.Translate("Group Punch");
            ActivityMessageLabel.Text = "\uF253";
            ActivityMessageLabel.FontFamily = Constants.fontAwsomeName;

            // Loading runs off the UI thread because the database reads and the server call block.
            // UI updates are posted back with BeginInvokeOnMainThread.
            Task.Run(() =>
            {
                try
                {
                    // LoadValidateURLResponse reads required columns with .Value, so an
                    // unregistered or empty SetupData throws here. The catch then shows the error
                    // and returns before the upload loop is started.
                    UserData = LoadValidateURLResponse();
                    String error2 = RefreshValidateURLResponse();
                    // A refresh failure is only reported when the caller did not already pass an
                    // error.
                    if (error == null) error = error2;
                    UserData.Token = DependencyService.Get<IIsDeveloperMode>().GetFirebaseToken();
                }
                catch (Exception ex)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                       ShowMessage(1,ex.Message);
                    });
                    return;
                }
                // The first UI build waits for UserData to load, because UpdateUI reads its flags
                // and buttons.
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateUI();
                    if (info != null) ShowMessage(2, info);
                    if (error != null) ShowMessage(1, error);
                });
                // Endless upload loop: once a second it refreshes the countdown text and checks
                // whether the timer has run for at least uploadInterval seconds.
                Task.Run(async () =>
                {
                    while(true)
                    {
                        await Task.Delay(1000);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ShowRetry();
                        });
                        double seconds = 0;
                        // The start time is read under the same lock that ActivateTimer and
                        // _StopTimer use, so a half-cleared value is never seen.
                        lock (timerData)
                        {
                            if (timerData.timeStartTime != null)
                            {
                                TimeSpan diff = DateTime.Now - timerData.timeStartTime.Value;
                                seconds = diff.TotalSeconds;
                            }
                        }
                        if (seconds >= uploadInterval)
                        {
                            try
                            {
                                seconds = 0;
                                // The timer is stopped only after a successful call. If
                                // UploadAttendance throws, the start time stays in the past and
                                // the next tick, one second later, tries again.
                                UploadAttendance(this);
                                _StopTimer();
                            }
                            catch (Exception ex)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    ShowMessage(1, ex.Message);
                                });
                            }
                        }
                    }
                });
            });
            // Runs before the background load finishes, while UserData may still be null;
            // GetMenuBackground then falls back to the bundled image.
            MenuBackground.Source = GetMenuBackground();
        }

        private static ImageSource _menuBackground = null;

        /// <summary>
        /// Stores an externally supplied location as a LocationTracking row and sends all pending
        /// rows at once, blocking the calling thread for the network calls.
        /// </summary>
        public static void SaveLocation(Location location)
        {
            PunchData punchData = new PunchData();
            punchData.location = location;
            int io = (int)PunchType.LocationTracking;
            DateTime Now = GetNetworkTime();
            SaveAttendance(punchData, Now, io);
            _UploadAttendance();
        }

        /// <summary>
        /// Records one location-tracking point. The row type tells the server what happened:
        /// tracking stopped, point found, location not found or permission refused. Each of these
        /// outcomes is saved and uploaded straight away.
        /// </summary>
        public static async Task SendCurrentLocation(bool gpsOnly=false)
        {
            PunchData punchData = new PunchData();

            int io = -1;
            // When tracking is off, the point is still written with coordinates 0,0 so the stopped
            // state reaches the server.
            if (!GetLocationTracking())
            {
                punchData.location = new Location();
                punchData.location.Latitude = punchData.location.Longitude = 0;
                io = (int)PunchType.LocationTrackingStopped;   // Ignore so that it doesn't upload and disturb UploadAttendance
            }
            else
            {
                try
                {
                    if (gpsOnly)
                    {
                        DependencyService.Get<IIsDeveloperMode>().GetLocation();
                    } else
                    {
                        var request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(10));
                        punchData.location = await Geolocation.GetLocationAsync(request);
                        io = (int)PunchType.LocationTracking;
                    }
                    // A null result from the geolocation call is stored as a not-found point at
                    // 0,0 rather than dropped.
                    if (punchData.location == null)
                    {
                        punchData.location = new Location();
                        punchData.location.Latitude = punchData.location.Longitude = 0;
                        io = (int)PunchType.LocationTrackingNotFound;
                    }
                }
                catch (Exception ex)
                {
                    punchData.location = new Location();
                    punchData.location.Latitude = punchData.location.Longitude = 0;

                    while (ex.InnerException != null) ex = ex.InnerException;
                    // The innermost exception is checked, because platform errors may arrive
                    // wrapped. Only an exact PermissionException counts as a permission error;
                    // anything else is recorded as not found.
                    if (ex.GetType() == typeof(PermissionException))
                    {
                        io = (int)PunchType.LocationTrackingPermissionError;
                    }
                    else
                    {
                        io = (int)PunchType.LocationTrackingNotFound;
                    }
                }
            }
            // io stays -1 only if no branch assigned a type, and in that case nothing is saved.
            if (io != -1)
            {
                DateTime Now = GetNetworkTime();
                SaveAttendance(punchData, Now, io);
                _UploadAttendance();
            }
        }

        /// <summary>
        /// Type sets how the message is shown: 1 for errors (the default), 2 for success and 3 for
        /// ignored punches, matching the colours in GetTypeColor. With checkDuplicates, a message
        /// whose type and text match an existing row is not inserted again.
        /// </summary>
        public static void SaveMessage(string message, int type=1, bool checkDuplicates = true)
        {
            if (message == null) return;        // To hanlde empty response
            message = message.Trim();        // To hanlde empty response
            // The text is escaped before it is placed in the SQL literal, so quotes inside server
            // messages do not break the statement.
            int? existingId = checkDuplicates ?  RalsaRixDatabase.ExecuteInt("Select Id From Messages Where Type=" + type.ToString() + " and Message='" + RalsaRixDatabase.EscapeSQLString(message)+"'") : null;

            if (existingId == null)
            {
                RalsaRixDatabase.ExecuteNonQuery("Insert into Messages(Type,Message) Values(" + type.ToString() + ",'"+ RalsaRixDatabase.EscapeSQLString(message) + "')");
            }
        }


        /// <summary>
        /// Sets or clears one status slot and redraws the combined text. Passing null removes the
        /// slot, and the container hides when no slots remain. It touches UI elements, so callers
        /// post it to the main thread.
        /// </summary>
        public void SetActivityMessage(int id, string message)
        {
            lock (activityMessages) 
            {
                if (message != null)
                {
                    message = message.Trim();        // To hanlde empty response
                    activityMessages[id] = message;
                }
                else
                {
                    activityMessages.Remove(id);
                }
                // One line per slot, in the dictionary's enumeration order.
                ActivityMessage.Text = string.Join("\n", activityMessages.Select(t => t.Value));
                ActivityMessage.IsVisible = activityMessages.Count > 0;
                ActivityMessageContainer.IsVisible = ActivityMessage.IsVisible;
            }
        }

        /// <summary>
        /// Starts a group punch. The page is disabled first so that further taps are ignored until
        /// Terminate or the final step re-enables it.
        /// </summary>
        public void _OnGroupPunch()
        {
            ChangePage(false);
            ShowMessages(false);
            groupPunch = true;
            GetPunch(false, null, new PunchData());
        }

        /// <summary>
        /// A non-white frame means a punch is already in progress; see ChangePage.
        /// </summary>
        void OnGroupPunch(object sender, EventArgs e)
        {
            if (GroupPunchFrame.BackgroundColor != Color.White) return;
            _OnGroupPunch();
        }

        /// <summary>
        /// Applies the refresh request that RefreshUI holds, then turns background tracking on
        /// whenever it is enabled for this employee and the permission is granted.
        /// </summary>
        protected override async void OnAppearing()
        {
            base.OnAppearing();
            if (RefreshUI == 1)
            {
                RefreshUI = 0;
                UpdateUI();
            }
            if (RefreshUI == 2)
            {
                RefreshUI = 0;
                ChangePage(true);
            }
            // Writes LocationTracking=1 on every appearance that meets these conditions, so a user
            // pause is undone when the page shows again.
            if (LocationTrackingEnabled())
            {
                if (await GetLocationPermission())
                {
                    RalsaRixDatabase.ExecuteNonQuery("Update SetupData Set LocationTracking=1");
                        UpdateLocationTrackingStatus();
                }
            }
        }

        /// <summary>
        /// Colour doubles as the busy state: white means enabled, and the tap handlers refuse to
        /// act on any other background colour. Every punch path must call ChangePage(true) on exit,
        /// or the buttons stay locked.
        /// </summary>
        public void ChangePage(bool enable)
        {
            Color newColor= enable ? Color.White : Color.FromHex("#EBEBE4");


            foreach (var child in Buttons.Children)
            {
                child.BackgroundColor = newColor;
            }
            PunchButtonFrame.BackgroundColor = WorkPunchFrame.BackgroundColor = GroupPunchFrame.BackgroundColor = newColor;
        }


        /// <summary>
        /// Shared start for plain punches and for work-punch buttons that carry a URL;
        /// buttonDetails is null for a plain check-in or check-out.
        /// </summary>
        public void _OnPunch(ButtonDetails buttonDetails)
        {
            ChangePage(false);
            ShowMessages(false);
            groupPunch = false;
            GetPunch(false, buttonDetails, new PunchData());
        }

        /// <summary>
        /// Three guards: page not busy, no click in the last two seconds, and location permission
        /// granted.
        /// </summary>
        public async void OnPunch(object sender, EventArgs e)
        {
            if (PunchButtonFrame.BackgroundColor != Color.White) return;
            // _RecentClick shares one timestamp across all buttons, so any tap in the last two
            // seconds blocks this one too.
            if (_RecentClick(2) > 0) return;
            if (!await GetLocationPermission()) return;
            _OnPunch(null);
        }

        /// <summary>
        /// Returns UTC from the network clock, or the device's UTC clock if the network call fails
        /// or takes longer than one second.
        /// </summary>
        public static DateTime GetNetworkTime()
        {
            DateTime Now = DateTime.UtcNow;
            // The worker overwrites the captured Now only if it finishes in time. Wait(1000)
            // returns false after a second, and the device time already held in Now is returned.
            Task.Run(() =>
            {
                try
                {
                    NodaTime.NetworkClock nc = NodaTime.NetworkClock.Instance;
                    // A zero cache timeout makes every call query the time server instead of
                    // reusing an earlier answer.
                    nc.CacheTimeout = NodaTime.Duration.FromMinutes(0);
                    Now = nc.GetCurrentInstant().InUtc().ToDateTimeUtc();
                }
                catch
                {
                }
            } ).Wait(1000);
            return Now;
        }

        /// <summary>
        /// Common exit for failed punch steps. It stores the message (a null message saves nothing)
        /// and re-enables the page on the main thread, so it may be called from background tasks.
        /// </summary>
        public void Terminate(string message)
        {
            SaveMessage(message);
            Device.BeginInvokeOnMainThread(() =>
            {
                ChangePage(true);
                ShowMessages(false);
            });
            return;
        }

        /// <summary>
        /// Runs each punch as a series of passes over one PunchData. Each pass fills the first
        /// missing piece, usually calls GetPunch again with the same object, and returns. The
        /// pieces, in order, are location with address, nearest-location distance, photos and
        /// work-punch remarks; the last pass saves the row or opens a button URL. Callers create a
        /// fresh PunchData so each stage starts empty, and a stage that stops the punch ends with
        /// Terminate.
        /// </summary>
        public async void GetPunch(bool fromMenu, ButtonDetails buttonDetails, PunchData punchData)
        {
            // The plugin returns a nullable bool, so only an explicit true blocks the punch.
            if (CrossBreachDetector.Current.IsRooted() == true)
            {
                Terminate("Rooted device not allowed");
                return;
            }

            if (CrossBreachDetector.Current.IsRunningOnVirtualDevice() == true)
            {
                Terminate("Emulator not allowed");
                return;
            }

            // Group punches skip the geofence: the distance stays 0 and no locations are loaded.
            int geoFenseInMeters = 0;
            List<LocationDetail> locations = null;
            if (!groupPunch)
            {
                geoFenseInMeters = RalsaRixDatabase.ExecuteInt("SELECT GeoFenseInMeters FROM [SetupData]") ?? 0;
                locations = RalsaRixDatabase.GetLocations();
            }
            try
            {
                // Location stage. Every path inside this block returns, and the next stage starts
                // only through the recursive call once the location is set.
                if (punchData.location == null)
                {
                    // With background tracking, background refresh and GPS must both be on before
                    // a punch is allowed.
                    if ((UserData.MobileAppFlags & (int)AttendanceFlags.LiveTrackingInBackground) != 0)
                    {
                        if (!DependencyService.Get<IIsDeveloperMode>().IsBackgroundRefreshEnabled())
                        {
                            await App.Current.MainPage.DisplayAlert("Alert", "Please enable Background App Refresh on both Wi-fi and Mobile", "OK");
                            Terminate(null);
                            return;
                        }
                        if (!DependencyService.Get<IIsDeveloperMode>().IsGSPEnabled())
                        {
                            await App.Current.MainPage.DisplayAlert("Alert", "Please enable GPS", "OK");
                            Terminate(null);
                            return;
                        }
                    }
                    // If permission is refused, the settings screen opens and the punch ends.
                    if (await Permissions.RequestAsync<Permissions.LocationWhenInUse>() != Xamarin.Essentials.PermissionStatus.Granted)
                    {
                        AppInfo.ShowSettingsUI();
                        Terminate(null);
                        return;
                    }
                    SetActivityMessage(2, App.Translate("Finding your Location...."));

                    // Runs on a worker thread; the recursive GetPunch calls inside are posted back
                    // to the main thread.
                    await Task.Run(async () =>
                    {
                        if (DependencyService.Get<IIsDeveloperMode>().isDeveloperMode())
                        {
                            Terminate("Device is in developer mode");
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                SetActivityMessage(2, null);
                            });
                            return;
                        }

                        var request = new GeolocationRequest(GeolocationAccuracy.Default);
                        request.Timeout = TimeSpan.FromSeconds(10);
                        punchData.location = await Geolocation.GetLocationAsync(request);
                        // A null location ends the punch with a retry hint rather than saving a
                        // point at 0,0.
                        if (punchData.location == null)
                        {
                            Terminate("Could not find location. Please retry");
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                SetActivityMessage(2, null);
                            });
                            return;
                        }
                        
                        // Address lookup happens only once per punch; on the recursive pass
                        // geocodeAddress is already set.
                        if (punchData.geocodeAddress == null)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                if (punchData.location.IsFromMockProvider)
                                    SetActivityMessage(2, null);
                                else
                                    SetActivityMessage(2, App.Translate("Finding Address..."));
                            });
                            // A mock location ends the punch before any address is looked up.
                            if (punchData.location.IsFromMockProvider)
                            {
                                Device.BeginInvokeOnMainThread(() => SetActivityMessage(2, null));
                                Terminate(App.Translate("Its a mock location."));
                                return;
                            }
                            try
                            {
                                // Uses only the first reverse-geocoding result. A null list or an
                                // empty result both lead to "NA".
                                Placemark placemark = (await Geocoding.GetPlacemarksAsync(punchData.location.Latitude, punchData.location.Longitude))?.FirstOrDefault();
                                if (placemark != null)
                                {
                                    // Empty placemark parts produce runs of ", , " that
                                    // TrimWithComma collapses below.
                                    punchData.geocodeAddress = placemark.FeatureName+ ", " + placemark.SubLocality + ", "
                                        + placemark.Locality + ", "
                                        + placemark.SubThoroughfare + ", "
                                        + placemark.Thoroughfare + ", "
                                        + placemark.AdminArea + ", "
                                        +placemark.PostalCode;
                                    // The placeholder road name is removed so it does not show up
                                    // in stored addresses.
                                    punchData.geocodeAddress = punchData.geocodeAddress.Replace("Unnamed Road,", ",");
                                    punchData.geocodeAddress = TrimWithComma(punchData.geocodeAddress);
                                }
                                else
                                {
                                    punchData.geocodeAddress = "NA";
                                }
                                // Without a Maps key, the geocoded address is final and control
                                // falls through to the recursive call below. With a key, the user
                                // must pick a nearby place first.
                                if (UserData.MapsAPIKey != null)
                                {
                                    Device.BeginInvokeOnMainThread(() =>
                                    {
                                        SetActivityMessage(2, App.Translate("Finding "  + (UserData.PlaceFilter==null ? "" : (UserData.PlaceFilter.Replace(",",", ")+" ")) + "places within "+UserData.PlaceRadius.ToString()+" mts...."));
                                    });
                                    const string googlePlacesUrl = @"https://places.googleapis.com/v1/places:searchNearby";
                                    // JSON body for the Places nearby search: at most 5 results
                                    // inside a circle of PlaceRadius metres. A comma-separated
                                    // PlaceFilter such as cafe,bank becomes "includedTypes":
                                    // ["cafe","bank"]. Coordinates use the invariant culture so a
                                    // decimal comma never enters the JSON.
                                    string postDataText = @"{
  ""maxResultCount"": 5,
 " + 
  ((UserData.PlaceFilter==null) ? "" :
  ("\"includedTypes\": [\"" + UserData.PlaceFilter.Replace(",","\",\"") + "\"]," )) +
  @"
  ""locationRestriction"": {
    ""circle"": {
      ""center"": {
        ""latitude"": "+punchData.location.Latitude.ToString(CultureInfo.InvariantCulture)+@",
        ""longitude"": "+punchData.location.Longitude.ToString(CultureInfo.InvariantCulture)+@"
        },
      ""radius"": "+UserData.PlaceRadius.ToString()+@"
    }
  }
}";
                                    var placesRequest = new HttpRequestMessage(HttpMethod.Post, googlePlacesUrl);
                                    // The field mask limits the response to the two fields that
                                    // the Place class maps.
                                    placesRequest.Headers.Add("X-Goog-FieldMask", "places.formattedAddress,places.displayName");
                                    placesRequest.Headers.Add("X-Goog-Api-Key", UserData.MapsAPIKey);
                                    placesRequest.Content = new StringContent(postDataText, Encoding.UTF8, "application/json");
                                    Root placesResponse = new Root();
                                    // A network or parse failure is turned into an error object,
                                    // so the picker below shows a single error entry instead of
                                    // throwing.
                                    try
                                    {
                                        var response = await App.client.SendAsync(placesRequest);
                                        string placeJson = await response.Content.ReadAsStringAsync();
                                        placesResponse = JsonConvert.DeserializeObject<Root>(placeJson);
                                    }
                                    catch (Exception ex)
                                    {
                                        placesResponse.error = new Error();
                                        placesResponse.error.status = ex.Message;
                                    }
                                    // The picker runs on the main thread and ends this pass by
                                    // calling GetPunch itself, which is why the worker returns
                                    // right after posting it.
                                    Device.BeginInvokeOnMainThread(async () =>
                                    {
                                        List<string> Options = new List<string>();
                                        // On error, a marker entry is listed. Choosing it is
                                        // treated like Cancel, but the geocoded address is still
                                        // offered.
                                        if (placesResponse.error != null)
                                        {
                                            Options.Add("Place Error\nNetwork Error\n");
                                        }
                                        else if (placesResponse.places != null)
                                        {
                                            foreach (var place in placesResponse.places)
                                            {
                                                Options.Add(place.displayName.text + "\n" + place.formattedAddress + "\n");
                                            }
                                        }
                                        // The geocoded address is always the last option, so a
                                        // punch can go ahead even when no place is found.
                                        Options.Add(punchData.geocodeAddress);
                                        string action = await DisplayActionSheet(App.Translate("Choose Place"), App.Translate("Cancel"), null, Options.ToArray());
                                        // Cancel, dismissal or the error marker all end the punch.
                                        if (action==null || action==App.Translate("Cancel") || action.StartsWith("Place Error"))
                                        {
                                            SetActivityMessage(2, null);
                                            Terminate(App.Translate("No address choosen."));
                                            return;
                                        }
                                        else
                                        {
                                            // The chosen option keeps the name and address on
                                            // separate lines; only the trailing newline is
                                            // trimmed.
                                            punchData.geocodeAddress = action.Trim();
                                        }
                                        if (punchData.location != null)
                                        {
                                            // Appends the GPS accuracy rounded to 2 decimals, for
                                            // example an accuracy of 12.3456 gives " ~12.35".
                                            if (punchData.location.Accuracy != null)
                                            {
                                                punchData.geocodeAddress += " ~" + Math.Round((double)punchData.location.Accuracy,2);
                                            }
                                        }
                                        SetActivityMessage(2, null);
                                        GetPunch(fromMenu, buttonDetails, punchData);
                                    });
                                    return;
                                } 
                            }
                            catch (FeatureNotSupportedException)
                            {
                                // Reverse geocoding failures still let the punch go ahead, with a
                                // marker text as the address.
                                punchData.geocodeAddress = "FeatureNotSupportedException";
                            }
                            catch (Exception)
                            {
                                punchData.geocodeAddress = "Address not available";
                            }
                        }

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            SetActivityMessage(2, null);
                            GetPunch(fromMenu, buttonDetails, punchData);
                        });

                        return;
                    });
                    return;
                }

                // Distance stage. nearestLocationDistance stays null until this stage runs, so it
                // runs once per punch.
                if (punchData.nearestLocationDistance == null)
                {
                    // Large placeholder distance that marks the stage as done. SaveAttendance
                    // stores null instead of this value.
                    punchData.nearestLocationDistance = 9999999999;
                    // Only the map check from the menu or a non-zero geofence needs the distance;
                    // otherwise the placeholder remains.
                    if (fromMenu || geoFenseInMeters != 0)
                    {
                        LocationDetail nearestLocation=null;
                        foreach (var location in locations)
                        {
                            var locationCoordinates = location.locationCoordinates.Split(',');
                            double latitude2 = Double.Parse(locationCoordinates[0], CultureInfo.InvariantCulture);
                            double longitude2 = Double.Parse(locationCoordinates[1], CultureInfo.InvariantCulture);
                            // Locations stored as 0,0 are skipped.
                            if (latitude2 != 0.0 || longitude2 != 0.0)
                            {
                                // Kilometres are converted to whole metres, for example 0.3504 km
                                // gives 350 m.
                                double distanceFromThisLocation = Math.Round(punchData.location.CalculateDistance(latitude2, longitude2, DistanceUnits.Kilometers) * 1000);
                                if (distanceFromThisLocation < punchData.nearestLocationDistance)
                                {
                                    punchData.nearestLocationDistance = distanceFromThisLocation;
                                    nearestLocation = location;
                                }
                            }
                        }
                        // Example: with a 200 m fence and the nearest location 350 m away, 350 >=
                        // 200, so the punch is outside the fence. A menu map check always takes
                        // this branch.
                        if (fromMenu || punchData.nearestLocationDistance >= geoFenseInMeters)
                        {
                            // With RestrictOutofGeoFence set, the punch is rejected; the catch at
                            // the end turns this into a Terminate message such as "(350> 200
                            // mts)".
                            if (!fromMenu &&
                                (punchData.mobileAppFlags & (int)AttendanceFlags.RestrictOutofGeoFence) != 0)
                            {
                                throw new Exception("Punch out of geo fence. (" + punchData.nearestLocationDistance.ToString() + "> " + geoFenseInMeters.ToString() + " mts)");
                            }
                            // Outside the fence, the punch continues on the map page, which
                            // receives the PunchData, the nearest location and the button.
                            Device.BeginInvokeOnMainThread(async () =>
                            {
                                await Navigation.PushModalAsync(new NavigationPage(new ShowMap(punchData, nearestLocation, fromMenu, buttonDetails)));
                            });




                            return;
                        }
                    }
                    // Inside the fence, or when no fence is set, the next pass goes straight to
                    // the photo stage.
                    GetPunch(fromMenu, buttonDetails, punchData);
                    return;
                }
                // Photo stage. It uses the per-punch copy of the flags, so clearing bits never
                // changes UserData.
                if ((punchData.mobileAppFlags & (int)AttendanceFlags.PunchSnap) != 0)     // Punch selfie
                {
                    if (!CrossMedia.Current.IsCameraAvailable || !CrossMedia.Current.IsTakePhotoSupported)
                    {
                        Terminate(App.Translate("No Camera available to take a mandatory Punch Snap."));
                        return;
                    }
                    // The flag is cleared before the camera opens, so the recursive pass skips
                    // this stage.
                    punchData.mobileAppFlags &= ~(int)AttendanceFlags.PunchSnap;
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        string snapType = "Punch Snap";
                        while (true)
                        {
                            // Group punches use the rear camera at full quality; personal punches
                            // use the front camera at quality 30.
                            var file = await CrossMedia.Current.TakePhotoAsync(
                                new StoreCameraMediaOptions
                                {
                                    PhotoSize = PhotoSize.Small,
                                    Directory = "PunchSnap",
                                    Name = "punchSnap.jpg",
                                    SaveToAlbum = false,
                                    DefaultCamera = groupPunch ? CameraDevice.Rear : CameraDevice.Front,
                                    SaveMetaData = false,
                                    CompressionQuality = groupPunch ? 100 : 30,
                                    ModalPresentationStyle = MediaPickerModalPresentationStyle.FullScreen
                                });
                            // Dismissing the camera ends the punch.
                            if (file == null)
                            {
                                Terminate(App.Translate("Please take " + snapType + "."));
                                return;
                            }
                            MemoryStream stream = new MemoryStream();
                            file.GetStream().CopyTo(stream);
                            file.Dispose();
                            byte[] ImageBytes = stream.ToArray();
                            stream.Dispose();

                            // imageBytes is built as a SQLite blob literal: x' followed by hex
                            // digits and a closing quote. SaveAttendance inserts it without
                            // quoting, so this exact format must be kept.
                            if (punchData.imageBytes == null) punchData.imageBytes = "x'";
                            punchData.imageBytes += RalsaRixDatabase.ByteArrayToHex(ImageBytes);

                            // With an odometer photo required, a fixed hex separator is added
                            // after the first image and the loop takes a second photo. The flag is
                            // then cleared, so the third pass closes the literal and leaves the
                            // loop.
                            if ((punchData.mobileAppFlags & (int)AttendanceFlags.OdometerSnap) != 0)  // Odometer Snap
                            {
                                punchData.imageBytes += "0001027865982367A0B7D0FCBB9A56";
                                snapType = "Odometer Snap";
                                await DisplayAlert(null, "Please take a " + snapType, "Continue");
                                punchData.mobileAppFlags &= ~(int)AttendanceFlags.OdometerSnap;
                            }
                            else
                            {
                                // Closes the blob literal begun with x'.
                                punchData.imageBytes += "'";
                                break;
                            }
                        }
                        // Continues with the remaining stages once the photos are done.
                        GetPunch(fromMenu, buttonDetails, punchData);
                    });
                    return;
                }
                // Work-punch stage. The WorkPunch page collects the remarks; this method only
                // stops here while they are still null.
                if (punchData.getWorkPunch && punchData.workPunchRemarks == null)
                {
                    await Navigation.PushModalAsync(new NavigationPage(new WorkPunch(punchData)));
                    return;
                }

                // Plain check-in and check-out punches toggle background tracking. A punch that
                // finds tracking on turns it off. Otherwise tracking is switched on if enabled, or
                // set off if not; work punches always take this second path.
                if (buttonDetails == null)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        if (!punchData.getWorkPunch && GetLocationTracking())
                        {
                            RalsaRixDatabase.ExecuteNonQuery("Update SetupData Set LocationTracking=0");
                        }
                        else
                        {
                            if (LocationTrackingEnabled())
                            {
                                RalsaRixDatabase.ExecuteNonQuery("Update SetupData Set LocationTracking=1");
                            }
                            else
                            {
                                RalsaRixDatabase.ExecuteNonQuery("Update SetupData Set LocationTracking=0");
                            }
                        }
                        UpdateLocationTrackingStatus();
                    });
                }
                // The punch time comes from the network clock when it can be reached, and the
                // device clock otherwise.
                DateTime Now = GetNetworkTime();
                // Final stage for buttons with a URL: the punch is not saved locally. Its data
                // goes to the web view as query values, and the photo literal is passed along as
                // well.
                if (buttonDetails != null && buttonDetails.ButtonUrl != null)
                {
                    string punchSnap = punchData.imageBytes;
                    string url = buttonDetails.ButtonUrl
                        + "&PostAttendance="
                        + "&EmployeeId=" + UserData.EmployeeId
                        + "&CompanyId=" + UserData.CompanyId
                        + "&AccessToken=" + UserData.AccessToken
                        + "&Latitude=" + punchData.location.Latitude.ToString(CultureInfo.InvariantCulture)
                        + "&Longitude=" + punchData.location.Longitude.ToString(CultureInfo.InvariantCulture)
                        + "&Time=" + Now.Ticks.ToString();
                    if (punchData.geocodeAddress != null)
                    {
                        url += "&Address=" + HttpUtility.UrlEncode(punchData.geocodeAddress);
                    }
                    // The device's own UTC ticks are sent next to the network-based Time.
                    url += "&DeviceTime=" + DateTime.UtcNow.Ticks.ToString();
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ChangePage(true);
                        LaunchWebView(url, buttonDetails.ButtonName, punchSnap, 0);
                    });
                    return;
                }
                // Row type: check-out or check-in from inOut, replaced by the work-punch type when
                // remarks exist.
                int io = inOut ? (int)InOutStatus.CheckOut : (int)InOutStatus.CheckIn;
                if (punchData.workPunchRemarks != null) io = (int)PunchType.WorkPunch;
                SaveAttendance(punchData, Now, io);

                // The row is only saved locally here. The upload follows about two seconds later,
                // when the background loop sees the timer.
                ActivateTimer();
                Device.BeginInvokeOnMainThread(() =>
                {
                    UpdateUI();
                    ChangePage(true);
                });
            }
            catch (PermissionException ex)
            {
                Terminate(ex.Message);
            }
            catch (Exception ex)
            {
                // Exceptions thrown in this method's own passes end up here. Code run in the
                // main-thread callbacks posted above is outside this try.
                Terminate(ex.Message ?? "");
            }
            return;
        }

        /// <summary>
        /// Tracking counts as enabled when the LiveTrackingInBackground flag is set and the
        /// waypoint frequency is anything other than 999999999.
        /// </summary>
        public static bool LocationTrackingEnabled() {
            return ((MainPage.UserData.MobileAppFlags & (int)AttendanceFlags.LiveTrackingInBackground) != 0) && MainPage.UserData.wayPointsFrequencyInSeconds != 999999999;
        }

        /// <summary>
        /// Tidies an address built from possibly empty parts. Example: "12, , Town, , Main St,
        /// State, " becomes "12, Town, Main St, State".
        /// </summary>
        public static string TrimWithComma(string geocodeAddress)
        {
            if (geocodeAddress == null) return geocodeAddress;
            // The ", ," replacement runs twice because each pass only collapses pairs that do not
            // overlap. A run of three empty parts needs the second pass.
            geocodeAddress = geocodeAddress.Replace(", ,", ",").Replace(", ,", ",").Replace(",,", ",");
            while (geocodeAddress.EndsWith(" ") || geocodeAddress.EndsWith(",")) geocodeAddress = geocodeAddress.Substring(0, geocodeAddress.Length - 1);
            while (geocodeAddress.StartsWith(" ") || geocodeAddress.StartsWith(",")) geocodeAddress = geocodeAddress.Substring(1);
            return geocodeAddress;
        }

        /// <summary>
        /// Inserts one pending punch row inside its own transaction and rethrows after rollback, so
        /// a failed save never leaves a partial row.
        /// </summary>
        public static void SaveAttendance(PunchData punchData, DateTime punchTime, int io)
        {
            lock (MainPage.DBTransactionLock)
            {
                RalsaRixDatabase.BeginTrans();
                try
                {
                    // The time column holds punchTime plus 5 hours 30 minutes, formatted without a
                    // zone, for example 08:00 UTC is stored as 13:30. imageBytes is inserted
                    // unquoted because it is already a blob literal or null.
                    RalsaRixDatabase.ExecuteNonQuery(@"
          Insert into Attendance(latitude1,longitude1,time,inout,WorkPunchRemarks,PunchSnap,Address,QRCode,GeoFenceRemarks,GroupPunch,DistanceInMts) 
          Values('" + punchData.location.Latitude.ToString(CultureInfo.InvariantCulture) + "','"
          + punchData.location.Longitude.ToString(CultureInfo.InvariantCulture)
          + "','" + punchTime.AddHours(5).AddMinutes(30).ToString("yyyy-MM-dd HH:mm:ss") + "'," + io
          + "," + (punchData.workPunchRemarks == null ? "null" : ("'" + RalsaRixDatabase.EscapeSQLString(punchData.workPunchRemarks) + "'"))
          + "," + (punchData.imageBytes ?? "null")
          + ","        
          + (punchData.geocodeAddress == null ? "null" : ("'" + RalsaRixDatabase.EscapeSQLString(punchData.geocodeAddress) + "'"))
          +",null," + (punchData.geoFenceRemarks == null ? "null" : ("'" + RalsaRixDatabase.EscapeSQLString(punchData.geoFenceRemarks) + "'"))
          +",\r\n            "
          + ((groupPunch) ? 1 : 0) +",\r\n            "
          + ((punchData.nearestLocationDistance != null && punchData.nearestLocationDistance!=9999999999) ? punchData.nearestLocationDistance.ToString() : "null")
          +"\r\n            "
          + ")");
                    RalsaRixDatabase.CommitTrans();
                }
                catch
                {
                    RalsaRixDatabase.RollbackTrans();
                    throw;
                }
            }
        }

        /// <summary>
        /// State carried through the passes of GetPunch. A null field marks a stage that has not
        /// run yet.
        /// </summary>
        public class PunchData
        {
            public Location location;
            public string geocodeAddress;
            public string imageBytes;
            public bool maponly;
            public string workPunchRemarks;
            public string geoFenceRemarks;
            /// <summary>
            /// Null means the distance stage has not run; the placeholder 9999999999 means it ran
            /// without a usable distance.
            /// </summary>
            public double? nearestLocationDistance;
            public bool getWorkPunch;
            /// <summary>
            /// Copied from UserData when the object is created, so UserData must already be loaded.
            /// Stages clear bits on this copy to mark steps as done.
            /// </summary>
            public int mobileAppFlags = UserData.MobileAppFlags;
        }

        public class Metadata
        {
            public string service { get; set; }
            public string consumer { get; set; }
        }

        public class Link
        {
            public string description { get; set; }
            public string url { get; set; }
        }

        public class Detail
        {
            [JsonProperty("@type")]
            public string type { get; set; }
            public List<Link> links { get; set; }
            public string reason { get; set; }
            public string domain { get; set; }
            public Metadata metadata { get; set; }
        }

        /// <summary>
        /// Error part of a Places response. GetPunch also fills status with an exception message
        /// when the request itself fails.
        /// </summary>
        public class Error
        {
            public int code { get; set; }
            public string message { get; set; }
            public string status { get; set; }
            public List<Detail> details { get; set; }
        }


        public class DisplayName
        {
            public string text { get; set; }
            public string languageCode { get; set; }
        }

        public class Place
        {
            public string formattedAddress { get; set; }
            public DisplayName displayName { get; set; }
        }

        /// <summary>
        /// Top-level Places response: either places or error is expected to be set.
        /// </summary>
        public class Root
        {
            public Error error { get; set; }
            public List<Place> places { get; set; }
        }

        /// <summary>
        /// Opens a modal web page. data carries the punch photo literal for button punches, and
        /// refreshUI is passed on to the page.
        /// </summary>
        public void LaunchWebView(string url, string title, string data, int refreshUI)
        {
            NavigationPage navigationPage = new NavigationPage(new WebViewPage(url, title, data, refreshUI));
            if ( UserData.BrandButtonColor != null)
            {
                navigationPage.BarBackgroundColor = Color.FromHex(UserData.BrandButtonColor);
            }
            Navigation.PushModalAsync(navigationPage);
        }

        /// <summary>
        /// Opens a URL in the system's preferred browser. The toolbar colour comes from the app
        /// resource colorButtonStart.
        /// </summary>
        public static async Task LaunchBrowser(string url)
        {
            await Xamarin.Essentials.Browser.OpenAsync(url, new BrowserLaunchOptions
            {
                LaunchMode = BrowserLaunchMode.SystemPreferred,
                TitleMode = BrowserTitleMode.Hide,
                PreferredToolbarColor = (System.Drawing.Color) Xamarin.Forms.Application.Current.Resources["colorButtonStart"]
            }
            );
        }

        
        /// <summary>
        /// Sends all pending rows, then persists any employee data returned with the last response,
        /// and finally redraws the page. It is called from the background upload loop.
        /// </summary>
        public void UploadAttendance(MainPage mainPage)
        {
            _UploadAttendance();
            // postAttendanceInOutResponse holds only the last response. If nothing was pending, it
            // is a fresh object with no employee data and this block is skipped.
            if (postAttendanceInOutResponse.validateURLResponse != null && postAttendanceInOutResponse.validateURLResponse.Error == null)
            {
                lock (MainPage.DBTransactionLock)
                {
                    RalsaRixDatabase.BeginTrans();
                    try
                    {
                        RegistrationOTP.UpdateEmployeeData(postAttendanceInOutResponse.validateURLResponse, false);
                        RalsaRixDatabase.CommitTrans();
                    }
                    catch
                    {
                        RalsaRixDatabase.RollbackTrans();
                        throw;
                    }
                }
            }
            // The UI update is posted to the main thread, with a short delay before the redraw.
            Device.BeginInvokeOnMainThread(async () =>
            {
                await Task.Delay(100);
                mainPage.UpdateUI();
                mainPage.ChangePage(true);
            });
        }


        /// <summary>
        /// Opens registration as a modal page; afterwards, this page returns only through its own
        /// navigation.
        /// </summary>
        private async void OnRegisterAgain(System.Object sender, EventArgs e)
        {
                await Navigation.PushModalAsync(new NavigationPage(new RegistrationOTP(false, false,null,null)));
            return;
        }
        /// <summary>
        /// Menu choices are compared by their translated text, so each option must translate to a
        /// distinct string.
        /// </summary>
        private async void OnMenu(System.Object sender, EventArgs e)
        {
            try
            {
                string checkLocationOnMap = App.Translate("Check Location on Map");
                string registerAgain = App.Translate("Register Again");
                string About = App.Translate("About");
                string OTP = App.Translate("Generate OTP");
                string PrivacyPolicy = App.Translate("Privacy Policy");
                string ReviewApp = App.Translate("Review RalsaRix App");
                List<string> Options = new List<string>
                {
                    registerAgain,
                    checkLocationOnMap,
                    About,
                    PrivacyPolicy,
                    ReviewApp
                };
                // The OTP entry is added for company id 2 or when the OTPLogin flag is set.
                if (UserData.CompanyId == 2 || (UserData.MobileAppFlags & (int)AttendanceFlags.OTPLogin)!=0)
                    Options.Add(OTP);
                string action = await DisplayActionSheet(App.Translate("Choose Option"), App.Translate("Cancel"), null, Options.ToArray());
                if (action == registerAgain)
                {
                    ShowMessages(false);
                    OnRegisterAgain(null, null);
                }
                else if (action == OTP)
                {
                    ShowMessages(false);
                    // TOTP secret: the 8 bytes of AccessToken parsed as a long. It uses a
                    // 90-second step and 8 digits. A non-numeric token makes long.Parse throw, and
                    // the catch below saves the message.
                    Totp totpGenerator = new Totp(BitConverter.GetBytes(long.Parse(UserData.AccessToken)), step: 90, totpSize: 8);
                    string totp = totpGenerator.ComputeTotp();
                    // Splits the code for reading, for example 12345678 is shown as "1234 5678".
                    totp= totp.Substring(0,4)+ " " + totp.Substring(4);
                    ShowMessage(2, totp);
                }
                else if (action == checkLocationOnMap)
                {
                    ShowMessages(false);
                    groupPunch = false;
                    GetPunch(true, null, new PunchData());
                }
                else if (action == ReviewApp)
                {
                    ShowMessages(false);
                    await LaunchBrowser("http://play.google.com/store/apps/details?id=com.ralsarix.ralsarix");
                }
                else if (action == About)
                {
                    ShowMessages(false);
                    await Navigation.PushModalAsync(new NavigationPage(new com.ralsarix.ralsarix.About()));
                }
                else if (action == PrivacyPolicy)
                {
                    ShowMessages(false);
                    await LaunchBrowser("https://privacy.belmelia.example");
                }
            }
            catch (Exception ex)
            {
                // Errors are stored using the full exception text after the known system phrases
                // are replaced.
                SaveMessage(GetUserErrorMessage((ex == null) ? "" : ex.ToString()));
            }
            finally
            {
                MenuButton.IsEnabled = true;
            }
            return;
        }

        /// <summary>
        /// Toggles the stored tracking setting. Turning it on requires the location permission
        /// first; turning it off does not.
        /// </summary>
        private async void OnStopTracking(System.Object sender, EventArgs e)
        {
            int locationTracking = (GetLocationTracking() ? 0 : 1);
            if (locationTracking == 1)
            {
                if (!await GetLocationPermission()) return;
            }
            RalsaRixDatabase.ExecuteNonQuery("Update SetupData Set LocationTracking=" + locationTracking.ToString());
            UpdateLocationTrackingStatus();
        }

        /// <summary>
        /// Refresh is rate-limited to once every 10 seconds and shows the remaining wait.
        /// </summary>
        private async void OnRefresh(System.Object sender, EventArgs e)
        {
            if (PunchButtonFrame.BackgroundColor != Color.White) return;
            if (await RecentClick(10)) return;

            Device.BeginInvokeOnMainThread(async () =>
            {
                ChangePage(false);
                ShowMessages(false);
                // With no pending rows, Refresh reloads the profile from the server. Otherwise it
                // only starts the upload timer, if it is not already running.
                if (RalsaRixDatabase.ExecuteIntList("SELECT Id FROM [Attendance] Where 1=1 Order by Id").Count() == 0)
                {
                    await Task.Run(() =>
                    {
                        var error = RefreshValidateURLResponse(UserDataCallReason.None);
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            ChangePage(true);
                            SaveMessage(error);
                            UpdateUI();
                        });
                    });
                }
                else
                {
                    // An already running countdown is left alone, so repeated taps do not restart
                    // it.
                    if (timerData.timeStartTime == null)
                    {
                        ActivateTimer();
                        ShowRetry();
                    }
                    ChangePage(true);
                }

            });
        }

        /// <summary>
        /// Only employees with background tracking need the "Always" location permission; for
        /// everyone else this returns true without asking.
        /// </summary>
        public async Task<bool> GetLocationPermission()
        {
            if ((UserData.MobileAppFlags & (int)AttendanceFlags.LiveTrackingInBackground) != 0)
            {
                if (await Permissions.CheckStatusAsync<Permissions.LocationAlways>() != Xamarin.Essentials.PermissionStatus.Granted)
                {
                    await DisplayAlert("Permission Request", "For location tracking Location Always permission is required", "Continue");
                    if (await Permissions.RequestAsync<Permissions.LocationAlways>() != Xamarin.Essentials.PermissionStatus.Granted)
                    {
                        await DisplayAlert(null, "Location Permission not granted. Make sure Location permission is not Don't Allow", "Ok");
                        return false;
                    }
                    return true;
                }
            }
            return true;
        }

        /// <summary>
        /// Work punch entry: button details for id 0 are fetched on a worker thread. When details
        /// come back, the punch goes through the URL path; otherwise the native remarks flow is
        /// used.
        /// </summary>
        public void _OnWorkPunch()
        {
            ShowMessages(false);
            ChangePage(false);
            groupPunch = false;
            Task.Run(() =>
            {
                string error;
                // GetButtonDetails reports failure through error; on error the page is re-enabled
                // and the message shown.
                ButtonDetails buttonDetails = UserData.GetButtonDetails(0, out error);
                if (error != null)
                {
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        ChangePage(true);
                        ShowMessage(1, error);
                    });
                    return;
                }
                Device.BeginInvokeOnMainThread(() =>
                {
                    if (buttonDetails != null)
                    {
                        _OnPunch(buttonDetails);
                        return;
                    }
                    PunchData punchData = new PunchData();
                    punchData.getWorkPunch = true;
                    GetPunch(false, null, punchData);
                });
            });
        }

        /// <summary>
        /// Same guards as OnPunch: not busy, no recent click, permission granted.
        /// </summary>
        private async void OnWorkPunch(System.Object sender, EventArgs e)
        {
            if (WorkPunchFrame.BackgroundColor != Color.White) return;
            if (_RecentClick(2) > 0) return;
            if (!await GetLocationPermission()) return;
            ShowMessages(false);
            _OnWorkPunch();
        }

        /// <summary>
        /// The current tick count is appended as a query value on every call.
        /// </summary>
        public static async Task _OnTroubleshoot(System.Object sender, EventArgs e)
        {
            await LaunchBrowser("https://help.ralsarix.example/using-norviro-app?t=" + DateTime.Now.Ticks.ToString());
        }

        public async void OnTroubleshoot(System.Object sender, EventArgs e)
        {
            ShowMessages(false);
            await _OnTroubleshoot(sender, e);
        }

        /// <summary>
        /// An automatic tracking window from the server overrides the stored setting: tracking is
        /// on only while local time lies within startTime and endTime, both ends included.
        /// </summary>
        public static bool GetLocationTracking()
        {
            if (UserData.autoLiveTrackingData != null)
            {
                return DateTime.Now >= UserData.autoLiveTrackingData.startTime && DateTime.Now <= UserData.autoLiveTrackingData.endTime;
            }
            // A missing value counts as 0, so tracking is off.
            return (RalsaRixDatabase.ExecuteInt("SELECT LocationTracking FROM [SetupData]") ?? 0) == 1;
        }

        /// <summary>
        /// Rebuilds the employee profile from SetupData and the Buttons table for offline start-up.
        /// CompanyId, EmployeeId and MobileAppFlags use .Value, so a missing value throws
        /// InvalidOperationException.
        /// </summary>
        public static ValidateURLResponse LoadValidateURLResponse()
        {
            ValidateURLResponse validateURLResponse = new ValidateURLResponse();
            validateURLResponse.CompanyId = RalsaRixDatabase.ExecuteInt("SELECT CompanyId FROM [SetupData]").Value;
            validateURLResponse.CompanyName = RalsaRixDatabase.ExecuteString("SELECT CompanyName FROM [SetupData]");
            validateURLResponse.RedirectURL = RalsaRixDatabase.ExecuteString("SELECT RedirectURL FROM [SetupData]");
            validateURLResponse.AccessToken = RalsaRixDatabase.ExecuteString("SELECT AccessToken FROM [SetupData]");
            validateURLResponse.EmployeeId = RalsaRixDatabase.ExecuteInt("SELECT EmployeeId FROM [SetupData]").Value;
            validateURLResponse.EmployeeName = RalsaRixDatabase.ExecuteString("SELECT EmployeeName FROM [SetupData]");
            validateURLResponse.GroupPunch = RalsaRixDatabase.ExecuteString("SELECT GroupPunch FROM [SetupData]");
            validateURLResponse.MobileAppFlags = RalsaRixDatabase.ExecuteInt("SELECT MobileAppFlags FROM [SetupData]").Value;
            validateURLResponse.fromServer = false;
            validateURLResponse.GeoFenseInMeters = RalsaRixDatabase.ExecuteInt("SELECT GeoFenseInMeters FROM [SetupData]");
            validateURLResponse.MapsAPIKey = RalsaRixDatabase.ExecuteString("SELECT MapsAPIKey FROM [SetupData]");
            string workPunchFormStr = RalsaRixDatabase.ExecuteString("SELECT workPunchForm FROM [SetupData]");
            // The work-punch form is stored as JSON and only deserialised when the column is not
            // null.
            if (workPunchFormStr != null)
                    validateURLResponse.workPunchForm = JsonConvert.DeserializeObject<WorkPunchForm>(workPunchFormStr);

            validateURLResponse.locationDetails = RalsaRixDatabase.GetLocations();
            validateURLResponse.buttonDetails = new List<ButtonDetails>();
            foreach (int ID in RalsaRixDatabase.ExecuteIntList("Select Id From Buttons"))
            {
                var bd = new ButtonDetails();
                bd.Id = RalsaRixDatabase.ExecuteInt("Select ButtonId From Buttons Where Id=" + ID.ToString()).Value;
                bd.ButtonName = RalsaRixDatabase.ExecuteString("Select ButtonName From Buttons Where Id=" + ID.ToString());
                bd.ButtonHelp = RalsaRixDatabase.ExecuteString("Select ButtonHelp From Buttons Where Id=" + ID.ToString());
                bd.ButtonLogo = RalsaRixDatabase.ExecuteString("Select ButtonLogo From Buttons Where Id=" + ID.ToString());
                // Cached buttons get an expiry one hour in the past, and only their id, name, help
                // and logo are restored.
                bd.ButtonExpiry = DateTime.UtcNow.AddHours(-1);
                validateURLResponse.buttonDetails.Add(bd);
            }

            return validateURLResponse;
        }

        /// <summary>
        /// Plays an embedded sound; filename is appended to the Sounds resource prefix of the app
        /// assembly.
        /// </summary>
        public static void PlaySound(string filename)
        {
            var type = typeof(App);
            var assembly = type.GetTypeInfo().Assembly;
            Stream audioStream = assembly.GetManifestResourceStream("com.ralsarix.ralsarix.Sounds." + filename);
            ISimpleAudioPlayer player = CrossSimpleAudioPlayer.Current;

            player.Load(audioStream);
            player.Play();
        }

        /// <summary>
        /// Today's times show only hours and minutes; other days also include day, month and year.
        /// </summary>
        public static string TimeToString(DateTime time)
        {
            return time.Date == DateTime.Now.Date ? time.ToString("HH:mm") : time.ToString("dd-MMM-yyyy HH:mm");
        }
        /// <summary>
        /// Examples: 12345 gives "12 kilometers" (integer division), 2500 gives "2.5 kilometers",
        /// 800 gives "800 meters".
        /// </summary>
        public static string DistanceToString(int meters)
        {
            if (meters >= 10000) return (meters / 1000).ToString() + " kilometers";
            if (meters >= 1000) return ((double) meters / 1000).ToString("N1") + " kilometers";
            return meters.ToString() + " meters";
        }
        /// <summary>
        /// Message text colour for types 1 to 3; any other type throws.
        /// </summary>
        public static Color GetTypeColor(int Type)
        {
            switch (Type)
            {
                case 1:
                    return Color.FromHex("#dc3545");
                case 2:
                    return Color.FromHex("#28a745");
                case 3:
                    return Color.FromHex("#ffc107");
                default:
                    throw new NotImplementedException();
            }
        }

        /// <summary>
        /// Attached Id property used to tag message and button frames, so the tap handlers can look
        /// up the row or button; an untagged view reads -1.
        /// </summary>
        public class StackLayoutEx
        {
            public static readonly BindableProperty IdProperty = BindableProperty.CreateAttached("Id", typeof(int), typeof(StackLayoutEx), -1);
            public static int GetId(BindableObject view) { return (int)view.GetValue(IdProperty); }
            public static void SetId(BindableObject view, int value) { view.SetValue(IdProperty, value); }
        }
        public static Dictionary<int, string> buttonUrls = new Dictionary<int, string>();

        /// <summary>
        /// Rebuilds the header, punch labels and dynamic buttons from UserData. It must run on the
        /// main thread and after UserData is set.
        /// </summary>
        public void UpdateUI()
        {
            UpdateMainActivity(App.Database, CompanyLogo, TitleLogo, MenuBackground, EmployeeName);
            // Only updated here, so a punch uses the in/out state from the last redraw.
            inOut = UserData.InOut;
            PunchButtonLabel.Text = App.Translate(UserData.InOutDisplay ?? (inOut ? "Check Out" : "Check In"));
            if (UserData.InOutDisplayColor != null)
                PunchButtonLabel.TextColor = Color.FromHex(UserData.InOutDisplayColor);
            WorkPunchFrame.IsVisible = (UserData.MobileAppFlags & (int)AttendanceFlags.WorkPunch) != 0;
            GroupPunchFrame.IsVisible = (UserData.MobileAppFlags & (int)MobileAppFlags.ShowGroupPunch) != 0;
            GroupPunchStr = UserData.GroupPunch;

            // Button 0 is the work punch and button 4 the group punch; a group of buttons shows once, by its group name.
            Buttons.Children.Clear();
            HashSet<string> groups = new HashSet<string>();
            foreach (var button in UserData.buttonDetails)
            {
                // HashSet.Add returns false for a group already seen, so only the first button of
                // each group gets a frame.
                if (button.Id == 0 || button.Id == 4 || (button.ButtonGroup != null && !groups.Add(button.ButtonGroup)))
                    continue;
                Frame frame = new Frame();
                frame.BackgroundColor = Color.White;
                frame.CornerRadius = 10;
                frame.HasShadow = false;
                frame.Margin = new Thickness(0, 0, 0, 5);
                // The tap handler finds the button by this id, and a grouped frame then opens a
                // picker of its members.
                StackLayoutEx.SetId(frame, button.Id);
                TapGestureRecognizer tap = new TapGestureRecognizer();
                tap.Tapped += OnButtonTapped;
                frame.GestureRecognizers.Add(tap);

                StackLayout container = new StackLayout();
                container.Orientation = StackOrientation.Horizontal;
                frame.Content = container;
                Label logo = new Label();
                logo.Text = button.ButtonLogo;
                logo.FontFamily = Constants.fontAwsomeName;
                logo.VerticalOptions = LayoutOptions.Center;
                container.Children.Add(logo);
                StackLayout vertical = new StackLayout();
                container.Children.Add(vertical);
                Label name = new Label();
                name.Text = App.Translate(button.ButtonGroup ?? button.ButtonName);
                name.FontAttributes = FontAttributes.Bold;
                vertical.Children.Add(name);
                // Help text is shown only for ungrouped buttons.
                if (button.ButtonGroup == null && button.ButtonHelp != null)
                {
                    Label help = new Label();
                    help.Text = button.ButtonHelp;
                    vertical.Children.Add(help);
                }
                Buttons.Children.Add(frame);
            }
            UpdateLocationTrackingStatus();
            ShowMessages(false);
        }

        /// <summary>
        /// Rebuilds the message list: a pending-punch reminder first, then stored messages, newest
        /// first.
        /// </summary>
        public void ShowMessages(bool animate)
        {
            Messages.Children.Clear();
            // the punches that _UploadAttendance still sends, way points and tracking records left out
            string savedPunches = "";
            foreach (int id in RalsaRixDatabase.ExecuteIntList("SELECT Id FROM [Attendance] Where ((Error is null and Message is null) or RetryPostAttendance=1) and inout<>4 and inout<100 order by Id"))
                savedPunches += "\n" + TimeToString(DateTime.Parse(RalsaRixDatabase.ExecuteString("SELECT time FROM [Attendance] Where Id=" + id.ToString())));
            if (savedPunches != "")
                ShowMessage(1, App.Translate("Use Refresh icon above to retry upload of following saved punches.") + savedPunches);
            // Each stored message is tagged with its row id, so tapping it deletes that row.
            foreach (int id in RalsaRixDatabase.ExecuteIntList("Select Id From Messages Order By Id Desc"))
            {
                int type = RalsaRixDatabase.ExecuteInt("Select Type From Messages Where Id=" + id.ToString()).Value;
                Frame frame = ShowMessage(type, RalsaRixDatabase.ExecuteString("Select Message From Messages Where Id=" + id.ToString()));
                StackLayoutEx.SetId(frame, id);
                TapGestureRecognizer tap = new TapGestureRecognizer();
                tap.Tapped += OnMessageTapped;
                frame.GestureRecognizers.Add(tap);
            }
        }

        /// <summary>
        /// Builds one message card and appends it to the list. The frame is returned so the caller
        /// can tag it. A type outside 1 to 3 throws before the card is added.
        /// </summary>
        public Frame ShowMessage(int Type, string message)
        {
            Frame frame = new Frame();

            frame.BackgroundColor = Color.White;
            frame.CornerRadius = 10;
            frame.Padding = 0;
            frame.HasShadow = false;
            frame.Margin = new Thickness(0, 0, 0, 5);

            StackLayout container = new StackLayout();
            frame.Content = container;
            container.Orientation = StackOrientation.Horizontal;
            container.VerticalOptions = LayoutOptions.Center;
            container.Padding = 2;
            container.MinimumHeightRequest = 50;

            Frame typeFrame = new Frame();
            typeFrame.WidthRequest = typeFrame.MinimumWidthRequest  = 40;
            typeFrame.HeightRequest = 40;
            typeFrame.Margin = 5;
            typeFrame.HasShadow = false;
            typeFrame.CornerRadius = 20;
            typeFrame.BackgroundColor = Color.FromHex("#007bff");
            typeFrame.Padding = 0;
            typeFrame.HorizontalOptions = typeFrame.VerticalOptions = LayoutOptions.Center;
            container.Children.Add(typeFrame);

            Label label = new Label();
            label.HorizontalOptions = label.VerticalOptions = LayoutOptions.Center;
            label.TextColor = Color.White;
            // The glyph for each type comes from the icon font set below.
            switch (Type)
            {
                case 1:
                    label.Text = "\uF1E2";
                    break;
                case 2:
                    label.Text = "\uF00C";
                    break;
                case 3:
                    label.Text = "\uF0EE";
                    break;
                default:
                    throw new NotImplementedException();
            }
            label.FontFamily = Constants.fontAwsomeName;
            label.FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Medium");
            typeFrame.Content = label;


            StackLayout vertical = new StackLayout();
            vertical.Orientation = StackOrientation.Vertical;
            vertical.VerticalOptions = LayoutOptions.Center;
            container.Children.Add(vertical);
            Label messageLabel = new Label();
            messageLabel.TextColor = GetTypeColor(Type);
            messageLabel.Text = message;
            messageLabel.FontSize = (double)new FontSizeConverter().ConvertFromInvariantString("Medium");
            messageLabel.FontAttributes = FontAttributes.Bold;
            vertical.Children.Add(messageLabel);

            Messages.Children.Add(frame);

            return frame;
        }

        /// <summary>
        /// Adds two local buttons with negative ids -1 and -2 that never expire, when the profile
        /// has workforce locations. OnButtonTapped handles these ids itself. Each new UserData
        /// needs this call, because a server response replaces the list.
        /// </summary>
        public static void UpdateUserData()
        {
            if (UserData.WorkforceLocations != null)
            {
                UserData.buttonDetails.Add(new ButtonDetails { ButtonExpiry=DateTime.MaxValue, ButtonName= "Track Workforce", Id=-1, ButtonLogo="\uF59F" });
                UserData.buttonDetails.Add(new ButtonDetails { ButtonExpiry = DateTime.MaxValue, ButtonName = "Track Individual", Id = -2, ButtonLogo = "\uF4D7"});
            }
        }


        /// <summary>
        /// Reloads the profile from the server and returns an error text, or null on success. On a
        /// network failure, UserData is left unchanged.
        /// </summary>
        public static string RefreshValidateURLResponse(UserDataCallReason userDataCallReason = UserDataCallReason.None)
        {
            string url = App.GetRalsaRixURL() + "&ValidateEmployee="
                    + "&EmployeeId=" + UserData.EmployeeId
                    + "&CompanyId=" + UserData.CompanyId
                    + "&AccessToken=" + UserData.AccessToken;
            // CallReason is sent only for reasons other than None, and the individual id carried
            // over from the current profile is added when set.
            if (userDataCallReason!=UserDataCallReason.None) url += "&CallReason=" + ((int)userDataCallReason).ToString();
            if (UserData.IndividualEmployeeId != null) url += "&IndividualEmployeeId=" + UserData.IndividualEmployeeId;

            ValidateURLResponse validateURLResponse;
            try
            {
                // Tracking requests use a 30-second timeout; other requests use the app default.
                validateURLResponse = JsonConvert.DeserializeObject<ValidateURLResponse>(RegistrationOTP.GetResponse(url, null,
                     ((userDataCallReason == UserDataCallReason.IndividualTracking || userDataCallReason == UserDataCallReason.WorkforceTracking) ? 30 : App.DefaultTimeout), null));
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
            if (validateURLResponse.Error != null)
            {
                // An error without an employee name marks the current profile with that error and
                // clears the name.
                if (validateURLResponse.EmployeeName == null)
                {
                    UserData.Error = validateURLResponse.Error;
                    UserData.EmployeeName = null;
                }
                return validateURLResponse.Error;
            }

            validateURLResponse.CallReason = userDataCallReason;
            // UserData is replaced before the database write. If persisting fails, the new profile
            // stays in memory, the error text is returned and UpdateUserData is not called.
            UserData = validateURLResponse;
            lock (MainPage.DBTransactionLock)
            {
                RalsaRixDatabase.BeginTrans();
                try
                {
                    RegistrationOTP.UpdateEmployeeData(validateURLResponse, false);
                    RalsaRixDatabase.CommitTrans();
                }
                catch (Exception ex)
                {
                    RalsaRixDatabase.RollbackTrans();
                    return ex.Message;
                }
            }
            // Re-adds the local workforce buttons, which the server list does not contain.
            UpdateUserData();
            return null;
        }

        /// <summary>
        /// Shows the pause or start prompt for background tracking, or hides it when tracking is
        /// not enabled.
        /// </summary>
        public void UpdateLocationTrackingStatus()
        {
            TrackingMessage.Text = null;
            TrackingMessageContainer.IsVisible = false;
            if (LocationTrackingEnabled())
            {
                if (GetLocationTracking())
                {
                    TrackingMessage.Text = "Pause background location tracking";
                    TrackingMessageHelp.Text = "every " + UserData.wayPointsFrequencyInSeconds + " seconds. Tracking will stop automatically on out of shift, leave or holiday.";
                    TrackingMessageContainer.IsVisible = true;
                    TrackingMessage.TextColor = Color.FromHex("#dc3545");
                    // Sent on every refresh while tracking is on, so the receiver may get it many
                    // times.
                    MessagingCenter.Send(new StartServiceMessage(), "ServiceStarted");
                }
                else if (UserData.InOutStatus != (int)InOutStatus.CheckIn)
                {
                    // Start is offered only when the employee's status is not check-in.
                    TrackingMessage.Text = "Start background location tracking";
                    TrackingMessageHelp.Text = "every " + UserData.wayPointsFrequencyInSeconds + " seconds. Tracking will stop automatically on out of shift, leave or holiday.";
                    TrackingMessageContainer.IsVisible = true;
                    TrackingMessage.TextColor = Color.FromHex("#28a745");

                }
            }
        }

        /// <summary>
        /// Countdown text for slot 4. Example: right after ActivateTimer, 60 minus 58 elapsed gives
        /// "@ 2". One second later the value is 1 or less, and the text becomes "Uploading
        /// punches...".
        /// </summary>
        private void ShowRetry()
        {
            string s = null;
            lock (timerData)
            {
                if (timerData.timeStartTime != null)
                {
                    TimeSpan diff = DateTime.Now - timerData.timeStartTime.Value;
                    double seconds = uploadInterval - diff.TotalSeconds;
                    s = seconds <= 1 ? App.Translate("Uploading punches...") : App.Translate("Retrying punches upload @ " + ((int)Math.Round(seconds)).ToString());
                }
            }
            SetActivityMessage(4, s);
        }

        private static object lastClickTimeLock=new Object();
        static DateTime lastClickTime=DateTime.Now.AddSeconds(-100);
        public static DateTime timerEndTime = new DateTime(2000, 1, 1);
        /// <summary>
        /// Returns the seconds still to wait and records a new click time only when the wait is
        /// over. The cast truncates toward zero: a click 1.5 s ago with a 2 s window gives 0, which
        /// counts as no recent click.
        /// </summary>
        public static int _RecentClick(int seconds)
        {
            lock(lastClickTimeLock)
            {
                int left = (int) (lastClickTime.AddSeconds(seconds)-DateTime.Now).TotalSeconds;
                if (left <= 0)
                {
                    lastClickTime = DateTime.Now;
                }
                return left;
            }
        }
        /// <summary>
        /// Same check as _RecentClick, but it tells the user how long to wait; it returns true when
        /// the action must be skipped.
        /// </summary>
        public async Task<bool> RecentClick(int seconds=5)
        {
            int left = _RecentClick(seconds);
            if (left>0)
            {
                await DisplayAlert(null, "Wait " + left + " seconds", "Ok");
                return true;
            }
            return false;
        }
        /// <summary>
        /// The innermost exception decides the text. The type check is exact, so subclasses of
        /// OperationCanceledException fall through to the string mapping.
        /// </summary>
        public static string GetUserErrorMessage(Exception ex)
        {
            while (ex.InnerException != null) ex = ex.InnerException;
            if (ex.GetType() == typeof(OperationCanceledException))
                return "Timeout connecting to server. Please retry after some time.";
            return GetUserErrorMessage(ex.Message);
        }
        /// <summary>
        /// Replaces known system phrases with translated, friendlier ones; the longer phrase is
        /// replaced first so its shorter part is not swapped on its own.
        /// </summary>
        public static string GetUserErrorMessage(string msgText)
        {
            string NoInternet = App.Translate("Offline Mode. No Internet Connection.");
            return msgText.Trim().Replace("One or more errors occurred. (No such host is known)", NoInternet).Replace("No such host is known", NoInternet).Replace("The operation was canceled", App.Translate("Connection timed out")).Replace("The SSL connection could not be established, see inner exception", NoInternet);
        }

        /// <summary>
        /// A null UserData or brand URL falls back to the bundled image.
        /// </summary>
        public static ImageSource GetMenuBackground()
        {
            if (UserData!=null && UserData.BrandMenuTitleURL!=null)
                return ImageSource.FromUri(new Uri(UserData.BrandMenuTitleURL));
            else
                return ImageSource.FromResource("com.ralsarix.ralsarix.Images.MenuBackground.png");
        }

        /// <summary>
        /// Fills the header from SetupData and UserData. With SwapLogo, the stored logo moves to
        /// the title and the bundled logo takes the company slot.
        /// </summary>
        public static void UpdateMainActivity(SQLiteConnection Database, Image companyLogo, Image TitleLogo, Image MenuBackground, Label employeeName)
        {
            {
                byte[] imageAsBytes = RalsaRixDatabase.ExecuteByteArray("SELECT CompanyLogo FROM [SetupData]");
                if (imageAsBytes != null)
                {
                    companyLogo.Source = ImageSource.FromStream(() => new MemoryStream(imageAsBytes));
                }
            }
            if (UserData.SwapLogo)
            {
                TitleLogo.Source = companyLogo.Source;
                companyLogo.Source = ImageSource.FromResource("com.ralsarix.ralsarix.Images.RalsaRixLogo.png");
            }

            MenuBackground.Source = GetMenuBackground();

            string s = UserData.EmployeeName + "\n"
                + UserData.CompanyName;
            // Appends a location name from the Locations table, read with ordering by Id.
            string locationName = RalsaRixDatabase.ExecuteString("SELECT locationName FROM [Locations] order by Id");
            if (locationName != null)
                s += " " + locationName;
            // App version and OS version are concatenated without a separator.
            s += "\n" + VersionTracking.CurrentVersion + DeviceInfo.VersionString;

            employeeName.Text = s;
        }

        public static int AppReview
        {
            get
            {
                return Preferences.Get(nameof(AppReview), 55);
            }
            set
            {
                Preferences.Set(nameof(AppReview), value);
            }
        }

        /// <summary>
        /// Last server response from _UploadAttendance, read by UploadAttendance afterwards to
        /// persist returned employee data.
        /// </summary>
        public static PostAttendanceInOutResponse postAttendanceInOutResponse=new PostAttendanceInOutResponse();

        /// <summary>
        /// Posts each pending row in id order and handles it by the result. Success deletes the row
        /// and saves a success message. An error marked for retry keeps the row with a red message.
        /// Any other error deletes it and saves an "Ignored" message. The lock is held for the
        /// whole loop, network calls included, so SaveAttendance and refreshes wait until it
        /// finishes.
        /// </summary>
        public static void _UploadAttendance()
        {
            lock (DBTransactionLock)
            {
                // Pending rows are those with no error and no message, or those flagged for retry.
                List<int> punchIds = RalsaRixDatabase.ExecuteIntList("SELECT Id FROM [Attendance] Where ((Error is null and Message is null) or RetryPostAttendance=1) order by Id");
                bool vibrate = false;
                bool playSound = true;
                postAttendanceInOutResponse = new PostAttendanceInOutResponse();
                foreach (int id in punchIds)
                {
                    postAttendanceInOutResponse = new PostAttendanceInOutResponse();
                    string latitude = RalsaRixDatabase.ExecuteString("SELECT latitude1 FROM [Attendance] Where Id=" + id.ToString());
                    string longitude = RalsaRixDatabase.ExecuteString("SELECT longitude1 FROM [Attendance] Where Id=" + id.ToString());
                    string address = RalsaRixDatabase.ExecuteString("SELECT address FROM [Attendance] Where Id=" + id.ToString());
                    string time = RalsaRixDatabase.ExecuteString("SELECT time FROM [Attendance] Where Id=" + id.ToString());
                    string groupPunch = RalsaRixDatabase.ExecuteString("SELECT GroupPunch FROM [Attendance] Where Id=" + id.ToString());
                    string workPunchRemarks = RalsaRixDatabase.ExecuteString("SELECT WorkPunchRemarks FROM [Attendance] Where Id=" + id.ToString());
                    string taskId = RalsaRixDatabase.ExecuteString("SELECT TaskId FROM [Attendance] Where Id=" + id.ToString());
                    string geoFenceRemarks = RalsaRixDatabase.ExecuteString("SELECT GeoFenceRemarks FROM [Attendance] Where Id=" + id.ToString());
                    int? distanceInMts = RalsaRixDatabase.ExecuteInt("SELECT DistanceInMts FROM [Attendance] Where Id=" + id.ToString());
                    int? io = RalsaRixDatabase.ExecuteInt("SELECT inout FROM [Attendance] Where Id=" + id.ToString());
                    // Both flags persist across the loop: once any tracking row is seen, later
                    // successes vibrate, and once any row of type LocationTrackingStopped or
                    // higher is seen, no sound plays.
                    if (io == (int)PunchType.LocationTracking) vibrate = true;
                    if (io >= (int)PunchType.LocationTrackingStopped) playSound = false;
                    byte[] data = RalsaRixDatabase.ExecuteByteArray("SELECT PunchSnap FROM [Attendance] Where Id=" + id.ToString());

                    string url = App.GetRalsaRixURL()
                        + "&PostAttendance="
                        + "&EmployeeId=" + UserData.EmployeeId
                        + "&CompanyId=" + UserData.CompanyId
                        + "&AccessToken=" + UserData.AccessToken
                        + "&Latitude=" + latitude
                        + "&Longitude=" + longitude
                        + "&Time=" + HttpUtility.UrlEncode(time)
                        + "&InOut=" + io;
                    if (taskId != null)
                    {
                        url += "&TaskId=" + HttpUtility.UrlEncode(taskId);
                    }
                    if (geoFenceRemarks != null)
                    {
                        url += "&GeoFenceRemarks=" + HttpUtility.UrlEncode(geoFenceRemarks);
                    }
                    if (distanceInMts != null)
                    {
                        url += "&DistanceInMts=" + distanceInMts;
                    }
                    if (address != null)
                    {
                        url += "&Address=" + HttpUtility.UrlEncode(address);
                    }
                    if (groupPunch == "1")
                    {
                        url += "&GroupPunch=";
                    }
                    url += "&DeviceTime=" + DateTime.UtcNow.Ticks.ToString();

                    try
                    {
                        postAttendanceInOutResponse.Error = null;
                        // workPunchRemarks and the photo bytes are passed separately from the URL,
                        // with a 30-second timeout.
                        postAttendanceInOutResponse = JsonConvert.DeserializeObject<PostAttendanceInOutResponse>(RegistrationOTP.GetResponse(url, workPunchRemarks, 30, data));

                        // Tracking-point responses never replace UserData, so the rest of the
                        // profile is only changed by punches.
                        if (postAttendanceInOutResponse.validateURLResponse != null && postAttendanceInOutResponse.validateURLResponse.Error == null && io != (int)PunchType.LocationTracking)
                        {
                            UserData = postAttendanceInOutResponse.validateURLResponse;
                            UpdateUserData();
                        }
                    }
                    catch (Exception e)
                    {
                        while (e.InnerException != null) e = e.InnerException;
                        // A failed request stops the whole loop. This row and all later ones stay
                        // pending for the next timer run.
                        SaveMessage(e.Message ?? "");
                        return;
                    }
                    if (postAttendanceInOutResponse.Error == null)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            if (vibrate)
                                Vibration.Vibrate(TimeSpan.FromMilliseconds(250));
                            else if (playSound)
                                PlaySound("success.mp3");
                        }
                        );
                    }

                    RalsaRixDatabase.BeginTrans();
                    try
                    {
                        // A row is kept only when the server returned an error and asked for a
                        // retry.
                        if (postAttendanceInOutResponse.Error == null || !postAttendanceInOutResponse.retryPostAttendance)
                        {
                            RalsaRixDatabase.ExecuteNonQuery("Delete From Attendance Where Id=" + id.ToString());
                        }
                        if (postAttendanceInOutResponse.Error != null)
                        {
                            string retryMessage = TimeToString(DateTime.Parse(time));
                            // An error without a retry is saved as type 3 and the row is removed;
                            // an error with a retry stays a type 1 error.
                            if (!postAttendanceInOutResponse.retryPostAttendance)
                            {
                                retryMessage += " Punch is Ignored. ";
                            }
                            retryMessage += postAttendanceInOutResponse.Error;
                            SaveMessage(retryMessage.Trim(), postAttendanceInOutResponse.retryPostAttendance ? 1 : 3, false);
                        }
                        else
                        {
                            // Success messages are saved only for punches, never for tracking
                            // points or status rows.
                            if (io < (int)PunchType.LocationTrackingStopped && io != (int)PunchType.LocationTracking)
                            {
                                SaveMessage(TimeToString(DateTime.Parse(time)) + " " + postAttendanceInOutResponse.Message, 2, false);
                            }
                        }

                        RalsaRixDatabase.CommitTrans();
                    }
                    catch
                    {
                        RalsaRixDatabase.RollbackTrans();
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Tapping a message deletes its row by the id stored on the frame, then redraws the list.
        /// </summary>
        private void OnMessageTapped(System.Object s, System.EventArgs e)
        {
            int id = MainPage.StackLayoutEx.GetId((Frame) s);
            RalsaRixDatabase.ExecuteNonQuery(string.Format("Delete From Messages Where Id={0}", id));
            ShowMessages(false);
        }
        /// <summary>
        /// Dispatches a dynamic button. Grouped buttons first ask for a member. Id -2 picks an
        /// employee and opens individual tracking, id -1 refreshes workforce locations before its
        /// map, and other buttons open their URL in the browser or a web view.
        /// </summary>
        private async void OnButtonTapped(System.Object s, System.EventArgs e)
        {
            if (_RecentClick(2) > 0) return;
            var buttonTapped = UserData.buttonDetails.Find(t => t.Id == MainPage.StackLayoutEx.GetId((Frame)s));
            if (buttonTapped == null) return;
            // A disabled page shows non-white frames, so taps during a running action are ignored.
            if (((Frame) s).BackgroundColor != Color.White) return;
            if (buttonTapped.ButtonGroup != null)
            {
                var options = from t in UserData.buttonDetails where t.ButtonGroup == buttonTapped.ButtonGroup select t.ButtonName;
                var action= await DisplayActionSheet(App.Translate("Choose Option"), App.Translate("Cancel"), null, options.ToArray());
                // The member is found by name among all buttons, so the first button with that
                // name wins.
                ButtonDetails chosenButton = UserData.buttonDetails.Find(t => t.ButtonName == action);
                if (chosenButton == null) return;
                buttonTapped = chosenButton;
            }
            ShowMessages(false);
            ChangePage(false);
            // With no network at all, a message is saved and nothing is sent.
            if (Connectivity.NetworkAccess == NetworkAccess.None)
            {
                ChangePage(true);
                SaveMessage("No Internet Connection",1);
                ShowMessages(false);
                return;
            }
            // Individual tracking takes two server calls: the first loads the employee list, the
            // second the chosen employee's locations.
            if (buttonTapped.Id == -2)
            {
                SetActivityMessage(3, "Getting Employees...");
                await Task.Run(() =>
                {
                    string error = MainPage.RefreshValidateURLResponse(UserDataCallReason.WorkforceEmployees);
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        SetActivityMessage(3, null);
                        if (error != null)
                        {
                            ChangePage(true);
                            MainPage.SaveMessage(error);
                            ShowMessages(false);
                            return;
                        }
                        string selection = "ST0001 Sample";
                        if (MainPage.UserData.EmployeeId != 3452)
                        {
                            selection = await DisplayActionSheet("Select Individual", "Cancel", null, (from t in MainPage.UserData.WorkforceLocations select t.StaffId + " " + t.EmployeeName).ToArray());
                            if (selection == null || selection == "Cancel") { ChangePage(true); ShowMessages(false); return; }
                        }
                        try
                        {
                            // The selection is matched on the same "StaffId Name" text used to
                            // build the picker.
                            var individual = MainPage.UserData.WorkforceLocations.Find(t => (t.StaffId + " " + t.EmployeeName) == selection);
                            MainPage.UserData.IndividualEmployeeId = individual.EmployeeId;
                            SetActivityMessage(3, "Collecting Location...");
                            await Task.Run(() =>
                            {
                                string error = MainPage.RefreshValidateURLResponse(UserDataCallReason.IndividualTracking);
                                Device.BeginInvokeOnMainThread(async () =>
                                {
                                    ChangePage(true);
                                    SetActivityMessage(3, null);
                                    if (error != null)
                                    {
                                        MainPage.SaveMessage(error);
                                        ShowMessages(false);
                                        return;
                                    }
                                    await Navigation.PushModalAsync(new NavigationPage(new MapTracking(UserDataCallReason.IndividualTracking, individual.StaffId+" "+individual.EmployeeName)));
                                });
                            });

                        }
                        catch (Exception ex)
                        {
                            MainPage.SaveMessage(ex.Message);
                            ChangePage(true);
                            ShowMessages(false);
                            return;
                        }

                    });
                });
            }
            else
            {
                await Task.Run(() =>
                    {
                        string error;
                        {
                            // Button details are refreshed through GetButtonDetails before use; a
                            // missing button is reported by its id.
                            var button = MainPage.UserData.buttonDetails.Find(t => t.Id == buttonTapped.Id);
                            if (button == null) error = "Could not find button with ID: " + buttonTapped.Id;
                            else MainPage.UserData.GetButtonDetails(button.Id, out error);
                        }
                        if (error != null)
                        {
                            MainPage.SaveMessage(error);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                ChangePage(true);
                                ShowMessages(false);
                            });
                            return;
                        }
                        if (buttonTapped.Id == -1)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                SetActivityMessage(3, "Collecting Locations...");
                            });
                            string error2 = MainPage.RefreshValidateURLResponse(UserDataCallReason.WorkforceTracking);
                            // A null error saves nothing, because SaveMessage ignores null.
                            MainPage.SaveMessage(error2);
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                SetActivityMessage(3, null);
                                ChangePage(true);
                                ShowMessages(false);
                            });
                            if (error2 != null)
                            {
                                return;
                            }
                        }

                        // The button is looked up again because RefreshValidateURLResponse may
                        // have replaced UserData and its list.
                        Device.BeginInvokeOnMainThread(async () =>
                            {
                                ButtonDetails buttonDetails = UserData.buttonDetails.Find(t => t.Id == buttonTapped.Id);
                                if (buttonDetails.ButtonUrl != null)
                                {
                                    // UseWebView chooses between the in-app web page and the
                                    // external browser; RefreshUIOnClose is passed to the page as
                                    // 1 or 0.
                                    if (!buttonDetails.UseWebView)
                                    {
                                        await LaunchBrowser(buttonDetails.ButtonUrl);
                                    }
                                    else
                                    {
                                        string url = buttonDetails.ButtonUrl;
                                        LaunchWebView(url, buttonDetails.ButtonName, null, buttonDetails.RefreshUIOnClose ? 1 : 0);
                                    }
                                }
                                else
                                {
                                    // Only the workforce button opens a map when it has no URL;
                                    // other buttons without a URL just re-enable the page.
                                    if (buttonDetails.Id == -1)
                                    {
                                        await Navigation.PushModalAsync(new NavigationPage(new MapTracking(UserDataCallReason.WorkforceTracking,null)));
                                    }

                                }
                                ChangePage(true);
                            });
                    });
            }
        }
    }
}
