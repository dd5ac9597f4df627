using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using com.ralsarix.ralsarix;
using Phone;
using Xunit;

namespace NorviRo.Tests
{
    public class ButtonTests
    {
        [Fact]
        public void ServerButtonsOpenTheBrowserOrAWebViewWhoseCloseRefreshesAndAGroupAsksWhichFirst()
        {
            TestPhone.Register("ST001", "111111");
            Assert.Contains("* browser: " + TestPhone.Server.Url + "/Page?Name=Leave&StaffId=ST001", TestPhone.Do("tap Leave"));
            TestPhone.Do("wait 2");
            Assert.Contains("MyWebview: " + TestPhone.Server.Url + "/Page?Name=Payslip&StaffId=ST001", TestPhone.Do("tap Payslip"));
            MainPage.SaveMessage("Payslip is ready", 2);
            Assert.Contains("Label: Payslip is ready", TestPhone.Do("tap CloseWebView"));
            TestPhone.Do("wait 2");
            Assert.Contains("[alert] Choose Option  <Expense Claim> <Travel Claim> <Cancel>", TestPhone.Do("tap Claims"));
            Assert.Contains("== WebViewPage: Travel Claim ==", TestPhone.Do("answer Travel Claim"));
        }

        [Fact]
        public void WorkPunchThroughButtonZeroOpensItsWebViewWithThePunch()
        {
            TestPhone.Register("ST005", "555555");
            TestPhone.Do("gps 6.9101 79.8521");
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
            Assert.Contains("pin ST005 Dilani Wickramasinghe: no punch yet, 16 m from Kollupitiya Branch at 6.91010,79.85210", map);
            Assert.Contains("WebView: <html><body><h3>Workforce</h3>", TestPhone.Do("tap TrackingInfo"));
            TestPhone.Do("tap CloseWebView");
            Assert.Contains("== MainPage ==", TestPhone.Do("tap CloseAbout"));
        }

        [Fact]
        public void TrackIndividualShowsTheChosenEmployeesRouteAndMarkers()
        {
            TestPhone.Register("ST004", "444444");
            TestPhone.Do("tap Track Individual");
            Assert.DoesNotContain("[alert]", TestPhone.Do("answer Cancel"));
            TestPhone.Do("wait 2");
            Assert.Contains("<ST001 Kamal Silva> <ST002 Nadeesha Fernando>", TestPhone.Do("tap Track Individual"));
            string map = TestPhone.Do("answer ST001 Kamal Silva");
            Assert.Contains("Label MissingWorkforce: ST001 Kamal Silva Tracking", map);
            Assert.Contains("polyline of 4 points from 6.92710,79.86120 to 6.92712,79.86124", map);
            Assert.Equal(4, Regex.Matches(map, "pin ddd at").Count);
        }

        [Fact]
        public void DecodePolylinePointsReadsGooglesEncodingAndIsOverlappingComparesPixels()
        {
            TestPhone.Register("ST004", "444444");
            var tracking = MainLoop.Invoke(() => new MapTracking(UserDataCallReason.WorkforceTracking, null));
            MethodInfo decode = typeof(MapTracking).GetMethod("DecodePolylinePoints", BindingFlags.NonPublic | BindingFlags.Instance);
            var points = (List<Xamarin.Forms.GoogleMaps.Position>)decode.Invoke(tracking, new object[] { "_p~iF~ps|U_ulLnnqC_mqNvxq`@" });
            Assert.Equal("38.5,-120.2 40.7,-120.95 43.252,-126.453", string.Join(" ", points.Select(p => p.Latitude + "," + p.Longitude)));
            Assert.Null(decode.Invoke(tracking, new object[] { "" }));

            var a = new MapTracking.WorkforceLocation { latitude = 6.9271, longitude = 79.8612 };
            var b = new MapTracking.WorkforceLocation { latitude = 6.9272, longitude = 79.8614 };
            Assert.True(tracking.IsOverlapping(a, b, 0.00001, 0.00001));
            Assert.False(tracking.IsOverlapping(a, b, 0.000001, 0.00001));
            Assert.False(tracking.IsOverlapping(a, b, 0.00001, 0.000001));
        }

        [Fact]
        public void GetButtonDetailsRefreshesAnExpiredButtonAndReportsMissingOnesAndTheirErrors()
        {
            TestPhone.Register("ST001", "111111");
            ValidateURLResponse stale = MainPage.UserData;
            stale.buttonDetails.Single(b => b.Id == 6).ButtonExpiry = DateTime.UtcNow.AddMinutes(-1);
            ButtonDetails refreshed = stale.GetButtonDetails(6, out string error);
            Assert.Null(error);
            Assert.NotSame(stale, MainPage.UserData);
            Assert.True(refreshed.ButtonExpiry > DateTime.UtcNow);

            Assert.Null(MainPage.UserData.GetButtonDetails(9, out error));
            Assert.Equal("Could not find button: 9", error);
            Assert.Null(MainPage.UserData.GetButtonDetails(0, out error));
            Assert.Null(error);
            MainPage.UserData.buttonDetails[0].ButtonError = "Leave is closed";
            Assert.NotNull(MainPage.UserData.GetButtonDetails(1, out error));
            Assert.Equal("Leave is closed", error);
        }
    }
}
