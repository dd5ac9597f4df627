/*
 * Registers the device with a six-digit OTP. The code puts the OTP on the server URL as
 * ValidateOTP and reads the JSON reply as a ValidateURLResponse. On success it deletes and
 * recreates the local SQLite database, fills it through UpdateEmployeeData and replaces the app's
 * main page. UpdateEmployeeData is public and static, so it can also refresh an existing database:
 * it rewrites Locations and, depending on whether a SetupData row exists, inserts a new row or
 * updates the existing one. Any failure during registration is shown in the error label and leaves
 * the page open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.PlatformConfiguration;
using Xamarin.Forms.Xaml;

namespace com.ralsarix.ralsarix 
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Registration : ContentPage    {        
        /// <summary>
        /// Sets every visible text through App.Translate, and appends the installed app version to
        /// the help text.
        /// </summary>
        public Registration()        {
            InitializeComponent();
            Register.Text = App.Translate("Register");
            Help.Text = App.Translate("Help");
            RegistrationLabel.Text =App.Translate("Registration");
            RegistrationHelp.Text =App.Translate("To get OTP Login to RalsaRix, Click on My OTP menu item and then click on Generate OTP button. If you are not able to login ask your HR to provide you OTP.")+"\n"+App.Translate("Version")+": "+VersionTracking.CurrentVersion;
            this.otp.Placeholder=App.Translate("Enter OTP");
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // Puts the cursor in the OTP entry each time the page is shown.
            otp.Focus();
        }

        void OnHelp(object sender, EventArgs e)
        {
          MainPage._OnTroubleshoot(sender, e);
        }

        /// <summary>
        /// This is an async void handler, so every exception is caught below and shown in the error
        /// label instead of escaping to the caller.
        /// </summary>
        async void OnRegister(object sender, EventArgs e)        {            
            SQLite.SQLiteConnection Database=null;
            try
            {                
                error.Text = null;
                // The length check uses the untrimmed text, so "123456 " (seven characters) is
                // rejected even though the URL below trims it.
                if (otp.Text == null || otp.Text.Length != 6)
                {
                    throw new Exception(App.Translate("Please enter 6 digits"));
                }                

                string url=App.GetRalsaRixURL()+"&ValidateOTP="+otp.Text.Trim();                
                String validationJSON=null;
                using(HttpClientHandler handler = new HttpClientHandler())                    
                using (HttpClient client = new HttpClient(handler))
                {
                    // A 20-second timeout makes the request end with TaskCanceledException, which
                    // is swallowed so validationJSON stays null and the timeout message below is
                    // raised; other network errors propagate to the outer catch.
                    client.Timeout=new TimeSpan(0,0,20);
                    Task t=Task.Run(async () =>
                    {
                       validationJSON = await (await client.GetAsync(url)).Content.ReadAsStringAsync();
                    });
                    try{
                        await t;
                    }catch(TaskCanceledException){
                    }
                }                

                if(validationJSON==null){
                    throw new Exception(App.Translate("Timout waiting for server response. Check your network connection, Remove any antivirus or ad blocker and retry after some time."));
                }

                ValidateURLResponse validateURLResponse = Newtonsoft.Json.JsonConvert.DeserializeObject<ValidateURLResponse>(validationJSON);
                // A non-null Error means the server refused the OTP, and its text becomes the
                // message shown to the user.
                if(validateURLResponse.Error!=null){
                    throw new Exception(validateURLResponse.Error);
                }

                // The old database file is removed only after the server accepted the OTP, so a
                // failed attempt keeps existing local data; CreateDatabase then rebuilds the
                // schema in a new file.
                File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "RalsaRix.db"));
                Database=RalsaRixDatabase.GetDataBase();
                App.CreateDatabase(Database);
                // The clearing and writing of employee data run in one transaction; on any error
                // it is rolled back and the exception is rethrown to the outer handler for
                // display.
                RalsaRixDatabase.BeginTrans(Database);
                try
                {
                     // Emptying SetupData first means UpdateEmployeeData finds no existing row for
                     // its Id lookup.
                     RalsaRixDatabase.ExecuteNonQuery(Database,"Delete From SetupData");
                     UpdateEmployeeData(Database,validateURLResponse,true);
                     RalsaRixDatabase.CommitTrans(Database);
                }catch(Exception){
                     RalsaRixDatabase.RollbackTrans(Database);
                     throw;
                }
                                
                // The cached button URLs are reset before a new MainPage is built from the fresh
                // database.
                MainPage.buttonUrls=new Dictionary<int,string>();
                Application.Current.MainPage = new MainPage();                
            }            
            catch (Exception ex)
            {
                // Newlines are turned into <br/> before GetUserErrorMessage formats the text.
                error.Text = MainPage.GetUserErrorMessage(ex.Message.Trim().Replace("\n","<br/>"));
            }
            finally{
                // The connection is closed whether registration succeeded or failed.
                if(Database!=null){
                  Database.Close();
                }
                Database=null;                
            }
        }

        /// <summary>
        /// Writes the server response into the open connection, and relies on the caller's
        /// transaction where there is one. With deleteAttendance true, existing Attendance rows are
        /// also removed.
        /// </summary>
        public static void UpdateEmployeeData(SQLite.SQLiteConnection Database,ValidateURLResponse validateURLResponse,bool deleteAttendance){
            RalsaRixDatabase.ExecuteNonQuery(Database,"Delete From Locations");            
            // The Id is read before any insert; it decides between the insert and update branches
            // below.
            string Id=RalsaRixDatabase.ExecuteString(Database,"Select Id From SetupData");
            if(deleteAttendance){
               RalsaRixDatabase.ExecuteNonQuery(Database,"Delete From Attendance");
            }           
            string sql;
            if(validateURLResponse.locationDetails!=null){
               foreach(var locationDetail in validateURLResponse.locationDetails){
                 string latitude="null";
                 string longitude="null";
                 // Coordinates arrive as "lat,long", for example "12.97,77.59" gives latitude
                 // 12.97 and longitude 77.59. A part that does not parse with the invariant
                 // culture becomes SQL null, because the value is spliced unquoted into the
                 // statement.
                 if(locationDetail.locationCoordinates!=null && locationDetail.locationCoordinates!="null"){
                    latitude=locationDetail.locationCoordinates.Split(',')[0];
                    longitude=locationDetail.locationCoordinates.Split(',')[1];                    
                    if(!double.TryParse(latitude,NumberStyles.Float,CultureInfo.InvariantCulture,out _)) latitude="null";
                    if(!double.TryParse(longitude,NumberStyles.Float,CultureInfo.InvariantCulture,out _)) longitude="null";
                 }
                 // Only locationName is escaped; locationId and the checked coordinates are
                 // inserted as numeric literals.
                 RalsaRixDatabase.ExecuteNonQuery(Database,"Insert into Locations(LocationId,locationName,latitude,longitude) Values("+
                 locationDetail.locationId.ToString()+",'"+RalsaRixDatabase.EscapeSQLString(locationDetail.locationName)+"',"+
                 (latitude==null || latitude=="" ? "null" : latitude.ToString())+","+
                 (longitude==null || longitude=="" ? "null" : longitude.ToString())+")");
               }
            }

            // Stays the SQL literal null unless the logo download below returns bytes.
            string imageBytes="null";

            if(validateURLResponse.buttonDetails!=null){
               // A button with Id 4 adds the ShowGroupPunch bit with OR, keeping the other flags
               // the server sent.
               if(validateURLResponse.buttonDetails.Find(t=>t.Id==4)!=null){
                  validateURLResponse.MobileAppFlags|=(int)MobileAppFlags.ShowGroupPunch;
               }
            }
            // The logo is downloaded, and a full row inserted, only when no SetupData row exists
            // yet.
            if(Id==null){
                using(HttpClientHandler handler = new HttpClientHandler())                    
                using (HttpClient client = new HttpClient(handler))                {
                    Task t=Task.Run(async () =>{
                       // Any download failure or the 15-second timeout is ignored, so registration
                       // proceeds without a logo; bytes are stored as a hex blob literal x'...'.
                       try{
                         client.Timeout=new TimeSpan(0,0,15);
                         var imageContent=await client.GetByteArrayAsync(validateURLResponse.CompanyLogoUrl);
                         if(imageContent!=null && imageContent.Length>0){
                             imageBytes="x'"+RalsaRixDatabase.ByteArrayToHex(imageContent)+"'";
                         }
                       }catch{
                       }
                    });
                    // Blocks the calling thread until the download finishes or times out.
                    t.Wait();
                }                
                  
                // A new row starts with AttendanceStartMinutes 0; a null GroupPunch or
                // GeoFenseInMeters is written as SQL null.
                sql=@"
        Insert into SetupData(EmployeeID,EmployeeName,CompanyId,CompanyName,RedirectURL,MobileAppFlags,AttendanceStartMinutes,AccessToken,CompanyLogoURL,CompanyLogo,GroupPunch,GeoFenseInMeters) 
        Values("+validateURLResponse.EmployeeId.ToString()+",'"+RalsaRixDatabase.EscapeSQLString(validateURLResponse.EmployeeName)+"',"+validateURLResponse.CompanyId.ToString()+",'"+
        RalsaRixDatabase.EscapeSQLString(validateURLResponse.CompanyName)+"','"+
        RalsaRixDatabase.EscapeSQLString(validateURLResponse.RedirectURL)+"',"+validateURLResponse.MobileAppFlags.ToString()+",0,'"+RalsaRixDatabase.EscapeSQLString(validateURLResponse.AccessToken)+"','"+
        RalsaRixDatabase.EscapeSQLString(validateURLResponse.CompanyLogoUrl)+"',"+imageBytes+","+(validateURLResponse.GroupPunch==null ? "null" : "'"+RalsaRixDatabase.EscapeSQLString(validateURLResponse.GroupPunch)+"'")+","+
        (validateURLResponse.GeoFenseInMeters==null ? "null" : validateURLResponse.GeoFenseInMeters.ToString())+")";
            }else{
                // An update leaves EmployeeID, CompanyId, AccessToken and the stored logo as they
                // were, and refreshes only names, URL, flags, geofence and group punch.
                sql=@"
        Update SetupData Set 
          EmployeeName='"+RalsaRixDatabase.EscapeSQLString(validateURLResponse.EmployeeName)+"',\r\n          CompanyName='"+RalsaRixDatabase.EscapeSQLString(validateURLResponse.CompanyName)+@"',
          RedirectURL='"+RalsaRixDatabase.EscapeSQLString(validateURLResponse.RedirectURL)+@"',
          MobileAppFlags="+validateURLResponse.MobileAppFlags.ToString()+@",
          GeoFenseInMeters="+(validateURLResponse.GeoFenseInMeters==null ? "null" : validateURLResponse.GeoFenseInMeters.ToString())+@",
          GroupPunch="+(validateURLResponse.GroupPunch==null ? "null" : "'"+RalsaRixDatabase.EscapeSQLString(validateURLResponse.GroupPunch)+"'")+" Where Id="+Id;
            }           
            RalsaRixDatabase.ExecuteNonQuery(Database,sql);
        }        
    }
}
