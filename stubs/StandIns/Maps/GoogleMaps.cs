// Stand-in for Xamarin.Forms.GoogleMaps (not the real library): a map view that holds its pins (with their icons),
// polylines and region. MoveToRegion sets the region and raises CameraIdled once the camera settles (on the main loop);
// the phone calls Shown() when the map is first put on screen, which gives it its first region and CameraIdled.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StandIns;

namespace Xamarin.Forms.GoogleMaps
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
    }

    public enum PinType { Generic, Place }

    /// <summary>A pin's picture: the bytes it was made from, and its size when they are a PNG.</summary>
    public sealed class BitmapDescriptor
    {
        internal BitmapDescriptor(byte[] bytes) { Bytes = bytes; }

        internal byte[] Bytes { get; }

        internal string ScreenText
        {
            get
            {
                byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
                if (Bytes.Length >= 24 && Bytes.Take(8).SequenceEqual(png))
                    return "icon " + BigEndian(16) + "x" + BigEndian(20) + " png";
                return "icon of " + Bytes.Length + " bytes";
            }
        }

        int BigEndian(int at) => (Bytes[at] << 24) | (Bytes[at + 1] << 16) | (Bytes[at + 2] << 8) | Bytes[at + 3];
    }

    public static class BitmapDescriptorFactory
    {
        /// <summary>Reads the picture (from its start, when the stream can seek: a stream may serve several pins).</summary>
        public static BitmapDescriptor FromStream(Stream stream)
        {
            if (stream.CanSeek) stream.Position = 0;
            var copy = new MemoryStream();
            stream.CopyTo(copy);
            return new BitmapDescriptor(copy.ToArray());
        }
    }

    public class Pin
    {
        public string Label { get; set; }
        public Position Position { get; set; }
        public PinType Type { get; set; }
        public BitmapDescriptor Icon { get; set; }
        public int ZIndex { get; set; }
    }

    public class Polyline
    {
        public IList<Position> Positions { get; } = new List<Position>();
        public Color StrokeColor { get; set; }
        public float StrokeWidth { get; set; }
    }

    public sealed class MapSpan
    {
        public MapSpan(Position center, double latitudeDegrees, double longitudeDegrees)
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

    /// <summary>The four corners of the area a map shows (far = north, near = south).</summary>
    public sealed class MapRegion
    {
        internal MapRegion(MapSpan span)
        {
            double north = span.Center.Latitude + span.LatitudeDegrees / 2, south = span.Center.Latitude - span.LatitudeDegrees / 2;
            double west = span.Center.Longitude - span.LongitudeDegrees / 2, east = span.Center.Longitude + span.LongitudeDegrees / 2;
            FarLeft = new Position(north, west);
            FarRight = new Position(north, east);
            NearLeft = new Position(south, west);
            NearRight = new Position(south, east);
            Center = span.Center;
            LatitudeDegrees = span.LatitudeDegrees;
            LongitudeDegrees = span.LongitudeDegrees;
        }

        public Position FarLeft { get; }
        public Position FarRight { get; }
        public Position NearLeft { get; }
        public Position NearRight { get; }
        public double LatitudeDegrees { get; }
        public double LongitudeDegrees { get; }

        internal Position Center { get; }
    }

    public sealed class UiSettings
    {
        public bool ZoomGesturesEnabled { get; set; } = true;
        public bool ScrollGesturesEnabled { get; set; } = true;
    }

    public class Map : View
    {
        bool shown;

        public IList<Pin> Pins { get; } = new List<Pin>();
        public IList<Polyline> Polylines { get; } = new List<Polyline>();
        public Pin SelectedPin { get; set; }
        public UiSettings UiSettings { get; } = new UiSettings();

        /// <summary>The area the map shows; null until the map is shown or moved.</summary>
        public MapRegion Region { get; private set; }
        public MapRegion VisibleRegion => Region;

        /// <summary>The camera stopped moving.</summary>
        public event EventHandler CameraIdled;

        public void MoveToRegion(MapSpan mapSpan, bool animate = true)
        {
            Region = new MapRegion(mapSpan);
            SendCameraIdled();
        }

        /// <summary>
        /// The phone put the map on screen. The first time, a map not yet moved shows the widest span the map allows
        /// (90 degrees of latitude) around 0,0, shaped like its view (the phone's screen), and the camera settles.
        /// </summary>
        internal void Shown()
        {
            if (shown) return;
            shown = true;
            if (Region == null)
                Region = new MapRegion(new MapSpan(new Position(0, 0), 90, 90 * Width / Height));
            SendCameraIdled();
        }

        // raised on the main loop once the current work is done, as the real map raises it when the camera settles
        void SendCameraIdled() => Phone.MainLoop.Post(() => CameraIdled?.Invoke(this, EventArgs.Empty));

        internal override IEnumerable<string> ScreenLines
        {
            get
            {
                var lines = new List<string>();
                foreach (Pin pin in Pins.ToList())
                    lines.Add(MapText.Pin(pin.Label, pin.Position.Latitude, pin.Position.Longitude)
                        + (pin.Icon == null ? "" : " " + pin.Icon.ScreenText));
                foreach (Polyline line in Polylines.ToList())
                {
                    List<Position> points = line.Positions.ToList();
                    lines.Add("polyline of " + points.Count + " points" + (points.Count == 0 ? "" :
                        " from " + MapText.Point(points[0].Latitude, points[0].Longitude)
                        + " to " + MapText.Point(points[points.Count - 1].Latitude, points[points.Count - 1].Longitude)));
                }
                MapRegion region = Region;
                if (region != null)
                    lines.Add(MapText.Region(region.Center.Latitude, region.Center.Longitude, region.LatitudeDegrees, region.LongitudeDegrees));
                return lines;
            }
        }
    }
}
