/*
 * Drives a simulated phone with TestPhone commands such as tap, answer and wait. Each command
 * returns the screen text, and the tests check that text for what the server buttons, the work
 * punch button and the tracking maps should show. Each test first registers an employee with a
 * staff id and OTP, then taps buttons by name. The last test reads MainPage.UserData after
 * registering and calls GetButtonDetails directly to check how it refreshes an expired button and
 * what it puts in its error out parameter.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using com.ralsarix.ralsarix;
using Xunit;

namespace NorviRo.Tests
{
    public class ButtonTests
    {
        [Fact]
        public void ServerButtonsOpenTheBrowserOrAWebViewWhoseCloseRefreshesAndAGroupAsksWhichFirst()
        {
            TestPhone.Register("ST001", "111111");
            // A plain button opens the external browser at the server's Page URL with the staff
            // id, while Payslip opens an in-app WebView instead.
            Assert.Contains("* browser: " + TestPhone.Server.Url + "/Page?Name=Leave&StaffId=ST001", TestPhone.Do("tap Leave"));
            TestPhone.Do("wait 2");
            Assert.Contains("MyWebview: " + TestPhone.Server.Url + "/Page?Name=Payslip&StaffId=ST001", TestPhone.Do("tap Payslip"));
            // The saved message must appear on the main page once closing the WebView refreshes
            // it.
            MainPage.SaveMessage("Payslip is ready", 2);
            Assert.Contains("Label: Payslip is ready", TestPhone.Do("tap CloseWebView"));
            TestPhone.Do("wait 2");
            // A grouped Claims button first asks which of its buttons to open, and answering with
            // one opens that button's WebViewPage.
            Assert.Contains("[alert] Choose Option  <Expense Claim> <Travel Claim> <Cancel>", TestPhone.Do("tap Claims"));
            Assert.Contains("== WebViewPage: Travel Claim ==", TestPhone.Do("answer Travel Claim"));
        }

        [Fact]
        public void WorkPunchThroughButtonZeroOpensItsWebViewWithThePunch()
        {
            TestPhone.Register("ST005", "555555");
            TestPhone.Do("gps 6.9101 79.8521");
            // For this employee, button zero is the work punch: its URL carries the PostAttendance
            // fields, the GPS fix given just before and a Time made only of digits.
            string page = TestPhone.Do("tap WorkPunchFrame");
            Assert.Contains("== WebViewPage: Site Visit ==", page);
            Assert.Matches(@"MyWebview: \S+/Page\?Name=SiteVisit&StaffId=ST005&PostAttendance=&EmployeeId=105&CompanyId=1&AccessToken=8214436605&Latitude=6.9101&Longitude=79.8521&Time=\d+", page);
        }

        [Fact]
        public void TrackWorkforceClustersTheColleaguesAndOpensTheTrackingInfo()
        {
            TestPhone.Register("ST004", "444444");
            string map = TestPhone.Do("tap Track Workforce");
            Assert.Contains("Label MissingWorkforce: Workforce Tracking", map);
            // ST001 to ST003 stand within metres of Head Office and show as one pin
            Assert.Equal(3, Regex.Matches(map, "  pin ").Count);
            // A pin's text names the employee, their punch state, the distance to the nearest
            // location and the coordinates to five decimals.
            Assert.Contains("pin ST005 Dilani Wickramasinghe: no punch yet, 16 m from Kollupitiya Branch at 6.91010,79.85210", map);
            // TrackingInfo shows an HTML summary in a WebView, and after closing it, CloseAbout
            // leaves the map for MainPage.
            Assert.Contains("WebView: <html><body><h3>Workforce</h3>", TestPhone.Do("tap TrackingInfo"));
            TestPhone.Do("tap CloseWebView");
            Assert.Contains("== MainPage ==", TestPhone.Do("tap CloseAbout"));
        }

        [Fact]
        public void TrackIndividualShowsTheChosenEmployeesRouteAndMarkers()
        {
            TestPhone.Register("ST004", "444444");
            TestPhone.Do("tap Track Individual");
            // Cancelling the employee choice raises no alert and opens no map.
            Assert.DoesNotContain("[alert]", TestPhone.Do("answer Cancel"));
            TestPhone.Do("wait 2");
            Assert.Contains("<ST001 Kamal Silva> <ST002 Nadeesha Fernando>", TestPhone.Do("tap Track Individual"));
            string map = TestPhone.Do("answer ST001 Kamal Silva");
            Assert.Contains("Label MissingWorkforce: ST001 Kamal Silva Tracking", map);
            // The chosen employee's route is one polyline through four points, with one marker
            // counted per point.
            Assert.Contains("polyline of 4 points from 6.92710,79.86120 to 6.92712,79.86124", map);
            Assert.Equal(4, Regex.Matches(map, "pin ddd at").Count);
        }

        [Fact]
        public void GetButtonDetailsRefreshesAnExpiredButtonAndReportsMissingOnesAndTheirErrors()
        {
            TestPhone.Register("ST001", "111111");
            ValidateURLResponse stale = MainPage.UserData;
            // Moving button 6's expiry into the past makes GetButtonDetails fetch fresh user data:
            // MainPage.UserData becomes a new object and the returned button's expiry lies in the
            // future.
            stale.buttonDetails.Single(b => b.Id == 6).ButtonExpiry = DateTime.UtcNow.AddMinutes(-1);
            ButtonDetails refreshed = stale.GetButtonDetails(6, out string error);
            Assert.Null(error);
            Assert.NotSame(stale, MainPage.UserData);
            Assert.True(refreshed.ButtonExpiry > DateTime.UtcNow);

            // An unknown id gives null and an error naming it, while id zero gives null with no
            // error.
            Assert.Null(MainPage.UserData.GetButtonDetails(9, out error));
            Assert.Equal("Could not find button: 9", error);
            Assert.Null(MainPage.UserData.GetButtonDetails(0, out error));
            Assert.Null(error);
            // A button that exists but carries ButtonError is still returned, with that text as
            // the error.
            MainPage.UserData.buttonDetails[0].ButtonError = "Leave is closed";
            Assert.NotNull(MainPage.UserData.GetButtonDetails(1, out error));
            Assert.Equal("Leave is closed", error);
        }
    }
}
