/*
 * Covers the ways an employee gets registered: an employee code with an OTP, an OTP sent by SMS,
 * and a company login page whose redirect links back into the app. It also covers the chosen
 * language and the local store of employee data. Each UI test starts from StartFresh with no
 * registration and drives the phone through TestPhone. The last test deserializes
 * ValidateURLResponse JSON, calls RegistrationOTP.UpdateEmployeeData directly and reads the tables
 * back through RalsaRixDatabase.
 */
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using com.ralsarix.ralsarix;
using Newtonsoft.Json;
using Xunit;

namespace NorviRo.Tests
{
    public class RegistrationTests
    {
        [Fact]
        public void OtpRegistrationRefusesAnEmptyCodeFiveDigitsAndAWrongOtp()
        {
            TestPhone.StartFresh();
            TestPhone.Do("tap RegisterWithOTP");
            TestPhone.Do("wait 2");
            // The checks go in order: an empty code first, then an OTP that is not six digits,
            // then the server's answer for a wrong OTP.
            Assert.Contains("Label RegisterMessage: Please enter valid Employee Code", TestPhone.Do("tap Register"));
            TestPhone.Do("type EmployeeCode ST002");
            TestPhone.Do("type otp 22222");
            Assert.Contains("Label RegisterMessage: Please enter 6 digits", TestPhone.Do("tap Register"));
            TestPhone.Do("type otp 123456");
            TestPhone.Do("wait 1");
            Assert.Contains("Label RegisterMessage: Invalid OTP for ST002", TestPhone.Do("tap Register"));
            TestPhone.Do("type otp 222222");
            TestPhone.Do("wait 1");
            Assert.Contains("Label EmployeeName: Nadeesha Fernando", TestPhone.Do("tap Register"));
        }

        [Fact]
        public void OtpBySmsChecksItsFieldsWaitsTwoMinutesAndRegistersWithTheSentOtp()
        {
            TestPhone.StartFresh();
            TestPhone.Do("tap RegisterWithOTP");
            TestPhone.Do("tap GetOTPFromSMS");
            // SendOTP checks the staff id, country and phone number in that order, and the number
            // needs at least 8 digits.
            Assert.Contains("Label RegisterMessage: Staff Id is required", TestPhone.Do("tap SendOTP"));
            TestPhone.Do("type StaffId ST006");
            Assert.Contains("Label RegisterMessage: Country is required", TestPhone.Do("tap SendOTP"));
            TestPhone.Do("tap ChooseCountry");
            TestPhone.Do("answer India");
            Assert.Contains("Label RegisterMessage: Phone Number is required", TestPhone.Do("tap SendOTP"));
            TestPhone.Do("type PhoneNumber 9876543");
            Assert.Contains("Label RegisterMessage: Please enter at least 8 digits for Phone Number", TestPhone.Do("tap SendOTP"));
            TestPhone.Do("type PhoneNumber 9876543210");
            // Once the OTP is sent, the OTP page opens with the staff id carried over as the
            // employee code.
            string otpPage = TestPhone.Do("tap SendOTP");
            Assert.Contains("Entry EmployeeCode: \"ST006\"", otpPage);
            Assert.Contains("Label RegistrationHelp: Enter OTP received on your phone.", otpPage);
            // The test server logs the SMS text to the number with its country code, and the six
            // digits at its end are the OTP.
            string otp = Regex.Match(TestPhone.ServerLog.ToString(), @"SMS to \+91 9876543210: .* (\d{6})").Groups[1].Value;

            TestPhone.Do("back");
            // Sending again within two minutes is refused with the seconds left, which the pattern
            // expects to be 100 to 199.
            Assert.Matches(@"\[alert\] Wait: Please wait 1\d\d seconds", TestPhone.Do("tap SendOTP"));
            TestPhone.Do("answer Ok");
            TestPhone.Do("back");
            TestPhone.Do("type EmployeeCode ST006");
            TestPhone.Do("type otp " + otp);
            Assert.Contains("Label EmployeeName: Suresh Kumar", TestPhone.Do("tap Register"));
        }

