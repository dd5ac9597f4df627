/*
 * Checks start-up: with no registration the app opens RegistrationLogin, an OTP registration leads
 * to MainPage with the employee and company names, and a restart then opens MainPage directly,
 * showing the registration was kept.
 */
using Xunit;

namespace NorviRo.Tests
{
    public class StartTests
    {
        [Fact]
        public void UnregisteredStartShowsLoginAndAfterOtpRegistrationARestartOpensMainPage()
        {
            Assert.Contains("== RegistrationLogin ==", TestPhone.StartFresh());
            TestPhone.Do("tap RegisterWithOTP");
            TestPhone.Do("type EmployeeCode ST001");
            TestPhone.Do("type otp 111111");
            TestPhone.Do("wait 1");
            string registered = TestPhone.Do("tap Register");
            Assert.Contains("== MainPage ==", registered);
            Assert.Contains("Label EmployeeName: Kamal Silva / Acme Lanka (Pvt) Ltd", registered);

            string restarted = TestPhone.Restart();
            Assert.Contains("== MainPage ==", restarted);
            Assert.Contains("Label EmployeeName: Kamal Silva / Acme Lanka (Pvt) Ltd", restarted);
        }
    }
}
