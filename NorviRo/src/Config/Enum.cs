/*
 * Integer-backed enums for attendance and punch state, display languages and form field types. The
 * two [Flags] enums use powers of two, so their members combine with bitwise OR and are tested
 * with & or HasFlag.
 */
using System;

namespace com.ralsarix.ralsarix
{
	/// <summary>
	/// Values are not ordinal: CheckOut is 0, so default(InOutStatus) is CheckOut, not CheckIn.
	/// </summary>
	public enum InOutStatus : int { 
		CheckIn =1 , 
        CheckOut = 0 , 
        PunchOutOfShift = -1 , 
        CheckOutAgain = 2 
    }

	/// <summary>
	/// Each member is its own bit, e.g. MobileAttendance | QRCode = 16 + 4096 = 4112.
	/// </summary>
	[Flags]
	public enum AttendanceFlags : int { 
		AttendanceMonitored = 1 , 
		WorkPunch = 2 , 
		ExpenseAllowed = 4 , 
		PunchSnapMatch =8 , 
		MobileAttendance = 16 , 
		ManualAttendance = 32 , 
		NoRegularization = 64 , 
		WebCheckin = 128 , 
		NoPenalty = 256 , 
		ByPresence = 512 , 
		AttendanceNoTime = 1024 , 
		PunchSnap = 2048 , 
		QRCode = 4096 , 
		Discussion = 8192 , 
		RestrictOutofGeoFence = 16384 , 
		OTPLogin = 32768 , 
		LiveTrackingInBackground = 65536 , 
		MFACode = 131072 , 
		OdometerSnap = 262144 , 
		LiveTrackingFromNotification = 524288
    }


	/// <summary>
	/// Punch kinds use 0–4, and tracking status codes start at 100. The default value is In.
	/// </summary>
	public enum PunchType : int 
	{  
		In =0 , Out=1 , WorkPunch = 2 , GroupPunch =3 , LocationTracking =4 , 
		LocationTrackingStopped = 100 , LocationTrackingPermissionError = 101 , 
		LocationTrackingNotFound = 102
	}

	public enum Localizationlanguage:int { 
		English = 1 , Japanese = 2 , Malay =3 , Indonesian = 4 , Filipino = 5 , Hindi = 6 , ChineseSimplified = 7 , ChineseTraditional = 8 , 
		Korean = 9 , Thai = 10 , Vietnamese = 11, Swedish=12 , Tamil =13 , Español = 14, Sinhalese=15, EspañolColombia=16
    }
    

	public enum UserDataCallReason
	{
		None = 0 , WorkforceTracking =1 , IndividualTracking = 2, WorkforceEmployees = 3
    }
    /// <summary>
    /// Numbering has gaps (5, 9, 10, 13), so casting those ints gives unnamed values.
    /// </summary>
    public enum PMSFieldType : int
    {
        Number = 1,
        Text = 2,
        Pickone = 3,
        Checkbox = 4,
        Date = 6,
        OnlineTest = 7,
        WrittenTest = 8,
        Grid = 11,
        File = 12,
        Person = 14,
        Unit = 15,
        Button = 16,
        PickoneFromMaster = 17,
        Punch = 18,
        Letter = 19
    }

    /// <summary>
    /// 8192 is bit 13. This is its only named flag.
    /// </summary>
    [Flags]
    public enum MobileAppFlags : int
    {
        ShowGroupPunch = 8192
    }
}
