// Part of the map stand-ins (Xamarin.Forms.Maps and Xamarin.Forms.GoogleMaps; not the real libraries): how a map's
// pins, circles, polylines and region read on the phone's text screen, and the span arithmetic both maps share.
using System;
using System.Globalization;

namespace StandIns
{
    internal static class MapText
    {
        internal const double EarthRadiusKm = 6371.0;
        internal const double EarthCircumferenceKm = EarthRadiusKm * 2 * Math.PI;
        internal const double MetersPerMile = 1609.344;

        internal static string Number(double value) => value.ToString("F5", CultureInfo.InvariantCulture);

        internal static string Point(double latitude, double longitude) => Number(latitude) + "," + Number(longitude);

        internal static string Pin(string label, double latitude, double longitude)
            => "pin " + label + " at " + Point(latitude, longitude);

        internal static string Circle(double latitude, double longitude, double meters)
            => "circle at " + Point(latitude, longitude) + " r=" + meters.ToString("0.#", CultureInfo.InvariantCulture) + " m";

        internal static string Region(double latitude, double longitude, double latitudeDegrees, double longitudeDegrees)
            => "region around " + Point(latitude, longitude) + ", " + Number(latitudeDegrees) + " x " + Number(longitudeDegrees) + " degrees";

        // a span's degrees are kept between about 1 m and half the globe's height / width, as the real maps keep them
        internal static double LatitudeDegrees(double degrees) => Math.Min(Math.Max(degrees, 8.99322046495534e-6), 90.0);
        internal static double LongitudeDegrees(double degrees) => Math.Min(Math.Max(degrees, 8.99322046495534e-6), 180.0);

        // degrees of latitude / longitude (at the given latitude) that a distance covers
        internal static double DistanceToLatitudeDegrees(double meters) => meters / 1000 / EarthCircumferenceKm * 360;
        internal static double DistanceToLongitudeDegrees(double latitude, double meters)
            => meters / 1000 / (EarthCircumferenceKm * Math.Cos(latitude * Math.PI / 180.0)) * 360;
    }
}