        [Fact]
        public void CompanyLoginOpensTheLoginPageAndItsLinkBackRegisters()
        {
            TestPhone.StartFresh();
            // An empty company URL is refused. A short name is completed with .ralsarix.com before
            // the server is asked, and an unknown one is named in full.
            Assert.Contains("Label RegisterMessage: This field is required", TestPhone.Do("tap Login"));
            TestPhone.Do("type CompanyURL nosuch");
            TestPhone.Do("wait 1");
            Assert.Contains("Label RegisterMessage: Unknown company URL nosuch.ralsarix.com", TestPhone.Do("tap Login"));
            TestPhone.Do("type CompanyURL acme");
            TestPhone.Do("wait 1");
            // A known company opens the server's Login page in the browser, with the company and
            // the app's id as ourl.
            string browser = Regex.Match(TestPhone.Do("tap Login"), @"\* browser: (\S+)").Groups[1].Value;
            Assert.StartsWith(TestPhone.Server.Url + "/Login?Company=acme.ralsarix.com&ourl=com.ralsarix.ralsarix", browser);

            // Redirects are not followed, so the Location header, the link back into the app, can
            // be read. It is handed to the phone as if the browser opened it, and with the staff
            // id and OTP added it registers that employee.
            using var noRedirect = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
            string link = noRedirect.GetAsync(browser + "&StaffId=ST003&OTP=333333").Result.Headers.Location.OriginalString;
            Assert.Contains("Label EmployeeName: Ruwan Jayasuriya", TestPhone.Do("link " + link));
        }

        [Fact]
        public void ChosenLanguageTranslatesThePageAndStaysAfterARestart()
        {
            TestPhone.StartFresh();
            TestPhone.Do("tap RegisterWithOTP");
            TestPhone.Do("wait 2");
            TestPhone.Do("tap ChooseLanguage");
            // Choosing the language translates the page's buttons at once, and after registering
            // and restarting, the main page's labels stay translated.
            string sinhalese = TestPhone.Do("answer සිංහල");
            Assert.Contains("Button Register: [ලියාපදිංචි වන්න]", sinhalese);
            TestPhone.Do("type EmployeeCode ST001");
            TestPhone.Do("type otp 111111");
            TestPhone.Do("tap Register");

            string restarted = TestPhone.Restart();
            Assert.Contains("Label PunchButtonLabel: පැමිණීම සලකුණු කිරීම", restarted);
            Assert.Contains("Label WorkPunchLabel: අමතර වේලා සටහන්", restarted);
        }

        [Fact]
        public void UpdateEmployeeDataInsertsThenUpdatesTheOneEmployeeAndKeepsPunchesUnlessAsked()
        {
            TestPhone.StartFresh();
            // The first store, with deleteAttendance true, inserts the employee and one location,
            // and a bare Attendance row then acts as a saved punch.
            Store(@"{ ""EmployeeId"": 101, ""EmployeeName"": ""Kamal"", ""CompanyId"": 1, ""CompanyName"": ""Acme"", ""AccessToken"": ""1"",
                ""locationDetails"": [ { ""locationId"": 1, ""locationName"": ""Head Office"", ""locationCoordinates"": ""6.9271,79.8612"" } ] }", true);
            RalsaRixDatabase.ExecuteNonQuery("Insert into Attendance(inout) Values(1)");

            // Storing the same EmployeeId again updates the one SetupData row instead of adding
            // one and replaces the locations. With false, the Attendance row is kept.
            Store(@"{ ""EmployeeId"": 101, ""EmployeeName"": ""Kamal Silva"", ""CompanyId"": 1, ""CompanyName"": ""Acme"", ""AccessToken"": ""1"",
                ""locationDetails"": [ { ""locationId"": 2, ""locationName"": ""Branch"", ""locationCoordinates"": ""north,79.85"" } ] }", false);

            Assert.Single(RalsaRixDatabase.ExecuteIntList("Select Id From SetupData"));
            Assert.Equal("Kamal Silva", RalsaRixDatabase.ExecuteString("Select EmployeeName From SetupData"));
            Assert.Single(RalsaRixDatabase.ExecuteIntList("Select Id From Attendance"));
            // a coordinate that does not parse is stored as null, and read back as 0, which a punch passes over
            Assert.Null(RalsaRixDatabase.ExecuteString("Select Latitude From Locations"));
            Assert.Equal("Branch 0,79.85", string.Join("|", RalsaRixDatabase.GetLocations().Select(l => l.locationName + " " + l.locationCoordinates)));

            // With true and no locationDetails, the saved punch is deleted.
            Store(@"{ ""EmployeeId"": 101, ""EmployeeName"": ""Kamal Silva"", ""CompanyId"": 1, ""CompanyName"": ""Acme"", ""AccessToken"": ""1"" }", true);
            Assert.Empty(RalsaRixDatabase.ExecuteIntList("Select Id From Attendance"));
        }

        static void Store(string json, bool deleteAttendance)
        {
            // Holds MainPage.DBTransactionLock around the update, so no other holder of that lock
            // works on the tables meanwhile.
            lock (MainPage.DBTransactionLock)
                RegistrationOTP.UpdateEmployeeData(JsonConvert.DeserializeObject<ValidateURLResponse>(json), deleteAttendance);
        }
    }
}
