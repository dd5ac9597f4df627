/*
 * Registers this device to an employee by OTP. The page checks the employee code and a
 * six-character OTP, builds a validation URL and fetches it with GetResponse on a background
 * thread. The JSON reply becomes a ValidateURLResponse. _RegisterWithURL then deletes and
 * recreates the local database file and rewrites SetupData, Locations and Buttons through
 * UpdateEmployeeData, in one transaction held under MainPage.DBTransactionLock. It stores the
 * response in MainPage.UserData and swaps in a new MainPage on the UI thread. RegistrationPhone
 * also calls GetResponse, and failures reach the user as exception messages shown in red.
 */
using System;
using System.Threading.Tasks;

using Xamarin.Forms;
using Newtonsoft.Json;
using System.Net.Http;
using System.IO;
using System.Threading;
using System.Globalization;
using Xamarin.Essentials;

namespace com.ralsarix.ralsarix
{
    public partial class RegistrationOTP : ContentPage
    {
        /// <summary>
        /// hideClose hides the close control, and fromPhone picks the help text. errorMessage is
        /// shown in red only when fromPhone is true. A non-empty staffId prefills the employee code
        /// and moves focus to the OTP box; otherwise focus starts on the employee code.
        /// </summary>
        public RegistrationOTP(bool hideClose, bool fromPhone, string errorMessage, string staffId = null)
        {
            NavigationPage.SetHasNavigationBar(this, false);
            InitializeComponent();
            if (hideClose)
                CloseAbout.IsVisible = false;
            RegistrationLabel.Text = App.Translate("Register with OTP");
            if (fromPhone)
            {
                if (errorMessage != null)
                {
                    RegisterMessage.Text = errorMessage;
                    RegisterMessage.TextColor = Color.Red;
                }
                RegistrationHelp.Text = App.Translate("Enter OTP received on your phone.");
            }
            else
            {
                RegistrationHelp.Text = App.Translate("To get OTP, Click on My OTP menu item and then click on Generate OTP button.");
            }
            if (!string.IsNullOrEmpty(staffId))
            {
                EmployeeCode.Text = staffId;
                otp.Focus();
            }
            else
                EmployeeCode.Focus();

            Register.Text = App.Translate("Register");
            ChooseLanguage.Text = App.Translate("Choose Language");

            MainPage._StopTimer();
            MenuBackground.Source = MainPage.GetMenuBackground();
        }

        void OnCloseAbout(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            await Task.Delay(1);
        }

        void OnGetOTPFromSMS(object sender, EventArgs e)
        {
            // Opens the SMS registration page modally, carrying over whatever employee code has
            // been typed so far, which may be null.
            Navigation.PushModalAsync(new RegistrationPhone ( EmployeeCode.Text) );
        }

        async private void OnHelp(object sender, EventArgs e)
        {
            await MainPage._OnTroubleshoot(sender, e);
        }

        /// <summary>
        /// Fetches url and returns the body text, or throws an Exception whose message is the last
        /// error recorded. A timeout of -1 means App.DefaultTimeout seconds. When postData or
        /// WorkPunchRemarks is present it sends a multipart POST on the shared App.client, with the
        /// image as part "PunchSnap" named PunchSnap.jpg and the text as part "WorkPunchRemarks";
        /// otherwise it sends a GET.
        /// </summary>
        public static string GetResponse(string url, string WorkPunchRemarks, int timeout = -1, byte[] postData = null)
        {
            if (timeout == -1)
                timeout = App.DefaultTimeout;
            // Checked before any request is made, so an offline device fails at once with a fixed
            // message.
            if (Connectivity.NetworkAccess == NetworkAccess.None)
                throw new Exception( "No Internet Connection" );
            string errorMessage = App.Translate("Network Error");
            string validationJSON = null;
            var tokenSource = new CancellationTokenSource();
            tokenSource.CancelAfter(TimeSpan.FromSeconds(timeout)); // set cancellation token timeout).
            CancellationToken ct = tokenSource.Token;
            try
            {
                Task.Run(async () =>
                {
                    HttpResponseMessage response;
                    try
                    {
                        if (postData != null || WorkPunchRemarks != null )
                        {
                            using (var formData = new MultipartFormDataContent())
                            {
                                if (postData != null)
                                {
                                    var content = new ByteArrayContent(postData);
                                    formData.Add(content, "PunchSnap", "PunchSnap.jpg");
                                }
                                if (WorkPunchRemarks != null)
                                    formData.Add(new StringContent(WorkPunchRemarks), "WorkPunchRemarks");
                                response = await App.client.PostAsync(url, formData);
                            }
                        }
                        else
                        {
                            response = await App.client.GetAsync(url);
                        }
                    }
                    catch (Exception e)
                    {
                        // Walks down to the innermost exception and matches its message. Text
                        // containing "Failed to connect " is reported as data usage being
                        // restricted; anything else is reported as a network error.
                        while (e.InnerException != null)
                            e = e.InnerException;
                        if (e.Message.IndexOf("Failed to connect ") != -1)
                            errorMessage = "Data usage restricted from Settings";
                        else
                            errorMessage = "Network Error";
                        return;
                    }
                    // A non-success status stores the response's reason phrase as the error and
                    // leaves validationJSON null.
                    if (!response.IsSuccessStatusCode)
                    {
                        errorMessage = response.ReasonPhrase;
                        return;
                    }
                    try
                    {
                        validationJSON = await response.Content.ReadAsStringAsync();
                    }
                    catch (Exception e)
                    {
                        errorMessage = e.Message;
                        return;
                    }
                }).Wait(ct);
            }
            catch (Exception exc)
            {
                // Reached when Wait throws, including when the token cancels after timeout
                // seconds. The method then throws unless a body was already stored.
                errorMessage = "Network Error";
            }
            // Null here means no path above stored a body, so errorMessage holds the reason. An
            // empty body is still returned as an empty string.
            if (validationJSON == null)
                throw new Exception(errorMessage);
            return validationJSON;
        }

