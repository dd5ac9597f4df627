/*
 * Registration page where the user logs in through the web by company URL, with switches to OTP
 * registration, help, or closing. OnLogin completes the short name, asks the server to validate it
 * on a background thread, then back on the main thread either shows the server's error or opens
 * the browser at the returned redirect URL with an app deep link appended. Each click handler
 * first returns early when MainPage._RecentClick(2) is positive, so taps in quick succession are
 * ignored.
 */
using Newtonsoft.Json;
using System;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace com.ralsarix.ralsarix
{
    public partial class RegistrationLogin : ContentPage
    {
        /// <summary>
        /// hideClose hides the close button, and that visibility is later passed on to the OTP
        /// page; message, if given, is shown in RegisterMessage straight away.
        /// </summary>
        public RegistrationLogin(bool hideClose, string message = null)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            if (hideClose)
            {
                CloseAbout.IsVisible = false;
            }

            Login.Text = App.Translate("Login");
            Help.Text = App.Translate("Need help?");
            RegistrationLabel.Text = App.Translate("Register with RalsaRix Login");
            RegistrationHelp.Text = App.Translate("Login to RalsaRix with same URL (company.ralsarix.com), Email / Employee Code and Password you use in web login.");
            RegisterWithOTP.Text = App.Translate("Register with OTP");
            RegisterOR.Text = App.Translate("OR");
            CompanyURL.Placeholder = App.Translate("Login URL ex: abc.ralsarix.com");
            RegisterMessage.Text = message;
            MenuBackground.Source = MainPage.GetMenuBackground();
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        async void OnHelp(object sender, EventArgs e)
        {
            if (MainPage._RecentClick(2) > 0) return;

            await MainPage._OnTroubleshoot(sender, e);
        }

        void OnCloseAbout(object sender, EventArgs e)
        {
            if (MainPage._RecentClick(2) > 0) return;
            Navigation.PopModalAsync();
        }

        void RegisterWithOTPClick(object sender, EventArgs e)
        {
            if (MainPage._RecentClick(2) > 0) return;
            Navigation.PopModalAsync();
            // This page is popped first so the OTP page replaces it; the negated visibility
            // carries the original hideClose value forward, since nothing else changes it.
            Navigation.PushModalAsync(new NavigationPage(new RegistrationOTP(!CloseAbout.IsVisible, false, null)));
        }

        
        async void OnLogin(object sender, EventArgs e)
        {
            if (MainPage._RecentClick(2) > 0) return;

            string url;
            try
            {
                RegisterMessage.Text = null;
                string companyURL = CompanyURL.Text;
                if(string.IsNullOrWhiteSpace(companyURL))
                {
                    RegisterMessage.Text = "This field is required";
                    return;
                }

                // A bare name such as "acme" becomes "acme.ralsarix.com"; any input containing a
                // dot is sent as typed.
                if (companyURL.IndexOf(".") == -1) { companyURL += ".ralsarix.com"; }
                url = App.GetRalsaRixURL() +
                                       "&ValidateOTP=" +
                                       "&ValidateCompanyUrl=" + System.Web.HttpUtility.UrlEncode(companyURL);

                // The request runs off the UI thread; every label update is marshalled back
                // through Device.BeginInvokeOnMainThread.
                await Task.Run(() =>
                {
                    try
                    {
                        string response = RegistrationOTP.GetResponse(url, null);
                        ValidateURLResponse validateURLResponse = JsonConvert.DeserializeObject<ValidateURLResponse>(response);
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            // A non-null Error means validation failed, so no browser is opened.
                            if (validateURLResponse.Error != null)
                                RegisterMessage.Text = validateURLResponse.Error;
                            else
                            
                            {
                                // The deep link's %EmployeeId%, %CompanyId% and %AccessToken%
                                // tokens are sent literally, URL-encoded, as the ourl parameter.
                                url = validateURLResponse.RedirectURL + "&ourl=" + System.Web.HttpUtility.UrlEncode("com.ralsarix.ralsarix://LoginRedirect/?EmployeeId=%EmployeeId%&CompanyId=%CompanyId%&AccessToken=%AccessToken%");
                                await MainPage.LaunchBrowser(url);
                            }
                                
                        });
                    }
                    catch (Exception exc)
                    {
                        // Failures inside the task show the raw exception message, unlike the
                        // outer catch.
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            RegisterMessage.Text = exc.Message;
                        });
                    }
                });
            }
            catch (Exception exc)
            {
                // Only exceptions raised before or outside the task reach here; newlines become
                // <br/> before MainPage maps the message.
                RegisterMessage.Text = MainPage.GetUserErrorMessage(exc.Message.Trim().Replace("\n", "<br/>"));

            }
        }

    }
}
