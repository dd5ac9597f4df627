/*
 * Stores a workplace location row that the map pins; coordinates of 0,0 mean the location is not
 * set up.
 */
using SQLite;

namespace com.ralsarix.ralsarix
{
    public class Locations
    {
        [PrimaryKey, AutoIncrement]
        public int Id { get; set; }
        public int LocationId { get; set; }
        public string LocationName { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }
}
