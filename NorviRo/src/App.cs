/*
 * Root of the Forms app. The static constructor loads the translation table once. The instance
 * constructor then opens the SQLite file, creates any missing tables, reads the saved language and
 * picks the start page from whether SetupData has a row. Translate looks up text by key and
 * current language. The app-link handler turns the login redirect's query into a ValidateEmployee
 * API URL and registers on a worker thread; if that throws, it goes back to the login page showing
 * the error.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web;
using Localization;
using SQLite;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace com.ralsarix.ralsarix
{
    public class App : Application
    {
        /// <summary>
        /// Each member takes the integer value of the AttendanceFlags member named beside it, so
        /// casting between the two types keeps the same number.
        /// </summary>
        public enum MOBILE_SETTINGS
        {
            FACE_ATTENDANCE_MONITORED = AttendanceFlags.AttendanceMonitored,
            ENABLE_WORK_PUNCH = AttendanceFlags.WorkPunch,
            FACE_MATCH_REQUIRED = AttendanceFlags.PunchSnapMatch,
            MOBILE_ATTENDANCE_MONITORED = AttendanceFlags.MobileAttendance,
            WEB_CHECKIN = AttendanceFlags.WebCheckin,
            NO_PENALTY = AttendanceFlags.NoPenalty,
            PUNCH_SNAP = AttendanceFlags.PunchSnap,
            NO_PUNCH_OUT_OF_GEOFENCE = AttendanceFlags.RestrictOutofGeoFence,
            LOCATION_OFF_BACKGROUND = AttendanceFlags.LiveTrackingInBackground,
            ODOMETER_SNAP = AttendanceFlags.OdometerSnap,
            NO_NOTIFICATION_WAY_POINTS = AttendanceFlags.LiveTrackingFromNotification
        }

        public const int DefaultTimeout = 20;   // seconds
        /// <summary>
        /// Created once with the type and shared by every caller.
        /// </summary>
        public static readonly HttpClient client = new HttpClient();
        /// <summary>
        /// Set by the App constructor. The RalsaRixDatabase helpers that take no connection use it,
        /// so they need an App instance built first.
        /// </summary>
        public static SQLiteConnection Database;
        /// <summary>
        /// Holds a Localizationlanguage value as an integer. It starts as English and is replaced
        /// by the SetupData value when the constructor finds one.
        /// </summary>
        public static int language = (int)Localizationlanguage.English;

        /// <summary>
        /// Translations indexed first by key, then by language number. The static constructor fills
        /// it before any App member is used.
        /// </summary>
        static readonly Dictionary<string, Dictionary<int, string>> localizationData = new Dictionary<string, Dictionary<int, string>>();

        static App()
        {
            LocalizationData.LoadLocalizationData(localizationData);
        }

        public App()
        {
            Resources["colorButtonStart"] = System.Drawing.Color.FromArgb(0x00, 0x00, 0x35);
            Database = RalsaRixDatabase.GetDataBase();
            CreateDatabase();
            // ExecuteInt gives null when SetupData has no row or the column is null, and the ??
            // then keeps the English default.
            language = RalsaRixDatabase.ExecuteInt("Select Localizationlanguage From SetupData") ?? language;
            // If SetupData has a row, the stored response is loaded into MainPage.UserData before
            // MainPage is built. If it has none, the registration login page opens.
            if (RalsaRixDatabase.ExecuteInt("Select Id From SetupData") != null)
            {
                // The type needs its full name here because, inside App, the plain name MainPage
                // refers to the inherited Application.MainPage property, which is a Page.
                com.ralsarix.ralsarix.MainPage.UserData = com.ralsarix.ralsarix.MainPage.LoadValidateURLResponse();
                MainPage = new MainPage();
            }
            else
            {
                MainPage = new NavigationPage(new RegistrationLogin(true));
            }
        }

        /// <summary>
        /// Returns the key itself when the key is null, unknown, or has no text for the current
        /// language. For example, with Español selected and no Español entry for "Save", the result
        /// is "Save".
        /// </summary>
        public static string Translate(string key)
        {
            if (key != null && localizationData.TryGetValue(key, out var texts) && texts.TryGetValue(language, out var text))
                return text;
            return key;
        }

        public static string GetRalsaRixURL()
        {
            // The query is already started here, so callers add "&Key=value" pairs. If
            // RALSARIX_URL is unset, the concatenation treats null as empty, leaving only
            // "/MobileApp?Version=…".
            return Environment.GetEnvironmentVariable("RALSARIX_URL") + "/MobileApp?Version=" + VersionTracking.CurrentVersion;
        }

        public static void CreateDatabase()
        {
            CreateDatabase(Database);
        }

        /// <summary>
        /// Create Table If Not Exists lets this run on every start without touching tables or rows
        /// that already exist. A table that exists with other columns is not altered.
        /// </summary>
        public static void CreateDatabase(SQLiteConnection database)
        {
            database.Execute(@"Create Table If Not Exists SetupData(Id integer primary key autoincrement, EmployeeId integer not null,
                EmployeeName varchar not null, CompanyId integer not null, AccessToken varchar not null, CompanyName varchar not null,
                RedirectURL varchar not null, CompanyLogo blob, CompanyLogoURL varchar, AttendanceStartMinutes integer not null,
                MobileAppFlags integer not null, GroupPunch varchar, GeoFenseInMeters integer, Localizationlanguage integer,
                WorkPunchForm varchar, LocationTracking integer, MapsAPIKey varchar)");
            database.Execute("Create Table If Not Exists Locations(Id integer primary key autoincrement, LocationId integer, LocationName varchar, Latitude float, Longitude float)");
            database.Execute("Create Table If Not Exists Buttons(Id integer primary key autoincrement, ButtonId integer, ButtonName varchar, ButtonHelp varchar, ButtonLogo varchar)");
            database.Execute(@"Create Table If Not Exists Attendance(Id integer primary key autoincrement, latitude1 varchar, longitude1 varchar,
                time varchar, inout integer, WorkPunchRemarks varchar, PunchSnap blob, Address varchar, QRCode varchar, GeoFenceRemarks varchar,
                GroupPunch integer, DistanceInMts integer, TaskId varchar, Error varchar, Message varchar, RetryPostAttendance integer)");
            database.Execute("Create Table If Not Exists Messages(Id integer primary key autoincrement, Type integer, Message varchar)");
        }

        // The company login page sends the employee back with com.ralsarix.ralsarix://LoginRedirect/?EmployeeId=..&CompanyId=..&AccessToken=..
        protected override void OnAppLinkRequestReceived(Uri uri)
        {
            // uri.Query includes the leading '?', which ParseQueryString skips; the values come
            // back URL-decoded.
            var query = HttpUtility.ParseQueryString(uri.Query);
            // The empty ValidateEmployee key selects the API call. A key missing from the redirect
            // gives null, which the concatenation adds as nothing.
            string url = GetRalsaRixURL() + "&ValidateEmployee="
                + "&EmployeeId=" + query["EmployeeId"]
                + "&CompanyId=" + query["CompanyId"]
                + "&AccessToken=" + query["AccessToken"];
            // Registration runs off the UI thread. Only the page swap after a failure is sent back
            // to the main thread, because Forms changes the UI only there.
            Task.Run(() =>
            {
                try
                {
                    RegistrationOTP._RegisterWithURL(url);
                }
                catch (Exception e)
                {
                    Device.BeginInvokeOnMainThread(() => MainPage = new NavigationPage(new RegistrationLogin(true, e.Message)));
                }
            });
        }
    }
}
