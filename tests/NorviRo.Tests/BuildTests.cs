using System.Linq;
using com.ralsarix.ralsarix;
using Newtonsoft.Json;
using Phone;
using Xunit;

namespace NorviRo.Tests
{
    public class BuildTests
    {
        [Fact]
        public void PageBuiltFromXamlHasItsNamedViewsWithTheTextsItsConstructorSets()
        {
            TestPhone.StartFresh();
            MainLoop.Invoke(() => Xamarin.Forms.Application.Current.MainPage = new Xamarin.Forms.NavigationPage(new RegistrationOTP(true, true, "Expired OTP", "ST001")));
            string screen = TestPhone.Do("wait 0");
            Assert.Contains("Label RegistrationLabel: Register with OTP", screen);
            Assert.Contains("Label RegistrationHelp: Enter OTP received on your phone.", screen);
            Assert.Contains("Entry EmployeeCode: \"ST001\"", screen);
            Assert.Contains("Label RegisterMessage: Expired OTP", screen);
            Assert.Contains("Button Register: [Register]", screen);
            Assert.DoesNotContain("CloseAbout", screen);
        }

        [Fact]
        public void UserDataStoredByUpdateEmployeeDataIsReadBackByLoadValidateURLResponse()
        {
            TestPhone.StartFresh();
            var response = JsonConvert.DeserializeObject<ValidateURLResponse>(@"{
                ""CompanyId"": 1, ""EmployeeId"": 103, ""EmployeeName"": ""Ruwan"", ""CompanyName"": ""Acme"", ""AccessToken"": ""8214436603"",
                ""MobileAppFlags"": 2064, ""GeoFenseInMeters"": 150, ""GroupPunch"": ""Team A"",
                ""locationDetails"": [ { ""locationId"": 1, ""locationName"": ""Head Office"", ""locationCoordinates"": ""6.9271,79.8612"" } ],
                ""buttonDetails"": [ { ""Id"": 4, ""ButtonName"": ""Group Punch"", ""ButtonHelp"": ""Team A"" } ],
                ""workPunchForm"": { ""formName"": ""Visit"", ""workPunchFields"": [ { ""componentId"": 7, ""fieldName"": ""Customer"", ""fieldType"": 2 } ] } }");
            lock (MainPage.DBTransactionLock)
            {
                RalsaRixDatabase.BeginTrans();
                RegistrationOTP.UpdateEmployeeData(response, true);
                RalsaRixDatabase.CommitTrans();
            }

            ValidateURLResponse stored = MainPage.LoadValidateURLResponse();

            Assert.Equal((103, "Ruwan", "Acme", "8214436603", 150, "Team A"),
                (stored.EmployeeId, stored.EmployeeName, stored.CompanyName, stored.AccessToken, stored.GeoFenseInMeters, stored.GroupPunch));
            Assert.Equal(2064 | (int)MobileAppFlags.ShowGroupPunch, stored.MobileAppFlags);
            Assert.Equal("Head Office 6.9271,79.8612", string.Join("", stored.locationDetails.Select(l => l.locationName + " " + l.locationCoordinates)));
            Assert.Equal("4 Group Punch Team A", string.Join("", stored.buttonDetails.Select(b => b.Id + " " + b.ButtonName + " " + b.ButtonHelp)));
            Assert.Equal("Visit", stored.workPunchForm.formName);
            Assert.Equal("Customer", stored.workPunchForm.workPunchFields.Single().fieldName);
        }
    }
}
