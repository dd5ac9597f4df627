/*
 * Stores a user's login data as a row of the SQLite table "UserLoginDetails", keyed by Token.
 * Properties marked Ignore, such as the location, task and button lists, stay in memory only.
 * GetButtonDetails finds a button by id. If that button has expired, it calls
 * MainPage.RefreshValidateURLResponse and reads the button from the shared MainPage.UserData
 * instead of from this instance.
 */
using Xamarin.Forms;
using System;
using Plugin.Media.Abstractions;
using SQLite;
using System.Collections.Generic;

namespace com.ralsarix.ralsarix
{
    [Table("UserLoginDetails")]
    public class ValidateURLResponse
    {
        public ValidateURLResponse()
        {
        }
        /// <summary>
        /// Ignore keeps this out of the table, so a row read back from SQLite keeps the initializer
        /// value true.
        /// </summary>
        [Ignore]
        public bool fromServer { get; set; } = true;

        public const string QuerySeperator = "kdkddkmdmdklm";
        /// <summary>
        /// -1 is the value left when nothing assigns an id; InOutStatus uses the same default.
        /// </summary>
        public int CompanyId { get; set; } = -1;
        public int EmployeeId { get; set; } = -1;
        public string RedirectURL { get; set; }
        [Ignore]
        public List<LocationDetail> locationDetails { get; set; } = new List<LocationDetail>();
        [Ignore]
        public List<TaskItem> TaskList { get; set; } = new List<TaskItem>();
        [Ignore]
        public List<ButtonDetails> buttonDetails { get; set; } = new List<ButtonDetails>();
        public int InOutStatus { get; set; } = -1;
 
        public string Error { get; set; }
        /// <summary>
        /// Returns null with a message when the button is missing, except for id 0, which returns
        /// null with error left null. A found button that has expired is fetched again after a
        /// refresh, so the result can come from MainPage.UserData rather than from this object's
        /// own list.
        /// </summary>
        public ButtonDetails GetButtonDetails(int id, out string error)
        {
            error = null;
            int index = buttonDetails.FindIndex(t => t.Id == id);
            if (index == -1)
            {
                if(id != 0)
                    error = "Could not find button: " + id;
                return null;
            }
            ButtonDetails retval = buttonDetails[index];
            // DateTime comparison ignores Kind, so ButtonExpiry has to be in UTC for this check to
            // match the current time.
            if (retval.ButtonExpiry < DateTime.UtcNow)
            {
                try
                {
                    // Submit login again and refresh data and get the buttonDetails.
                    error = MainPage.RefreshValidateURLResponse(UserDataCallReason.None);
                    if (error != null)
                        return null;

                    // The lookup goes to the refreshed shared MainPage.UserData, because this
                    // instance's buttonDetails list still holds the expired entry.
                    index = MainPage.UserData.buttonDetails.FindIndex(t => t.Id == id);
                    if (index == -1)
                    {
                        if(id != 0)
                            error = "Could not find button: " + id;
                        return null;
                    }
                    retval = MainPage.UserData.buttonDetails[index];
                    // The null-URL check applies only to buttons returned by the refresh path.
                    if (retval.ButtonUrl == null)
                    {
                        error = "Internal Error: Button URL is blank";
                        return null;
                    }
                }
                catch (Exception e)
                {
                    // Any exception from the refresh or the lookup becomes the error text, and the
                    // method returns null.
                    error = e.Message;
                    return null;
                }
            }
            // Adding a string to null gives just that string, so a button with ButtonError "X"
            // comes back non-null with error "X"; callers must check both values.
            if (retval.ButtonError != null)
                error = error + retval.ButtonError;
            return retval;
        }
        /// <summary>
        /// 5 * 60 gives 300 seconds; this value is not stored in the table.
        /// </summary>
        [Ignore]
        public int wayPointsFrequencyInSeconds { get; set; } = 5 * 60; // 5 minutes

        public string AccessToken { get; set; }
        public string CompanyLogoUrl { get; set; }
        public string CompanyName { get; set; }
        public bool googleLogin { get; set; }
        public string EmployeeName { get; set; }
        public string StaffId { get; set; }
        public int MobileAppFlags { get; set; }
        public bool InOut { get; set; }
        public string InOutDisplay { get; set; }
        public string InOutDisplayColor { get; set; }
        public int? GeoFenseInMeters { get; set; }
        public string GroupPunch { get; set; }
        public string BrandButtonColor { get; set; }
        public string BrandColor { get; set; }
        public string BrandMenuTitleURL { get; set; }
        public int PlaceRadius { get; set; } = 100;
        [Ignore]
        public List<MapTracking.WorkforceLocation> WorkforceLocations { get; set; } = new List<MapTracking.WorkforceLocation>();
        [Ignore]
        public List<MapTracking.WorkforceLocation> IndividualRoute { get; set; }
        public string TrackingInfo { get; set; }
        public string TrackingMarkers { get; set; }
        public string IndividualEmployeeId { get; set; }
        public UserDataCallReason CallReason { get; set; }
        public bool SwapLogo { get; set; }
        public string MapsAPIKey { get; set; }
        public string PlaceFilter { get; set; }
        public AutoLiveTrackingData autoLiveTrackingData { get; set; }
        public WorkPunchForm workPunchForm { get; set; }
        /// <summary>
        /// Rows are keyed by Token, so two responses with the same Token identify the same row.
        /// </summary>
        [PrimaryKey]
        public string Token { get; set; }
    }
}
