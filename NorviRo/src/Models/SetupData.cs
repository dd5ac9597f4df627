/*
 * Stores the signed-in employee's company setup, access token, redirect URL and app flags as one
 * row; NotNull columns reject null values.
 */
using SQLite;

namespace com.ralsarix.ralsarix
{
    public class SetupData
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        [NotNull]
        public int EmployeeId { get; set; }
        [NotNull]
        public string EmployeeName { get; set; }
        [NotNull]
        public int CompanyId { get; set; }
        [NotNull]
        public string AccessToken { get; set; }
        [NotNull]
        public string CompanyName { get; set; }
        [NotNull]
        public string RedirectURL { get; set; }
        /// <summary>
        /// The logo can be stored as raw bytes or referenced by URL, and both may be null.
        /// </summary>
        public byte[] CompanyLogo { get; set; }
        public string CompanyLogoURL { get; set; }
        [NotNull]
        public int AttendanceStartMinutes { get; set; }
        [NotNull]
        public int MobileAppFlags { get; set; }
    }
}
