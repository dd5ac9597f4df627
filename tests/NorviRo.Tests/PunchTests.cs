/*
 * Exercises punching. The GPS fix and the geofence decide whether a punch is saved and what
 * distance it records, snaps and group punches go up with the punch, and uploads that fail stay in
 * the Attendance table for a later retry. Most tests drive TestPhone and then read
 * TestPhone.Server.Punches or query the local tables through RalsaRixDatabase. A few call
 * MainPage's static helpers directly, and UploadAgainst points the upload at a local HttpListener
 * that answers once.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading;
using com.ralsarix.ralsarix;
using Xunit;

namespace NorviRo.Tests
{
    public class PunchTests
    {
        [Fact]
        public void PunchInsideTheFenceChecksInThenOutAndWithoutPositionIsRefused()
        {
            TestPhone.Register("ST001", "111111");
            // With no GPS fix yet, the punch is refused with a message.
            Assert.Contains("Label: Could not find location. Please retry", TestPhone.Do("tap PunchButtonFrame"));
            TestPhone.Do("gps 6.9272 79.8613");
            TestPhone.Do("wait 2");
            TestPhone.Do("tap PunchButtonFrame");
            TestPhone.Do("wait 3");
            // pages of earlier tests still run their upload timers, and the first of them to upload updates its own page
            string checkedIn = TestPhone.Restart();
            // The label gives the punch time, its type, the recorded time and the location name,
            // and the button then offers Check Out.
            Assert.Matches(@"Label: \d\d:\d\d Check In recorded at \d\d:\d\d at Head Office", checkedIn);
            Assert.Contains("Label PunchButtonLabel: Check Out", checkedIn);
            TestPhone.Do("tap PunchButtonFrame");
            TestPhone.Do("wait 3");
            Assert.Contains("Label PunchButtonLabel: Check In", TestPhone.Restart());
            // Both punches reached the server, InOut 1 then 0, each 16 m away. That fits a
            // location 0.0001° off in both axes: about 11.1 m of latitude and 11.0 m of longitude
            // at this latitude make about 15.6 m, which rounds to 16.
            Assert.Equal("1 16,0 16", string.Join(",", TestPhone.Server.Punches.Select(p => p.InOut + " " + p.DistanceInMts)));
            // The address is stored on the server as its parts joined by commas.
            Assert.Equal("Acme House, Fort, Colombo, 42, York Street, Western Province, 00100", TestPhone.Server.Punches[0].Address);
        }

        [Fact]
        public void APhoneWithDecimalCommasReadsTheFenceAndSendsItsPositionWithPoints()
        {
            // In de-DE the decimal separator is a comma, yet the punch must still read the fence
            // and send 6.9272 with a point. The culture is reset in finally so later tests run
            // under the default.
            CultureInfo.DefaultThreadCurrentCulture = new CultureInfo("de-DE");
            try
            {
                TestPhone.Register("ST001", "111111");
                TestPhone.Do("gps 6.9272 79.8613");
                TestPhone.Do("tap PunchButtonFrame");
                TestPhone.Do("wait 3");
                var punch = TestPhone.Server.Punches.Single();
                Assert.Equal((6.9272, 79.8613, 16), (punch.Latitude, punch.Longitude, punch.DistanceInMts.Value));
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentCulture = null;
            }
        }

        [Fact]
        public void OutOfTheFenceShowMapShowsTheNearestLocationAndMarksAttendance()
        {
            TestPhone.Register("ST001", "111111");
            TestPhone.Do("gps 6.9000 79.8520");
            string map = TestPhone.Do("tap PunchButtonFrame");
            // The fix lies 0.01° of latitude south of the branch, about 1112 m, which
            // DistanceToString shows as 1.1 kilometers.
            Assert.Contains("Label Message: 1.1 kilometers away from nearest location.", map);
            Assert.Contains("pin Kollupitiya Branch at 6.91000,79.85200", map);
            Assert.Contains("pin Current at 6.90000,79.85200", map);
            // The circle drawn around the nearest location has a 200 m radius.
            Assert.Contains("circle at 6.91000,79.85200 r=200 m", map);
            Assert.Contains("== MainPage ==", TestPhone.Do("tap CloseAbout"));
            TestPhone.Do("wait 2");
            TestPhone.Do("tap PunchButtonFrame");
            // MarkAttendance on the map punches despite being outside the fence, and the punch
            // goes up with the 1112 m distance and NA as the address.
            TestPhone.Do("tap MarkAttendance");
            TestPhone.Do("wait 3");
            var punch = TestPhone.Server.Punches.Single();
            Assert.Equal((1112, "NA"), (punch.DistanceInMts.Value, punch.Address));
        }

        [Fact]
        public void RestrictedEmployeeIsRefusedOutOfTheFence()
        {
            TestPhone.Register("ST003", "333333");
            TestPhone.Do("gps 6.9400 79.8700");
            // This employee cannot punch outside the 150 m fence. The message sets the 1732 m
            // distance against that limit, and Attendance stays empty.
            Assert.Contains("Label: Punch out of geo fence. (1732> 150 mts)", TestPhone.Do("tap PunchButtonFrame"));
            Assert.Empty(RalsaRixDatabase.ExecuteIntList("Select Id From Attendance"));
        }

        [Fact]
        public void PunchSnapAndOdometerSnapGoUpWithThePunchAndWithoutThemNothingIsSaved()
        {
            TestPhone.Register("ST003", "333333");
            TestPhone.Do("gps 6.9272 79.8613");
            // A punch snap is required first, so the tap is refused before anything is saved.
            Assert.Contains("Label: Please take Punch Snap.", TestPhone.Do("tap PunchButtonFrame"));
            Assert.Empty(RalsaRixDatabase.ExecuteIntList("Select Id From Attendance"));
            string picture = TestPhone.Picture();
            // Two photos are taken, and both must go up with the punch at 68 bytes each.
            TestPhone.Do("photo " + picture);
            TestPhone.Do("photo " + picture);
            // With the photos taken, the odometer snap prompt appears, and Continue goes on with
            // the punch.
            Assert.Contains("[alert] Please take a Odometer Snap  <Continue>", TestPhone.Do("tap PunchButtonFrame"));
            TestPhone.Do("answer Continue");
            TestPhone.Do("wait 3");
            Assert.Equal(new[] { 68, 68 }, TestPhone.Server.Punches.Single().PunchSnap.Select(s => s.Length));
        }

        [Fact]
        public void GroupPunchGoesUpAsAGroupPunch()
        {
            TestPhone.Register("ST003", "333333");
            TestPhone.Do("gps 6.9272 79.8613");
            TestPhone.Do("photo " + TestPhone.Picture());
            TestPhone.Do("photo " + TestPhone.Picture());
            // After the same two photos, Group Punch goes through the same Continue prompt and
            // flags the punch as a group punch.
            TestPhone.Do("tap Group Punch");
            TestPhone.Do("answer Continue");
            TestPhone.Do("wait 3");
            Assert.True(TestPhone.Server.Punches.Single().GroupPunch);
        }

        [Fact]
        public void RefreshReloadsTheUserDataOrRetriesTheSavedPunch()
        {
            TestPhone.Register("ST001", "111111");
            // A check-in posted straight to the server for employee 101 must show as Check Out
            // once Refresh reloads the user data.
            using (var web = new HttpClient())
                web.GetStringAsync(App.GetRalsaRixURL() + "&PostAttendance=&EmployeeId=101&CompanyId=1&AccessToken=8214436601&Latitude=6.9271&Longitude=79.8612&Time=2026-12-10+09:00:00&InOut=1").Wait();
            Assert.Contains("Label PunchButtonLabel: Check Out", TestPhone.Do("tap RefreshButton"));

            // With the server stopped the upload fails. The punch stays in Attendance, a Network
            // Error message is stored, and the label lists the saved punch time, with or without a
            // date in front.
            TestPhone.Server.Dispose();
            TestPhone.Do("gps 6.9272 79.8613");
            TestPhone.Do("tap PunchButtonFrame");
            Assert.Matches(@"Label: Use Refresh icon above to retry upload of following saved punches\. / (\d\d-\w{3}-\d{4} )?\d\d:\d\d\n", TestPhone.Do("wait 3"));
            Assert.Equal("Network Error", RalsaRixDatabase.ExecuteString("Select Message From Messages"));
            Assert.Single(RalsaRixDatabase.ExecuteIntList("Select Id From Attendance"));

            // Once the server runs again, Refresh uploads the saved check-out (InOut 0) and
            // empties Attendance, and after a restart the retry message is gone.
            TestPhone.StartServer();
            TestPhone.Do("wait 8");
            TestPhone.Do("tap RefreshButton");
            TestPhone.Do("wait 3");
            Assert.Empty(RalsaRixDatabase.ExecuteIntList("Select Id From Attendance"));
            Assert.Equal(0, TestPhone.Server.Punches.Single().InOut);
            Assert.DoesNotContain("retry upload", TestPhone.Restart());
        }

        [Fact]
        public void TappingAMessageRemovesIt()
        {
            TestPhone.Register("ST001", "111111");
            TestPhone.Do("tap PunchButtonFrame");
            // Tapping the message's text removes it from the screen and from the Messages table.
            Assert.DoesNotContain("Label: Could not find location", TestPhone.Do("tap Could not find location"));
            Assert.Empty(RalsaRixDatabase.ExecuteIntList("Select Id From Messages"));
        }

        [Fact]
        public void DistancesAndAddressesReadAsTheyShould()
        {
            // Below 1000 m, distances read in meters. From there on they read in kilometers with
            // at most one decimal, so 1500 gives 1.5 and 20000 gives 20.
            Assert.Equal("999 meters", MainPage.DistanceToString(999));
            Assert.Equal("1.5 kilometers", MainPage.DistanceToString(1500));
            Assert.Equal("20 kilometers", MainPage.DistanceToString(20000));
            // TrimWithComma drops empty parts and their commas, and null passes through as null.
            Assert.Equal("Galle Rd, Colombo", MainPage.TrimWithComma(", Galle Rd, , Colombo, ,"));
            Assert.Null(MainPage.TrimWithComma(null));
        }

        [Fact]
        public void UploadKeepsAPunchTheServerAsksToRetryAndDropsOneItIgnores()
        {
            TestPhone.Register("ST001", "111111");
            // A check-in at a fixed position is saved locally, then uploaded twice against canned
            // answers.
            MainPage.SaveAttendance(new MainPage.PunchData { location = new Xamarin.Essentials.Location(6.9272, 79.8613) }, DateTime.UtcNow, 1);

            // An error without retryPostAttendance keeps the punch and stores the error as a type
            // 1 message.
            UploadAgainst(@"{""Error"":""Server busy""}");
            Assert.Single(RalsaRixDatabase.ExecuteIntList("Select Id From Attendance"));
            Assert.EndsWith("Server busy", RalsaRixDatabase.ExecuteString("Select Message From Messages Where Type=1"));

            // When retryPostAttendance is false, the punch is dropped and a type 3 message says it
            // was ignored, with the server's reason.
            UploadAgainst(@"{""Error"":""Shift is closed"",""retryPostAttendance"":false}");
            Assert.Empty(RalsaRixDatabase.ExecuteIntList("Select Id From Attendance"));
            Assert.EndsWith("Punch is Ignored. Shift is closed", RalsaRixDatabase.ExecuteString("Select Message From Messages Where Type=3"));
        }

        // _UploadAttendance against a server that gives this answer
        static void UploadAgainst(string answer)
        {
            // The URL in RALSARIX_URL is saved, pointed at the local listener for the upload, and
            // put back at the end.
            string url = Environment.GetEnvironmentVariable("RALSARIX_URL");
            string answering = "http://127.0.0.1:" + TestPhone.FreePort();
            using var listener = new HttpListener();
            listener.Prefixes.Add(answering + "/");
            listener.Start();
            Environment.SetEnvironmentVariable("RALSARIX_URL", answering);
            // GetContext blocks until a request arrives, so the single answer is served on its own
            // thread, and Join waits for it before the URL is restored.
            var serve = new Thread(() =>
            {
                var context = listener.GetContext();
                byte[] body = Encoding.UTF8.GetBytes(answer);
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            });
            serve.Start();
            MainPage._UploadAttendance();
            serve.Join();
            Environment.SetEnvironmentVariable("RALSARIX_URL", url);
        }
    }
}
