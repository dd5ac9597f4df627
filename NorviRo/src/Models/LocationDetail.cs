/*
 * A place with its id, its name and its coordinates stored as one string.
 */
namespace com.ralsarix.ralsarix
{
    public class LocationDetail
    {
        public int locationId { get; set; }
        public string locationName { get; set; }
        public string locationCoordinates { get; set; }     // "latitude,longitude"
    }
}
