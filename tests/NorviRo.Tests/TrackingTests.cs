/*
 * Tests for the location tracking loop, the position push and the tracking switches. Each test
 * registers an employee through TestPhone, then drives the Location loop, push messages or
 * MainPage's switch checks, and asserts on the screen text or on the punches the server received.
 * The server, App.Database and MainPage.UserData are static and shared, so each test starts by
 * registering again to reset them. The two tests that run a loop give it their own token and
 * cancel it at the end.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using com.ralsarix.ralsarix;
using com.ralsarix.ralsarix.Messages;
using Xamarin.Forms;
using Xunit;

namespace NorviRo.Tests
{
    public class TrackingTests
    {
        [Fact]
        public void StartAndPauseDriveTheWayPointsAndPausedShowsTheNotification()
        {
            TestPhone.Register("ST004", "444444");
            // the head starts the loop once a process; a loop of an earlier test may still be sleeping, so this test runs its own
            using var stop = new CancellationTokenSource();
            // Runs without an await, so the loop keeps going in the background while the test
            // drives the phone. It stops only when stop is cancelled.
            Task.Run(() => new com.ralsarix.ralsarix.Tracking.Location().Run(stop.Token));
            TestPhone.Do("gps 6.9101 79.8521");
            // Eleven seconds is one second longer than the 10-second frequency shown in the help
            // label, so at least one round has run by the time the screen is read.
            Assert.Contains("Label TrackingMessageHelp: every 10 seconds.", TestPhone.Do("wait 11"));
            // Checks that the round sent the position set by the gps command as an InOut 4 punch.
            Assert.Contains(TestPhone.Server.Punches, p => p.InOut == 4 && p.Latitude == 6.9101 && p.Longitude == 79.8521);

            Assert.Contains("Label TrackingMessage: Start background location tracking", TestPhone.Do("tap Pause background location tracking"));
            // Takes the count of InOut 4 punches right after pausing. The next assert checks that
            // a full interval adds none.
            int wayPoints = TestPhone.Server.Punches.Count(p => p.InOut == 4);
            Assert.Contains("* notification: RalsaRix Tracking Paused - Tracking Paused. Click to enable", TestPhone.Do("wait 11"));
            Assert.Equal(wayPoints, TestPhone.Server.Punches.Count(p => p.InOut == 4));
            Assert.Contains("Label TrackingMessage: Pause background location tracking", TestPhone.Do("tap Start background location tracking"));
            stop.Cancel();
        }

        [Fact]
        public void AFailingRoundWaitsTheWayPointFrequencyBeforeTheNext()
        {
            TestPhone.Register("ST004", "444444");
            int errors = 0;
            // The loop raises the error on another thread, so the count is kept with Interlocked.
            MessagingCenter.Subscribe<LocationErrorMessage>(this, "LocationError", m => Interlocked.Increment(ref errors));
            App.Database.Close();   // the phone's storage is gone: every round throws
            using var stop = new CancellationTokenSource();
            Task.Run(() => new com.ralsarix.ralsarix.Tracking.Location().Run(stop.Token));
            Thread.Sleep(2000);
            stop.Cancel();
            // Two seconds of rounds that always fail must give at least one error. The upper bound
            // of 5 shows that failed rounds wait before the next try rather than repeating at
            // once.
            Assert.InRange(errors, 1, 5);
        }

        [Fact]
        public void PushAsksForThePositionAtOnceAndWithoutOneItGoesUpAsNotFound()
        {
            TestPhone.Register("ST004", "444444");
            TestPhone.Do("gps 6.9101 79.8521");
            int wayPoints = TestPhone.Server.Punches.Count(p => p.InOut == 4);
            TestPhone.Do("push Title=SendCurrentLocation");
            // The push sends a position straight away, without waiting for a loop round.
            Assert.True(TestPhone.Server.Punches.Count(p => p.InOut == 4) > wayPoints);
            TestPhone.Do("gps off");
            TestPhone.Do("push Title=SendCurrentLocation");
            // With no position, the last punch goes up with InOut 102 and latitude 0.
            Assert.Equal((102, 0.0), TestPhone.Server.Punches.Select(p => (p.InOut, p.Latitude)).Last());
        }

        [Fact]
        public void TrackingFollowsTheAutoTimesElseTheStoredSwitchAndNeedsTheFlagAndAFrequency()
        {
            TestPhone.Register("ST005", "555555");
            Assert.True(MainPage.LocationTrackingEnabled());
            RalsaRixDatabase.ExecuteNonQuery("Update SetupData Set LocationTracking=0");
            // The stored switch is 0, yet the result is still true, so the switch alone does not
            // decide while the registered data is in place.
            Assert.True(MainPage.GetLocationTracking());
            // A window that ended an hour ago turns tracking off, even though the next line sets
            // the stored switch to 1.
            MainPage.UserData.autoLiveTrackingData = new AutoLiveTrackingData { startTime = DateTime.Now.AddHours(-3), endTime = DateTime.Now.AddHours(-1) };
            RalsaRixDatabase.ExecuteNonQuery("Update SetupData Set LocationTracking=1");
            Assert.False(MainPage.GetLocationTracking());
            // With no auto times, the stored switch, now 1, decides, so tracking is on.
            MainPage.UserData.autoLiveTrackingData = null;
            Assert.True(MainPage.GetLocationTracking());

            // A frequency this large turns tracking off. A 10-second frequency without the
            // LiveTrackingInBackground bit also turns it off.
            MainPage.UserData.wayPointsFrequencyInSeconds = 999999999;
            Assert.False(MainPage.LocationTrackingEnabled());
            MainPage.UserData.wayPointsFrequencyInSeconds = 10;
            MainPage.UserData.MobileAppFlags &= ~(int)AttendanceFlags.LiveTrackingInBackground;
            Assert.False(MainPage.LocationTrackingEnabled());
        }
    }
}
