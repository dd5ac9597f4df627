// Stand-in for Xamarin.Essentials' location API (not the real library): Location with a real great-circle distance,
// Geolocation answering with the position the phone user set (`gps LAT LON`), Geocoding that finds the nearest place
// of places.json (beside this file, a handful of places near the server data's locations) within 300 m, else none.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace Xamarin.Essentials
{
    public enum DistanceUnits { Kilometers, Miles }

    public class Location
    {
        const double EarthRadiusKm = 6371.0;
        const double KmPerMile = 1.609344;

        public Location() { }

        public Location(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double? Accuracy { get; set; }
        public bool IsFromMockProvider { get; set; }

        /// <summary>Great-circle (haversine) distance between two points.</summary>
        public static double CalculateDistance(double latitudeStart, double longitudeStart, double latitudeEnd, double longitudeEnd, DistanceUnits units)
        {
            double dLat = Radians(latitudeEnd - latitudeStart);
            double dLon = Radians(longitudeEnd - longitudeStart);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2)
                + Math.Cos(Radians(latitudeStart)) * Math.Cos(Radians(latitudeEnd)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            double km = EarthRadiusKm * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
            return units == DistanceUnits.Miles ? km / KmPerMile : km;
        }

        static double Radians(double degrees) => degrees * Math.PI / 180.0;
    }

    public static class LocationExtensions
    {
        public static double CalculateDistance(this Location locationStart, double latitudeEnd, double longitudeEnd, DistanceUnits units)
            => Location.CalculateDistance(locationStart.Latitude, locationStart.Longitude, latitudeEnd, longitudeEnd, units);
    }

    public enum GeolocationAccuracy { Default, Best }

    public class GeolocationRequest
    {
        public GeolocationRequest() { }
        public GeolocationRequest(GeolocationAccuracy accuracy) { DesiredAccuracy = accuracy; }
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout) { DesiredAccuracy = accuracy; Timeout = timeout; }

        public GeolocationAccuracy DesiredAccuracy { get; set; }
        public TimeSpan Timeout { get; set; }
    }

    public static class Geolocation
    {
        /// <summary>A fix at the phone's position (10 m accuracy), or null while the phone has none.</summary>
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            var position = Phone.Hardware.Position;
            if (position == null) return Task.FromResult<Location>(null);
            return Task.FromResult(new Location(position.Value.Latitude, position.Value.Longitude) { Accuracy = 10 });
        }
    }

    public class Placemark
    {
        public string FeatureName { get; set; }
        public string SubLocality { get; set; }
        public string Locality { get; set; }
        public string SubThoroughfare { get; set; }
        public string Thoroughfare { get; set; }
        public string AdminArea { get; set; }
        public string PostalCode { get; set; }
    }

    public static class Geocoding
    {
        class Place : Placemark
        {
            public double Latitude { get; set; }
            public double Longitude { get; set; }
        }

        static readonly List<Place> places = JsonSerializer.Deserialize<List<Place>>(
            typeof(Geocoding).Assembly.GetManifestResourceStream("places.json"));

        /// <summary>The place nearest to the position within 300 m, or no placemark where none is that near.</summary>
        public static Task<IEnumerable<Placemark>> GetPlacemarksAsync(double latitude, double longitude)
        {
            double Km(Place place) => Location.CalculateDistance(latitude, longitude, place.Latitude, place.Longitude, DistanceUnits.Kilometers);
            return Task.FromResult<IEnumerable<Placemark>>(places.Where(place => Km(place) <= 0.3).OrderBy(Km).Take(1).ToList());
        }
    }
}
