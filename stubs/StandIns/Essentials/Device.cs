// Stand-in for Xamarin.Essentials' device APIs (not the real library): permissions are granted, the network has
// internet, the version comes from the app's assembly, preferences live in memory, and the browser, vibrator and
// settings screen are reported on the phone's screen instead of being run.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum PermissionStatus { Granted }

    public class PermissionException : UnauthorizedAccessException
    {
        public PermissionException(string message) : base(message) { }
    }

    public static class Permissions
    {
        public abstract class BasePermission { }
        public class LocationAlways : BasePermission { }
        public class LocationWhenInUse : BasePermission { }

        /// <summary>The phone user granted every permission.</summary>
        public static Task<PermissionStatus> CheckStatusAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(PermissionStatus.Granted);

        public static Task<PermissionStatus> RequestAsync<TPermission>() where TPermission : BasePermission, new()
            => Task.FromResult(PermissionStatus.Granted);
    }

    public enum NetworkAccess { None, Internet }

    public static class Connectivity
    {
        public static NetworkAccess NetworkAccess => NetworkAccess.Internet;
    }

    public static class VersionTracking
    {
        /// <summary>The app's version name, e.g. "1.0.0".</summary>
        public static string CurrentVersion
        {
            get
            {
                Assembly app = AppAssembly();
                string informational = app.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
                if (!string.IsNullOrEmpty(informational)) return informational.Split('+')[0];
                Version version = app.GetName().Version ?? new Version(1, 0, 0);
                return version.ToString(3);
            }
        }

        /// <summary>The app's build number: the assembly version's revision, else 1 (an Android app's default versionCode).</summary>
        public static string CurrentBuild
        {
            get
            {
                Version version = AppAssembly().GetName().Version;
                int build = version != null && version.Revision > 0 ? version.Revision : 1;
                return build.ToString(CultureInfo.InvariantCulture);
            }
        }

        // The program's entry assembly (the app's head) when it is the app or uses it; else the app's own assembly.
        static Assembly AppAssembly()
        {
            Assembly app = AppDomain.CurrentDomain.GetAssemblies()
                .Select(a => a.GetType("com.ralsarix.ralsarix.App", false)).FirstOrDefault(t => t != null)?.Assembly;
            Assembly entry = Assembly.GetEntryAssembly();
            if (entry != null && (app == null || entry == app || entry.GetReferencedAssemblies().Any(r => r.Name == app.GetName().Name)))
                return entry;
            return app ?? entry ?? typeof(VersionTracking).Assembly;
        }
    }

    public static class Preferences
    {
        static readonly ConcurrentDictionary<string, object> values = new ConcurrentDictionary<string, object>();

        public static int Get(string key, int defaultValue)
            => values.TryGetValue(key, out object value) && value is int stored ? stored : defaultValue;

        public static void Set(string key, int value) => values[key] = value;
    }

    public enum BrowserLaunchMode { SystemPreferred }
    public enum BrowserTitleMode { Hide }

    public class BrowserLaunchOptions
    {
        public BrowserLaunchMode LaunchMode { get; set; }
        public BrowserTitleMode TitleMode { get; set; }
        public System.Drawing.Color PreferredToolbarColor { get; set; }
    }

    public static class Browser
    {
        public static Task OpenAsync(string uri, BrowserLaunchOptions options)
        {
            Phone.Hardware.Report("browser: " + uri);
            return Task.CompletedTask;
        }
    }

    public static class Vibration
    {
        public static void Vibrate(TimeSpan duration)
            => Phone.Hardware.Report("vibration: " + ((long)duration.TotalMilliseconds).ToString(CultureInfo.InvariantCulture) + " ms");
    }

    public static class AppInfo
    {
        public static void ShowSettingsUI() => Phone.Hardware.Report("settings: app settings opened");
    }

    public static class DeviceInfo
    {
        /// <summary>The Android version of the phone.</summary>
        public static string VersionString => "14";
    }

    public class FeatureNotSupportedException : NotSupportedException
    {
        public FeatureNotSupportedException() { }
        public FeatureNotSupportedException(string message) : base(message) { }
    }
}
