namespace com.ralsarix.ralsarix
{
    public static class Constants
    {
        public const string fontAwsomeName = "FAS";

        // Countries offered for the OTP by SMS, and their calling codes at the same index.
        public static readonly string[] Countries = { "Sri Lanka", "India", "Spain", "Colombia", "Malaysia", "Singapore", "United States" };
        /// <summary>
        /// Keep both arrays the same length and order: a country's calling code sits at its own
        /// index.
        /// </summary>
        public static readonly string[] CountryIds = { "94", "91", "34", "57", "60", "65", "1" };
    }
}