        /// <summary>
        /// Performs the whole registration on the calling thread and throws on any failure,
        /// including a non-null Error field in the server reply.
        /// </summary>
        public static void _RegisterWithURL(string url)
        {
            var validateURLResponse = JsonConvert.DeserializeObject<ValidateURLResponse>(GetResponse(url, null));
            if (validateURLResponse.Error != null)
                throw new Exception(validateURLResponse.Error);
            // The old database is closed before its file is deleted and a new one is opened, so
            // registration starts from a newly created database file.
            App.Database.Close();
            File.Delete(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments), "RalsaRix.db"));
            App.Database = RalsaRixDatabase.GetDataBase();
            App.CreateDatabase();
            // Transactions that take the same lock cannot interleave with this one. Any exception
            // rolls back and is rethrown to RegisterWithURL, which shows its message.
            lock (MainPage.DBTransactionLock)
            {
                RalsaRixDatabase.BeginTrans();
                try
                {
                    // SetupData is emptied so UpdateEmployeeData finds no existing row and takes
                    // its insert path. Passing true also clears Attendance and Messages.
                    RalsaRixDatabase.ExecuteNonQuery("Delete From SetupData");
                    UpdateEmployeeData(validateURLResponse, true);
                    RalsaRixDatabase.CommitTrans();
                }
                catch (Exception err)
                {
                    RalsaRixDatabase.RollbackTrans();
                    throw;
                }
            }
           
