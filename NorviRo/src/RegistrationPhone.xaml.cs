/*
 * Requests an OTP by SMS. The page collects a staff Id, a country chosen from Constants.Countries
 * and a phone number, then fetches a SendOTP URL with RegistrationOTP.GetResponse on a background
 * thread. On success it records the send time and opens RegistrationOTP modally with the staff Id
 * returned by the server; errors are shown in red. A static timestamp limits sends to one per two
 * minutes across all instances of the page.
 */
using System;
using System.Net.Http;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using com.ralsarix.ralsarix;

namespace com.ralsarix.ralsarix
{
    public partial class RegistrationPhone : ContentPage
    {
        /// <summary>
        /// Numeric country code sent to the server. It stays -1 until OnSendOTP finds the chosen
        /// name in Constants.Countries and parses the entry at the same index of
        /// Constants.CountryIds.
        /// </summary>
        int CountryId = -1;

        public RegistrationPhone(string EmployeeCode = null)
        {
            InitializeComponent();
            StaffId.Text = EmployeeCode;
            // The background image is set only when an employee code is passed in, and focus then
            // moves to the country picker.
            if (EmployeeCode != null)
            {
                ChooseCountry.Focus();
                MenuBackground.Source = MainPage.GetMenuBackground();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        async private void OnHelp(object sender, EventArgs e)
        {
            await MainPage._OnTroubleshoot(sender, e);
        }

        void OnCloseAbout(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        async private void OnChooseCountry(object sender, EventArgs e)
        {
            string country = await DisplayActionSheet("Country", "Cancel", null, com.ralsarix.ralsarix.Constants.Countries);
            // The chosen name is kept as the button text, which OnSendOTP later looks up in
            // Constants.Countries. Cancel or dismissal leaves the button unchanged.
            if (country != null && country != "Cancel")
            {
                ChooseCountry.Text = country;
                ChooseCountry.TextColor = Color.Black;
                ChooseCountry.Opacity = 1.0;
                PhoneNumber.Focus();
            }
        }
        /// <summary>
        /// Static, so the two-minute cooldown covers every instance of this page. It is set only
        /// after the server accepts a send.
        /// </summary>
        static DateTime lastOTPSent = DateTime.MinValue;

        async private void OnSendOTP(object sender, EventArgs e)
        {
            // Example: a send 90 seconds ago gives lastOTPSent minus (now minus two minutes) = 30,
            // so the alert asks the user to wait 30 seconds.
            if (lastOTPSent > DateTime.Now.AddMinutes(-2))
            {
                await DisplayAlert("Wait", "Please wait " + ((int)((lastOTPSent - DateTime.Now.AddMinutes(-2)).TotalSeconds)).ToString()+" seconds", "Ok");
                return;
            }
            try
            {
                
                RegisterMessage.Text = null;
                RegisterMessage.TextColor = Color.Red;
                // Checks run in order: staff Id, then country, then phone. The first failure shows
                // its message and stops, and the phone only needs 8 or more characters after
                // trimming.
                string staffid = StaffId.Text;
                if (string.IsNullOrWhiteSpace(staffid))
                {
                    RegisterMessage.Text = "Staff Id is required";
                    return;
                }
                staffid = staffid.Trim();
                int CountryNameIndex = Array.IndexOf(com.ralsarix.ralsarix.Constants.Countries, ChooseCountry.Text);
                if (CountryNameIndex == -1)
                {
                    RegisterMessage.Text = "Country is required";
                    return;
                }
                CountryId = int.Parse(com.ralsarix.ralsarix.Constants.CountryIds[CountryNameIndex]);
                string phoneNumber = PhoneNumber.Text;
                if (phoneNumber == null)
                {
                    RegisterMessage.Text = "Phone Number is required";
                    return;
                }
                phoneNumber = phoneNumber.Trim();
                if (phoneNumber.Length < 8)
                {
                    RegisterMessage.Text = "Please enter at least 8 digits for Phone Number";
                    return;
                }
                RegisterMessage.TextColor = Color.Green;
                RegisterMessage.Text = "Sending SMS to your phone";
                // ValidateOTP is sent empty. The staff Id is URL-encoded, while the phone number
                // and country Id are appended as they are.
                string url = App.GetRalsaRixURL() + "&ValidateOTP=&StaffId=" + System.Web.HttpUtility.UrlEncode(staffid) + "&SendOTP=" + phoneNumber + "&CountryId=" + CountryId.ToString();
                await Task.Run(() =>
                {
                    try
                    {
                        string response=RegistrationOTP.GetResponse(url, null);
                        var model = JsonConvert.DeserializeObject<ValidateURLResponse>(response);
                        // Results are applied on the main thread. A server Error is shown without
                        // starting the cooldown.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            if (model.Error != null)
                            {
                                RegisterMessage.Text = model.Error;
                                RegisterMessage.TextColor = Color.Red;
                                return;
                            }
                            else
                            {
                                lastOTPSent = DateTime.Now;
                                await Navigation.PushModalAsync(new NavigationPage(new RegistrationOTP(false, true,null, model.StaffId)));
                            }
                        });
                    }
                    catch (Exception err)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            RegisterMessage.TextColor = Color.Red;
                            RegisterMessage.Text = err.Message;
                        });
                    }
                });
            }
            catch (Exception err)
            {
                RegisterMessage.TextColor = Color.Red;
                // Catches errors raised before the background work starts, such as int.Parse on
                // the country Id. Newlines in the message are turned into <br/> before display.
                RegisterMessage.Text = MainPage.GetUserErrorMessage(err.Message.Trim().Replace("\n", "<br/>"));
            }
        }
    }
}
