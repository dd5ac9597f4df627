/*
 * Holds one latitude/longitude pair as double-precision values.
 */
namespace com.ralsarix.ralsarix.Messages
{
    public class LocationMessage
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
