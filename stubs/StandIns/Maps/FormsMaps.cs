// Stand-in for Xamarin.Forms.Maps (not the real library): a map view that holds its pins, map elements (circles) and
// visible region; the phone's screen lists them.
using System.Collections.Generic;
using System.Linq;
using StandIns;

namespace Xamarin.Forms.Maps
{
    public struct Position
    {
        public Position(double latitude, double longitude)
        {
            Latitude = latitude;
            Longitude = longitude;
        }

        public double Latitude { get; }
        public double Longitude { get; }
    }

    public struct Distance
    {
        public Distance(double meters) { Meters = meters; }

        public double Meters { get; }

        public static Distance FromMeters(double meters) => new Distance(meters);
        public static Distance FromMiles(double miles) => new Distance(miles * MapText.MetersPerMile);
    }

    public enum PinType { Generic, Place }

    public class Pin
    {
        public string Label { get; set; }
        public Position Position { get; set; }
        public PinType Type { get; set; }
    }

    public abstract class MapElement
    {
        public Color StrokeColor { get; set; }
        public float StrokeWidth { get; set; }

        internal abstract string ScreenLine { get; }
    }

    public class Circle : MapElement
    {
        public Position Center { get; set; }
        public Distance Radius { get; set; }
        public Color FillColor { get; set; }

        internal override string ScreenLine => MapText.Circle(Center.Latitude, Center.Longitude, Radius.Meters);
    }

    public sealed class MapSpan
    {
        /// <summary>
        /// This constructor is internal in this stub, so only FromCenterAndRadius makes a span;
        /// Xamarin.Forms.Maps declares it public.
        /// </summary>
        internal MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
        {
            Center = center;
            LatitudeDegrees = MapText.LatitudeDegrees(latitudeDegrees);
            LongitudeDegrees = MapText.LongitudeDegrees(longitudeDegrees);
        }

        public Position Center { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        public static MapSpan FromCenterAndRadius(Position center, Distance radius)
            => new MapSpan(center,
                2 * MapText.DistanceToLatitudeDegrees(radius.Meters),
                2 * MapText.DistanceToLongitudeDegrees(center.Latitude, radius.Meters));
    }

    public class Map : View
    {
        public IList<Pin> Pins { get; } = new List<Pin>();
        public IList<MapElement> MapElements { get; } = new List<MapElement>();
        public MapSpan VisibleRegion { get; private set; }
        public bool HasZoomEnabled { get; set; } = true;
        public bool HasScrollEnabled { get; set; } = true;

        /// <summary>
        /// VisibleRegion takes the span at once here, whereas in Xamarin.Forms.Maps the platform
        /// map updates it after the move.
        /// </summary>
        public void MoveToRegion(MapSpan mapSpan) => VisibleRegion = mapSpan;

        internal override IEnumerable<string> ScreenLines
        {
            get
            {
                var lines = Pins.ToList().Select(pin => MapText.Pin(pin.Label, pin.Position.Latitude, pin.Position.Longitude)).ToList();
                lines.AddRange(MapElements.ToList().Select(element => element.ScreenLine));
                MapSpan region = VisibleRegion;
                if (region != null)
                    lines.Add(MapText.Region(region.Center.Latitude, region.Center.Longitude, region.LatitudeDegrees, region.LongitudeDegrees));
                return lines;
            }
        }
    }
}
