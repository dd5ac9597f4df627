/*
 * Opens the main page's menu sheet and checks each entry: the map of the current position, About,
 * the browser pages, OTP generation and registering again. Results are read off the screen text
 * that TestPhone.Do returns. The shown OTP is verified against a Totp built separately with the
 * OtpNet library.
 */
using System.Text.RegularExpressions;
using com.ralsarix.ralsarix;
using OtpNet;
using Xunit;

namespace NorviRo.Tests
{
    public class MenuTests
    {
        [Fact]
        public void MenuShowsTheMapAboutAndTheBrowserPagesAndCancelDoesNothing()
        {
            TestPhone.Register("ST001", "111111");
            TestPhone.Do("gps 6.9102 79.8523");
            string sheet = TestPhone.Do("tap MenuButton");
            Assert.Contains("<Register Again> <Check Location on Map> <About> <Privacy Policy> <Review RalsaRix App> <Cancel>", sheet);
            Assert.DoesNotContain("[alert]", TestPhone.Do("answer Cancel"));

            TestPhone.Do("tap MenuButton");
            // Reached from the menu, the map only shows where the phone is. At 40 m from the
            // nearest location it gives that distance and the address of the fix, and it offers no
            // MarkAttendance button.
            string map = TestPhone.Do("answer Check Location on Map");
            Assert.Contains("Label Message: 40 meters away from nearest location.", map);
            Assert.Contains("Label Address: Kollupitiya, Colombo, Western Province, 00300", map);
            Assert.DoesNotContain("MarkAttendance", map);
            Assert.Contains("== MainPage ==", TestPhone.Do("tap CloseAbout"));

            TestPhone.Do("tap MenuButton");
            string about = TestPhone.Do("answer About");
            // About shows the version, an empty field between slashes, the build and the company's
            // flags. The database path shown must equal App.Database's.
            Assert.Contains("Version: 1.0.0 /  / Build: 1, Mobile Attendance", about);
            Assert.Contains("Database: " + App.Database.DatabasePath, about);
            Assert.Contains("== MainPage ==", TestPhone.Do("tap CloseAbout"));

            TestPhone.Do("tap MenuButton");
            Assert.Contains("* browser: https://privacy.belmelia.example", TestPhone.Do("answer Privacy Policy"));
            TestPhone.Do("tap MenuButton");
            Assert.Contains("* browser: http://play.google.com/store/apps/details?id=com.ralsarix.ralsarix", TestPhone.Do("answer Review RalsaRix App"));
            // The help link ends with a t parameter whose value is not checked.
            Assert.Contains("* browser: https://help.ralsarix.example/using-norviro-app?t=", TestPhone.Do("tap HelpButton"));
        }

        [Fact]
        public void GenerateOtpShowsAnEightDigitTotpOfTheAccessToken()
        {
            TestPhone.Register("ST004", "444444");
            TestPhone.Do("tap MenuButton");
            string otp = Regex.Match(TestPhone.Do("answer Generate OTP"), @"Label: (\d{4} \d{4})").Groups[1].Value;
            // The expected code is a TOTP keyed by BitConverter's eight bytes of the access token
            // number, with a 90-second step and 8 digits. The label splits it into two groups of
            // four, so the space is removed before verifying. RfcSpecifiedNetworkDelay also
            // accepts the step before and after, so a code made at a step boundary still passes.
            var totp = new Totp(System.BitConverter.GetBytes(8214436604L), step: 90, totpSize: 8);
            Assert.True(totp.VerifyTotp(otp.Replace(" ", ""), out _, VerificationWindow.RfcSpecifiedNetworkDelay), otp);
        }

        [Fact]
        public void RegisterAgainReplacesTheEmployee()
        {
            TestPhone.Register("ST001", "111111");
            TestPhone.Do("tap MenuButton");
            // Register Again opens the OTP page with a Close button, and registering another code
            // replaces the employee on the main page.
            string page = TestPhone.Do("answer Register Again");
            Assert.Contains("== RegistrationOTP ==", page);
            Assert.Contains("Button CloseAbout: [Close]", page);
            TestPhone.Do("type EmployeeCode ST002");
            TestPhone.Do("type otp 222222");
            Assert.Contains("Label EmployeeName: Nadeesha Fernando", TestPhone.Do("tap Register"));
        }

        [Fact]
        public void AboutNamesTheCompanyFlagsInWords()
        {
            TestPhone.Register("ST003", "333333");
            TestPhone.Do("tap MenuButton");
            // About spells out this company's flags: a 150 m fence, no punching outside it, both
            // snaps required, and the group punch team with its members.
            Assert.Contains("Build: 1, Mobile Attendance / Geo Fence: 150 meters, Cannot punch out of Geo Fence, Punch snap, Odometer Snap / Group punch for: / Team A: ST003, ST001, ST002",
                TestPhone.Do("answer About"));
        }
    }
}
