// Stand-in for the phone's hardware as the phone user sets it: the position (`gps`), the camera's queued pictures
// (`photo`), and what the browser, notifications, speaker and vibrator did, shown under the next screen.
using System.Collections.Generic;

namespace Phone
{
    public static class Hardware
    {
        static readonly List<string> reports = new List<string>();

        /// <summary>The device's position, null while the phone has none.</summary>
        public static (double Latitude, double Longitude)? Position { get; set; }

        /// <summary>Paths of the pictures the camera gives next, in order.</summary>
        public static Queue<string> Photos { get; } = new Queue<string>();

        /// <summary>Notes what the phone did, e.g. "browser: https://..."; the next screen shows it.</summary>
        public static void Report(string what)
        {
            lock (reports) reports.Add(what);
        }

        internal static List<string> TakeReports()
        {
            lock (reports)
            {
                var taken = new List<string>(reports);
                reports.Clear();
                return taken;
            }
        }
    }
}