            // UserData is set only after the commit. The root page is replaced through
            // BeginInvokeOnMainThread because, when called from RegisterWithURL, this code runs on
            // a worker thread.
            MainPage.UserData = validateURLResponse;
            Device.BeginInvokeOnMainThread(() =>
            {
                App.Current.MainPage = new MainPage(null);
            });
        }

        /// <summary>
        /// Shows a green progress message, then runs _RegisterWithURL on a thread-pool thread so
        /// network and file work stay off the UI thread. Failures are written back in red through
        /// BeginInvokeOnMainThread, because labels are changed on the main thread; success
        /// navigates away inside _RegisterWithURL.
        /// </summary>
        public void RegisterWithURL(string url)
        {
            RegisterMessage.Text = "Registering...";
            RegisterMessage.TextColor = Color.Green;
            Task.Run(() =>
              {
                  try
                  {
                      _RegisterWithURL(url);
                  }
                  catch (Exception e)
                  {
                      Device.BeginInvokeOnMainThread(() =>
                      {
                          RegisterMessage.Text = e.Message;
                          RegisterMessage.TextColor = Color.Red;
                          RegisterMessage.HorizontalTextAlignment = TextAlignment.Start;
                      });
                  }

              });
        }

        void OnRegister(object sender, EventArgs e)
        {
            if (MainPage._RecentClick(2) > 0)
                return;
            RegisterMessage.Text = null;
            // The employee code must be non-empty and the OTP exactly 6 characters long. Only the
            // length is checked, not the content.
            if (EmployeeCode.Text == null || EmployeeCode.Text.Length < 1)
            {
                RegisterMessage.Text = App.Translate("Please enter valid Employee Code");
                RegisterMessage.TextColor = Color.Red;
                return;
            }
            if (otp.Text == null || otp.Text.Length != 6)
            {
                RegisterMessage.Text = App.Translate("Please enter 6 digits");
                RegisterMessage.TextColor = Color.Red;
                return;
            }
            try
            {
                // Only the employee code is URL-encoded; the OTP is appended trimmed but otherwise
                // as typed. For code "E 12" and OTP "123456" the suffix is
                // &ValidateOTP=123456&ValidateEmployeeCode=E+12.
                string url = App.GetRalsaRixURL() + "&ValidateOTP=" + otp.Text.Trim()+"&ValidateEmployeeCode="+System.Web.HttpUtility.UrlEncode(EmployeeCode.Text.Trim()) ;
                RegisterWithURL(url);
            }
            catch (Exception err)
            {
                // Only errors raised while building the URL land here; failures during
                // registration are reported by RegisterWithURL's background task.
                RegisterMessage.Text = MainPage.GetUserErrorMessage(err);
                RegisterMessage.TextColor = Color.Red;
            }
        }

        async private void OnChooseLanguage(object sender, EventArgs e)
        {
            if ( MainPage._RecentClick(2) > 0 )
                return;
            // The sheet offers English and two other language names. The chosen text is mapped to
            // a Localizationlanguage value, with English as the fallback.
            var answer = await DisplayActionSheet(App.Translate("Choose Option"), App.Translate("Cancel"), null, Localizationlanguage.English.ToString(), "සිංහල","Español");
            if (answer == null || answer == App.Translate("Cancel"))
                return;
            App.language = (Int32)Localizationlanguage.English;
            if (answer == "සිංහල")
                App.language = (Int32)(Localizationlanguage.Sinhalese);
            if (answer == "Español")
                App.language = (Int32)(Localizationlanguage.Español);
            // Replaces the root page with a fresh RegistrationOTP so its constructor runs
            // App.Translate again in the new language; the close control is hidden on the new
            // page.
            App.Current.MainPage = new NavigationPage(new RegistrationOTP(true, false, null));
        }

        /// <summary>
        /// Writes the server's employee setup into the local tables, and returns without touching
        /// the database when fromServer is false. Locations and Buttons are always replaced, while
        /// Attendance and Messages are cleared only when deleteAttendance is true.
        /// </summary>
        public static void UpdateEmployeeData(ValidateURLResponse validateURLResponse, bool deleteAttendance)
        {
            if (!validateURLResponse.fromServer)
                return;
            RalsaRixDatabase.ExecuteNonQuery("Delete From Locations");
            RalsaRixDatabase.ExecuteNonQuery("Delete From Buttons");
            // The existing SetupData Id is read before any inserts and later chooses between
            // inserting a new row and updating this one.
            string Id=RalsaRixDatabase.ExecuteString("Select Id From SetupData");
            if (deleteAttendance)
            {
                RalsaRixDatabase.ExecuteNonQuery("Delete From Attendance");
                RalsaRixDatabase.ExecuteNonQuery("Delete From Messages");
            }
            if (validateURLResponse.locationDetails != null)
            {
                foreach (var location in validateURLResponse.locationDetails)
                {
                    string latitude = "null";
                    string longitude = "null";
                    // Coordinates arrive as "lat,long": "6.9,79.8" gives latitude 6.9 and
                    // longitude 79.8. Any part that does not parse as an invariant-culture double
                    // becomes the literal null, so "abc,79.8" stores a NULL latitude and a 79.8
                    // longitude.
                    if (location.locationCoordinates != null && location.locationCoordinates != "null")
                    {
                        latitude = location.locationCoordinates.Split(',')[0];
                        longitude = location.locationCoordinates.Split(',')[1];
                    }
                    if (!double.TryParse(latitude, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        latitude = "null";
                    if (!double.TryParse(longitude, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                        longitude = "null";
                    // Coordinates go in as unquoted numeric literals or SQL NULL; the location
                    // name is escaped and quoted.
                    RalsaRixDatabase.ExecuteNonQuery("Insert into Locations(LocationId,locationName,latitude,longitude) Values(" + location.locationId.ToString() + ",'" + RalsaRixDatabase.EscapeSQLString(location.locationName) + "'," + (latitude == null || latitude == "" ? "null" : latitude.ToString()) + "," + (longitude == null || longitude == "" ? "null" : longitude.ToString()) + ")");
                }
            }
            if (validateURLResponse.buttonDetails != null)
            {
                foreach (var button in validateURLResponse.buttonDetails)
                {
                    RalsaRixDatabase.ExecuteNonQuery("Insert into Buttons(ButtonId,ButtonName,ButtonHelp) Values(" + button.Id.ToString() + "," + RalsaRixDatabase.QuotedSQLString(button.ButtonName) + "," + RalsaRixDatabase.QuotedSQLString(button.ButtonHelp) + ")");
                }
            }
            if (validateURLResponse.buttonDetails != null)
            {
                // A button with Id 4 turns on the ShowGroupPunch bit in MobileAppFlags before the
                // flags are written below. This code only ever sets that bit.
                if (validateURLResponse.buttonDetails.Find(t => t.Id == 4)!=null)
                    validateURLResponse.MobileAppFlags |= (int)MobileAppFlags.ShowGroupPunch;
            }
            // The work punch form is stored as JSON text, or as SQL NULL when it is absent.
            var workPunchForm = validateURLResponse.workPunchForm == null ? null : JsonConvert.SerializeObject(validateURLResponse.workPunchForm);
            
            string sql;
            // With no SetupData row, a full row is inserted, including the downloaded company
            // logo.
            if (Id == null)
            {
                string Picture = "null";
                using (var handler = new HttpClientHandler())
                {
                    using (var httpClient = new HttpClient(handler))
                    {
                        try
                        {
                            // The logo download uses its own client with a 12-second timeout. Any
                            // failure or empty body leaves CompanyLogo NULL instead of failing
                            // registration; downloaded bytes are stored as a hex blob literal,
                            // x'...'.
                            httpClient.Timeout = TimeSpan.FromSeconds(12);
                            var response = httpClient.GetByteArrayAsync(validateURLResponse.CompanyLogoUrl).Result;
                            if (response != null && response.Length > 0)
                                Picture = "x'" + (RalsaRixDatabase.ByteArrayToHex(response)) + "'";
                        }
                        catch
                        {
                        }
                    }
                }
                // AttendanceStartMinutes starts at 0, and Localizationlanguage takes the app's
                // current language.
                sql = @"
        Insert into SetupData(EmployeeID,EmployeeName,CompanyId,CompanyName,RedirectURL,MobileAppFlags,AttendanceStartMinutes,AccessToken,CompanyLogoURL,CompanyLogo,GroupPunch,GeoFenseInMeters,Localizationlanguage,WorkPunchForm) 
        Values(" + validateURLResponse.EmployeeId.ToString() + ",'" + RalsaRixDatabase.EscapeSQLString(validateURLResponse.EmployeeName) + "'," + validateURLResponse.CompanyId.ToString() + ",'"
                  + RalsaRixDatabase.EscapeSQLString(validateURLResponse.CompanyName) + "','" + RalsaRixDatabase.EscapeSQLString(validateURLResponse.RedirectURL) + "'," + validateURLResponse.MobileAppFlags.ToString() + ",0,'" + RalsaRixDatabase.EscapeSQLString(validateURLResponse.AccessToken) + "','"
                  + RalsaRixDatabase.EscapeSQLString(validateURLResponse.CompanyLogoUrl) + "'," + Picture + "," + (validateURLResponse.GroupPunch == null ? "null" : ("'" + RalsaRixDatabase.EscapeSQLString(validateURLResponse.GroupPunch) + "'")) + "," 
                  + (validateURLResponse.GeoFenseInMeters == null ? "null" : validateURLResponse.GeoFenseInMeters.ToString())+","+ App.language.ToString() +","+ RalsaRixDatabase.QuotedSQLString(workPunchForm) + ")";
            }
            else
            {
                // An existing row keeps its EmployeeID, CompanyId, AccessToken, logo and
                // AttendanceStartMinutes. Only the names, redirect URL, form, flags, geofence,
                // language and group punch are refreshed.
                sql = @"
        Update SetupData Set 
          EmployeeName='" + RalsaRixDatabase.EscapeSQLString(validateURLResponse.EmployeeName) + @"',
          CompanyName='" + RalsaRixDatabase.EscapeSQLString(validateURLResponse.CompanyName) + @"',
          RedirectURL='" + RalsaRixDatabase.EscapeSQLString(validateURLResponse.RedirectURL) + @"',
          WorkPunchForm=" + RalsaRixDatabase.QuotedSQLString(workPunchForm) + @",
          MobileAppFlags=" + validateURLResponse.MobileAppFlags.ToString() + @",
          GeoFenseInMeters=" + (validateURLResponse.GeoFenseInMeters == null ? "null" : validateURLResponse.GeoFenseInMeters.ToString()) + @",
          Localizationlanguage=" + App.language.ToString() + @",
          GroupPunch=" + (validateURLResponse.GroupPunch == null ? "null" : ("'" + RalsaRixDatabase.EscapeSQLString(validateURLResponse.GroupPunch) + "'")) + @" Where Id=" + Id;
            }
            RalsaRixDatabase.ExecuteNonQuery(sql);
        }
    }

}
