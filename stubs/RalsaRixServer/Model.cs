// Stand-in for the vendor's RalsaRix HRMS server (not the real one): the data file's shape, the recorded punches,
// and the JSON shapes the NorviRo app reads (ValidateURLResponse and its parts, with the app's property names).
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace RalsaRixServer
{
    // ---- data.json ----
    public sealed class DataFile
    {
        public List<Company> Companies = new List<Company>();
    }

    public sealed class Company
    {
        public int CompanyId;
        public string CompanyName;
        public string CompanyUrl;               // e.g. acme.ralsarix.com
        public string BrandColor;
        public string BrandButtonColor;
        public int UtcOffsetMinutes = 330;      // the company's local time (the app sends punch times in it)
        public List<LocationDetail> Locations = new List<LocationDetail>();
        public List<Employee> Employees = new List<Employee>();
    }

    public sealed class Employee
    {
        public int EmployeeId;
        public string StaffId;
        public string EmployeeName;
        public string Phone;
        public int CountryId;
        public string OTP;
        public string AccessToken;              // digits only: the app does long.Parse on it
        public int MobileAppFlags;
        public int? GeoFenseInMeters;
        public string Position;                 // seeded "lat,lon" until a punch is recorded
        public int InOutStatus = -1;            // seeded status: 1 in, 0 out, -1 no punch yet
        public bool CanTrackWorkforce;
        public int WayPointsFrequencyInSeconds = 300;
        public string GroupPunch;               // e.g. "Team A: ST003, ST001, ST002"
        public string AutoLiveTrackingStart;    // "HH:mm" (today's date), with AutoLiveTrackingEnd
        public string AutoLiveTrackingEnd;
        public List<string> Route = new List<string>();   // seeded way points "lat,lon" for individual tracking
        public List<ButtonSeed> Buttons = new List<ButtonSeed>();
        public WorkPunchForm WorkPunchForm;

        [JsonIgnore] public string SentOTP;     // last OTP sent by SMS
        [JsonIgnore] public double? LastLat, LastLon;
        [JsonIgnore] public DateTime? LastTime;
        [JsonIgnore] public int? LastPunchId;
        [JsonIgnore] public string LastKind;
    }

    public sealed class ButtonSeed
    {
        public int Id;
        public string ButtonName;
        public string ButtonHelp;
        public string ButtonLogo;
        public string Page;                     // the served page: <base>/Page?Name=<Page>
        public string ButtonGroup;
        public bool UseWebView;
        public bool RefreshUIOnClose;
        public int? LifeSeconds;                // default one hour
    }

    // ---- what the app reads (names as in the app's classes) ----
    public sealed class LocationDetail
    {
        public int locationId;
        public string locationName;
        public string locationCoordinates;      // "lat,lon"
    }

    public sealed class ButtonDetails
    {
        public int Id;
        public string ButtonName;
        public string ButtonHelp;
        public string ButtonLogo;
        public string ButtonUrl;
        public DateTime ButtonExpiry;
        public string ButtonError;
        public string ButtonGroup;
        public bool UseWebView;
        public bool RefreshUIOnClose;
    }

    public sealed class AutoLiveTrackingData
    {
        public DateTime startTime;
        public DateTime endTime;
    }

    public sealed class WorkPunchForm
    {
        public string formName;
        public List<FormField> workPunchFields = new List<FormField>();
    }

    public sealed class FormField
    {
        public int componentId;
        public string fieldName;
        public int fieldType;                   // 1 Number, 2 Text, 3 Pickone, 4 Checkbox, 6 Date, 11 Grid, 12 File, 17 PickoneFromMaster
        public bool required;
        public bool textArea;
        public string InitialValue;             // DateTime ticks; "today" in the data file
        public string readonlyQuery;
        public string RegEx;
        public NumberDetails numberDetails = new NumberDetails();
        public PickoneDetails pickoneDetails = new PickoneDetails();
        public GridDetails gridDetails = new GridDetails();
        public FileDetails fileDetails = new FileDetails();
    }

    public sealed class NumberDetails { public decimal? minimum; public decimal? maximum; public int decimals; }
    public sealed class PickoneDetails { public bool isRadio; public List<PickoneOption> options = new List<PickoneOption>(); }
    public sealed class PickoneOption { public int Id; public string Value; }
    public sealed class GridDetails { public int minRows; public int maxRows; public List<FormField> gridFields = new List<FormField>(); }
    public sealed class FileDetails { }

    public sealed class WorkforceLocation
    {
        public double? latitude;
        public double? longitude;
        public string Label;
        public string Info;
        public string EmployeeName;
        public string EmployeeId;
        public string StaffId;
        public string BackgroundColor;
        public DateTime? time;
        public string positions;
        public int? punchId;
    }

    public sealed class UserData
    {
        public int CompanyId;
        public int EmployeeId;
        public string RedirectURL;
        public List<LocationDetail> locationDetails;
        public List<ButtonDetails> buttonDetails;
        public int InOutStatus;
        public string AccessToken;
        public string CompanyLogoUrl;
        public string CompanyName;
        public string EmployeeName;
        public string StaffId;
        public int MobileAppFlags;
        public bool InOut;
        public string InOutDisplay;
        public string InOutDisplayColor;
        public int? GeoFenseInMeters;
        public string GroupPunch;
        public string BrandButtonColor;
        public string BrandColor;
        public string BrandMenuTitleURL;
        public int PlaceRadius = 100;
        public List<WorkforceLocation> WorkforceLocations;   // null (sent explicitly) for those who may not track
        public List<WorkforceLocation> IndividualRoute;
        public string TrackingInfo;
        public string TrackingMarkers;
        public string IndividualEmployeeId;
        public bool SwapLogo;
        public string MapsAPIKey;
        public string PlaceFilter;
        public AutoLiveTrackingData autoLiveTrackingData;
        public WorkPunchForm workPunchForm;
        public int wayPointsFrequencyInSeconds;
    }

    /// <summary>One recorded PostAttendance call, with everything it carried.</summary>
    public sealed class Punch
    {
        public int Id;
        public int EmployeeId;
        public string StaffId;
        public int InOut;
        public double Latitude;
        public double Longitude;
        public DateTime Time;                   // the company's local time
        public long? DeviceTime;
        public string Address;
        public bool GroupPunch;
        public int? DistanceInMts;
        public string GeoFenceRemarks;
        public string TaskId;
        public string WorkPunchRemarks;
        public Dictionary<string, string> FormValues = new Dictionary<string, string>();  // the filled work punch form
        public List<byte[]> PunchSnap = new List<byte[]>();  // punch snap, then odometer snap
        public string Message;
    }
}
