using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using com.ralsarix.ralsarix;
using Phone;
using RalsaRixServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NorviRo.Tests
{
    /// <summary>Runs the app as the Android head does, on the phone stand-in, against a fresh RalsaRix server stand-in.</summary>
    public static class TestPhone
    {
        /// <summary>
        /// One activity per test process, matching the head, which creates it once.
        /// </summary>
        static readonly MainActivity activity = new MainActivity();
        static bool created;
        public static Server Server { get; private set; }
        public static StringWriter ServerLog { get; private set; }

        static TestPhone()
        {
            // Set before any app code runs, so the run's files go to a new temporary folder.
            Environment.SetEnvironmentVariable("XDG_DOCUMENTS_DIR", Directory.CreateTempSubdirectory("norviro-phone").FullName);
        }

        /// <summary>A new server with the data file as it ships, and the app started on a phone with nothing stored.</summary>
        public static string StartFresh()
        {
            StartServer();
            Hardware.Position = null;
            Hardware.Photos.Clear();
            App.language = (int)Localizationlanguage.English;   // as a new process starts
            // The first start of the process has no database yet.
            if (App.Database != null)
            {
                // Closed before the delete, so the file is not held open.
                App.Database.Close();
                File.Delete(App.Database.DatabasePath);
            }
            return Restart();
        }

        /// <summary>Starts the app again, as after quit, with what the phone stored.</summary>
        public static string Restart()
        {
            // Dialogs left open by a test are dismissed, so the new start shows no old alert.
            while (Do("wait 0").Contains("[alert]"))
                Do("back");
            App.Database?.Close();
            // a new process starts with no recent tap
            typeof(MainPage).GetField("lastClickTime", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, DateTime.Now.AddSeconds(-100));
            // OnCreate runs only on the first start. Later starts build a new App on the main
            // loop.
            if (created)
                MainLoop.Invoke(() => new App());
            else
            {
                created = true;
                activity.OnCreate();
            }
            return Do("wait 0");
        }

        /// <summary>Registers the employee as RegistrationOTP does, and returns MainPage's screen.</summary>
        public static string Register(string staffId, string otp)
        {
            StartFresh();
            // Goes straight to the registration URL with the OTP and staff id, skipping the
            // screens.
            RegistrationOTP._RegisterWithURL(App.GetRalsaRixURL() + "&ValidateOTP=" + otp + "&ValidateEmployeeCode=" + staffId);
            return Do("wait 0");
        }

        public static void StartServer()
        {
            // A new server per start, so Punches and ServerLog hold only the current test's data.
            Server?.Dispose();
            ServerLog = new StringWriter();
            Server = new Server(Path.Combine(AppContext.BaseDirectory, "data.json"), FreePort(), TextWriter.Synchronized(ServerLog));
            // The app finds the server through this variable.
            Environment.SetEnvironmentVariable("RALSARIX_URL", Server.Url);
        }

        public static int FreePort()
        {
            // Port 0 lets the system choose a free port. The listener is stopped so the server can
            // bind it.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            return port;
        }

        public static string Do(string command) => Touchscreen.Do(command);

        /// <summary>A picture file for the camera.</summary>
        public static string Picture()
        {
            string path = Path.Combine(Path.GetTempPath(), "norviro-snap.png");
            File.WriteAllBytes(path, Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAAC0lEQVR4nGNgAAIAAAUAAXpeqz8AAAAASUVORK5CYII="));
            return path;
        }
    }
}
