/*
 * Shows employee locations on a Google map as labelled pins, merges pins that would overlap on
 * screen into one cluster pin, and draws route lines and tracking markers. The constructor loads
 * either one employee's route or the whole workforce into mapLocations and subscribes
 * Map_CameraIdled, which does all the work. Each camera idle that changes the zoom enough copies
 * mapLocations into clusterLocations, groups it by pixel distance, renders SkiaSharp bitmaps for
 * each pin, then replaces the map's pins on the main thread. The first pass skips clustering and
 * instead frames all locations; lastSpan carries the previous region between passes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.IO;

using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using Xamarin.Essentials;
using Plugin.LocalNotification;
using Map = Xamarin.Forms.GoogleMaps.Map;
using SkiaSharp;
using Newtonsoft.Json;

namespace com.ralsarix.ralsarix
{	
	///<summary>Navigation page for "map tracking" view.</summary>
	public partial class MapTracking : ContentPage
	{
		public MapTracking(UserDataCallReason userDataCallReason, string EmployeeName)
		{
			// The source list depends on the call reason: one employee's route for individual
			// tracking, otherwise every workforce location. Entries are shared objects, so later
			// clustering writes into them directly.
			mapLocations.AddRange(userDataCallReason == UserDataCallReason.IndividualTracking ?
				MainPage.UserData.IndividualRoute :
				MainPage.UserData.WorkforceLocations
			);
			    
			
			this.userDataCallReason = userDataCallReason;
			NavigationPage.SetHasNavigationBar(this, false);
            // InitializeComponent must run before the header, map and title label are touched
            // below, because they come from the XAML.
            InitializeComponent();

			if (MainPage.UserData.BrandColor != null)
			{
				MapTrackingHeader.BackgroundColor = Xamarin.Forms.Color.FromHex(MainPage.UserData.BrandColor);
			}		

			map.UiSettings.ZoomGesturesEnabled = map.UiSettings.ScrollGesturesEnabled = true;
			// Gives the map control a reference back to this page.
			map.mapTracking = this;
			if (userDataCallReason == UserDataCallReason.IndividualTracking)
			{
				MissingWorkforce.Text = EmployeeName + " Tracking";				
			}
			else
			{
				MissingWorkforce.Text = "Workforce Tracking";
			}
			// Every later pin update is driven from this handler; nothing is drawn until the
			// camera first goes idle.
			map.CameraIdled += Map_CameraIdled;
		}
		
		/// <summary>
		/// Decodes Google's encoded polyline format: each coordinate is a zigzag-encoded delta sent
		/// in 5-bit chunks offset by 63, and positions are accumulated integers divided by 100000.
		/// Example: "A@" gives 'A'=65→2, even, so lat +1; '@'=64→1, odd, so lng ~0=-1; the point is
		/// (0.00001, -0.00001). Returns null for null or empty input; on a malformed string the
		/// exception is swallowed and the points decoded so far are returned.
		/// </summary>
		private List<Position> DecodePolylinePoints(string encodedPoints)
        {
            if (encodedPoints == null || encodedPoints == "")
                return null;

            List<Position> poly = new List<Position>();
            char[] polylinechars = encodedPoints.ToCharArray();
            int index = 0;

            int currentLat = 0;
            int currentLng = 0;
            int next5bits;
            int sum;
            int shifter;

            try
            {
                while (index < polylinechars.Length)
                {
                    // Next lat
                    sum = 0;
                    shifter = 0;
                    do
                    {
                        // A chunk value of 32 or more (characters from '_' up) has its
                        // continuation bit set, so another 5 bits follow; the low 5 bits go in at
                        // the current shift.
                        next5bits = (int)polylinechars[index++] - 63;
                        sum |= (next5bits & 31) << shifter;
                        shifter += 5;
                    } while (next5bits >= 32 && index < polylinechars.Length);

                    // A latitude that uses up the string has no longitude to pair with, so
                    // decoding stops without adding a point.
                    if (index >= polylinechars.Length)
                        break;

                    // Zigzag decoding: an odd sum means a negative delta, stored as the bitwise
                    // complement of half the value.
                    currentLat += (sum & 1) == 1 ? ~(sum >> 1) : (sum >> 1);

                    // Next lng
                    sum = 0;
                    shifter = 0;
                    do
                    {
                        next5bits = (int)polylinechars[index++] - 63;
                        sum |= (next5bits & 31) << shifter;
                        shifter += 5;
                    } while (next5bits >= 32 && index < polylinechars.Length);

                    // Unlike the latitude check, a longitude ending exactly at the string end is
                    // kept; only a chunk that still expects more bits stops decoding.
                    if (index >= polylinechars.Length && next5bits >= 32)
                        break;
                    
                    currentLng += (sum & 1) == 1 ? ~(sum >> 1) : (sum >> 1);

                    Position p = new Position(Convert.ToDouble(currentLat) / 100000.0, Convert.ToDouble(currentLng) / 100000.0);
                    poly.Add(p);
                }
            }
            catch (Exception)
            {
            }

            return poly;
        }

        /// <summary>
        /// One pin's data. The cluster fields, Icon and InfoImage are rewritten by every clustering
        /// pass, so the same object can be a single pin in one pass and a cluster representative in
        /// the next.
        /// </summary>
        public class WorkforceLocation
        {
            public double? latitude;
            public double? longitude;
            public string Label;
            public string clusterLabel;
            public List<string> clusterLabels;
            public string collectionError;
            public string EmployeeName;
            public string EmployeeId;
            public string StaffId;
            public string BackgroundColor;
            public List<string> clusterBackgroundColors;
            public string Info;
            public DateTime? time;

            public SkiaSharp.SKBitmap Icon;
            public SkiaSharp.SKBitmap InfoImage;            
            public bool isCluster;
            /// <summary>
            /// Not read or written anywhere in this class.
            /// </summary>
            public decimal? distance;
            /// <summary>
            /// Encoded polyline string; when set, a route line is drawn from it.
            /// </summary>
            public string positions;
            public int? punchId;

            /// <summary>
            /// Negative id given to a cluster representative; the pin uses it in place of punchId
            /// so a cluster pin and its member's single pin differ.
            /// </summary>
            public int? clusterPunchId;
        }

		/// <summary>
		/// Full input list; Map_CameraIdled copies it and never removes entries from it.
		/// </summary>
		public List<WorkforceLocation> mapLocations = new List<WorkforceLocation>();
		/// <summary>
		/// Pins for the current zoom, rebuilt by each pass: first the filtered copy, then one entry
		/// per cluster.
		/// </summary>
		public List<WorkforceLocation> clusterLocations = new List<WorkforceLocation>();

        /// <summary>
        /// Decremented before each use, so cluster ids run -2, -3, ... and stay distinct across
        /// passes for the app's lifetime.
        /// </summary>
        private static int uniqueId = -1;

		UserDataCallReason userDataCallReason;

		/// <summary>
		/// Region of the last clustering pass; null until the first camera idle, which marks the
		/// first update.
		/// </summary>
		Xamarin.Forms.GoogleMaps.MapRegion lastSpan;
        
		/// <summary>
		/// Converts the coordinate difference into screen pixels and calls two locations
		/// overlapping when they are under 20 px apart vertically and 40 px horizontally. Example:
		/// LatPerPixel 0.0001 and a latitude gap of 0.0015 give 15 px, under 20, so longitude is
		/// checked next. The int cast truncates, so 19.9 px counts as 19. Both locations must have
		/// coordinates; callers only pass filtered entries.
		/// </summary>
		public bool IsOverlapping(WorkforceLocation t1, WorkforceLocation t2, double LatPerPixel, double LongPerPixel)
		{
			int longConstant = 40;
			int latConstant = 20;

			double? latDiff = (t1.latitude - t2.latitude) / LatPerPixel;
			if (Math.Abs((int)latDiff) < latConstant)
			{
				double? longDiff = (t1.longitude - t2.longitude) / LongPerPixel;
				return (Math.Abs((int)longDiff) < longConstant);
			}
			return false;
		}

		private Xamarin.Forms.Color ContrastColor(Xamarin.Forms.Color color)
		{			
			int shade = 0;

			// Counting the perceptive luminance - human eye favors green color... 
			double luminance = (0.299 * color.R) + (0.587 * color.G) + (0.114 * color.B);			
			// Xamarin colors hold channels from 0 to 1, so luminance is also between 0 and 1.
			if (luminance > 0.5)
				shade = 0; // bright colors - black font
			else
				shade = 255; // dark colors - white font

			return new Xamarin.Forms.Color(shade, shade, shade);
		}

		/// <summary>
		/// Draws a pin: a filled outline with a 20 px pointer at the bottom centre, holding one
		/// coloured row per label. Each row takes textHeight + 30 px plus 10 px overall. Example:
		/// two labels, textHeight 26, widest text 100 gives height 2·56+10 = 122 and a 140×142
		/// bitmap. backgrounds needs a hex colour for every label index. maxPinWidth returns only
		/// the widest text width, without padding.
		/// </summary>
		public SKBitmap CreateIcon(List<string> labels, List<string> backgrounds, out double maxPinWidth, bool isCluster, float textHeight)
		{
			maxPinWidth = 0;
			int textPadding = 10;
			int pinVerticalPadding = 20;
            using (SKPaint pointerPaint = new SKPaint()
            {
                TextSize = 36,
                IsAntialias = true,
                Color = new SKColor(255, 255, 255),
                IsStroke = false
            })
            {
                SKRect size = new SKRect();
                double width = 0;
                double height = 0;

                foreach (string label in labels)
                {                
                    pointerPaint.MeasureText(label, ref size);
                    if (width < size.Width)
                    {
                        width = size.Width;
                    }                                        
                    height += textHeight + textPadding * 2 + textPadding;
                }
                // Adds the 10 px bottom margin below the last row.
                height += textPadding * 2 - textPadding;

                if (maxPinWidth < width)
                {
                    maxPinWidth = width;
                }

                SKBitmap bitmap = new SKBitmap((int)(width + textPadding * 4), (int)(height + pinVerticalPadding), false);

                using (var canvas = new SKCanvas(bitmap))
                {
                    pointerPaint.StrokeWidth = 0f;

                    // Stroke width is zero, so these offsets are all zero and the outline touches
                    // the bitmap edges.
                    var middle = pointerPaint.StrokeWidth / 2f;
                    var offsetWidth = pointerPaint.StrokeWidth / 2f;
                    var width2 = bitmap.Width - offsetWidth;
                    var height2 = bitmap.Height - offsetWidth;

                    using (var path = new SKPath())
                    {
                        // top left
                        path.MoveTo(middle, offsetWidth);
                        // top right
                        path.LineTo(width2, offsetWidth);
                        // bottom right
                        path.LineTo(width2, height2 - pinVerticalPadding);
                        // bottom right
                        path.LineTo(width2 / 2 + pinVerticalPadding / 2, height2 - pinVerticalPadding);
                        // bottom middle
                        path.LineTo(width2 / 2, height2);
                        // bottom left
                        path.LineTo(width2 / 2 - pinVerticalPadding / 2, height2 - pinVerticalPadding);
                        // bottom left
                        path.LineTo(middle, height2 - pinVerticalPadding);
                        // top left
                        path.LineTo(middle, offsetWidth);
                        path.Close();

                        pointerPaint.IsStroke = false;

                        // Cluster info images get a white frame; single pins get a black one
                        // behind their row.
                        if (isCluster)
                        {
                            pointerPaint.Color = new SKColor(255, 255, 255);
                        }
                        else
                        {
                            pointerPaint.Color = new SKColor(0, 0, 0);
                        }

                        canvas.DrawPath(path, pointerPaint);
                    }

                    int index = 0;
                    pointerPaint.IsStroke = false;

                    foreach (string label in labels)
                    {
                        float x = middle + textPadding;
                        // Rows are stacked with the same pitch used for the height above, so the
                        // last row ends 10 px above the pointer.
                        int y = textPadding + index * ((int)textHeight + textPadding * 2 + textPadding);

                        SKRect background = new SKRect(x, y, x + (int)width + textPadding * 2, y + textHeight + textPadding * 2);

                        var backgroundColor = Xamarin.Forms.Color.FromHex(backgrounds[index]);
                        pointerPaint.Color = new SKColor((byte)(backgroundColor.R * 255), (byte)(backgroundColor.G * 255), (byte)(backgroundColor.B * 255));

                        canvas.DrawRect(background, pointerPaint);

                        var textColor = ContrastColor(backgroundColor);
                        pointerPaint.Color = new SKColor((byte)(textColor.R * 255), (byte)(textColor.G * 255), (byte)(textColor.B * 255));

                        // The baseline sits a fixed 40 px below the row top, not derived from
                        // textHeight.
                        canvas.DrawText(label, x + textPadding, y + 40, pointerPaint);

                        index++;
                    }
                }

                return bitmap;
            }
		}

		/// <summary>
		/// Draws a 30×30 translucent red dot (alpha 70) used for every tracking marker.
		/// </summary>
		public SKBitmap CreateTrackingIcon()
		{
			using (SKPaint pointerPaint = new SKPaint()
			{
				IsAntialias = true,
				Color = new SKColor(255, 0, 0, 70),
				IsStroke = false
			})
			{
				SKBitmap bitmap = new SKBitmap(30, 30, false);


				using (var canvas = new SKCanvas(bitmap))
				{
					canvas.DrawCircle(15, 15, 15, pointerPaint);				
				}

				return bitmap;
			}
		}

		///<summary>Calculation of map radius.</summary>
		private double GetRadius(MapRegion span)
		{
			// Uses the visible region's four corners.
			Position RightPoint = span.FarRight;
			Position LeftPoint = span.FarLeft;
			Position TopPoint = span.NearRight;
			Position BottomPoint = span.NearLeft;

			// Takes the distance between the midpoints of two opposite sides, then between the
			// other two midpoints, and returns half the larger, divided by 1000. Map_CameraIdled
			// only compares two results, so with a threshold of 0.001 the larger span must change
			// by about 2 km to count as a zoom change.
			double DistanceToLeftPoint = Location.CalculateDistance((RightPoint.Latitude + TopPoint.Latitude) / 2, (RightPoint.Longitude + TopPoint.Longitude) / 2, (LeftPoint.Latitude + BottomPoint.Latitude) / 2, (LeftPoint.Longitude + BottomPoint.Longitude) / 2, DistanceUnits.Kilometers);
			double DistanceToLeftPointSum = Location.CalculateDistance((RightPoint.Latitude + LeftPoint.Latitude) / 2, (RightPoint.Longitude + LeftPoint.Longitude) / 2, (TopPoint.Latitude + BottomPoint.Latitude) / 2, (TopPoint.Longitude + BottomPoint.Longitude) / 2, DistanceUnits.Kilometers);
			if (DistanceToLeftPoint > DistanceToLeftPointSum)
				return DistanceToLeftPoint / 1000 / 2;
			else
				return DistanceToLeftPointSum / 1000 / 2;
		}

		///<summary>This method places icons for clustered locations.</summary>
		public void Map_CameraIdled(object sender, EventArgs e)
		{
			// The first idle has no previous region; that pass places unclustered pins and frames
			// them all.
			bool firstUpdate = lastSpan == null;
			
            var newSpan = map.Region;
            double minLat, minLon, maxLat, maxLon;
            float labelHeight;

            if (lastSpan != null)
            {
               double lastRadius = GetRadius(lastSpan);
               double currentRadius = GetRadius(newSpan);
                
               // do not regenerate clusters if the zoom barely changed
               if (Math.Abs(lastRadius - currentRadius) < 0.001)
               {
                    return;
               }
            }                                              
            
            // The region is saved before clustering, so the next idle compares against this pass.
            lastSpan = newSpan;
			
			clusterLocations = new List<WorkforceLocation>(); // be sure generate new list to show updated pins
			clusterLocations.AddRange(mapLocations);

			// Entries without a label or either coordinate are dropped here, so the later .Value
			// reads cannot fail.
			clusterLocations.RemoveAll(
				locationData => (
					locationData.Label == null ||
					!locationData.longitude.HasValue ||
					!locationData.latitude.HasValue
				)
			);

			// Bounds start inverted; with no locations they stay at these extremes.
			minLat = double.MaxValue;
			minLon = double.MaxValue;
			maxLat = double.MinValue;
			maxLon = double.MinValue;

			// find the bounds of all locations
			foreach (WorkforceLocation locationData in clusterLocations)
			{
                double longitude = locationData.longitude.Value;
                double latitude = locationData.latitude.Value;
                minLat = Math.Min(minLat, latitude);
				minLon = Math.Min(minLon, longitude);
				maxLat = Math.Max(maxLat, latitude);
				maxLon = Math.Max(maxLon, longitude);
			}

			double minAngle = 0.5;
			double minLatK = 0.008983 * minAngle; // minAngle в градусы широты
			// A range narrower than 0.008983·0.5 ≈ 0.0045° is recentred and widened to ±0.0045° so
			// one point or a tight group is not framed at extreme zoom. With no locations MaxValue
			// − MinValue overflows to infinity, so this is skipped and minLat stays MaxValue for
			// the fallback below.
			if (Math.Abs(minLat - maxLat) < minLatK)
			{
				minLat = (minLat + maxLat) / 2;
				maxLat = minLat + minLatK;
				minLat = minLat - minLatK;
			}

			// 0.0174533 converts degrees to radians; dividing by the cosine widens the minimum
			// longitude range away from the equator, about 0.0045° at latitude 0 and about 0.009°
			// at 60°.
			double minLonK = minAngle / Math.Abs(111.32 * Math.Cos(minLat * 0.0174533)); // minAngle в градусы долготы
			if (Math.Abs(minLon - maxLon) < minLonK)
			{
				minLon = (minLon + maxLon) / 2;
				maxLon = minLon + minLonK;
				minLon = minLon - minLonK;
			}

			if (!firstUpdate)
			{
                // Degrees per screen pixel, which IsOverlapping needs to compare locations in
                // pixels.
                double LatPerPixel = map.VisibleRegion.LatitudeDegrees / map.Height;
                double LongPerPixel = map.VisibleRegion.LongitudeDegrees / map.Width;
                UpdateTrackingClusters(LatPerPixel, LongPerPixel);

                void UpdateTrackingClusters(double LatPerPixel, double LongPerPixel)
                {
                    List<List<WorkforceLocation>> clusters = new List<List<WorkforceLocation>>();
                    // Greedy grouping: the first remaining location is the seed, and every other
                    // one overlapping it joins its cluster. Overlap is tested only against the
                    // seed, so two members can be far apart and a location near a member but not
                    // the seed starts its own cluster.
                    while (clusterLocations.Count > 0)
                    {
                        WorkforceLocation locationData = clusterLocations[0];
                        clusterLocations.RemoveAt(0);

                        List<WorkforceLocation> cluster = clusterLocations.FindAll(t => IsOverlapping(t, locationData, LatPerPixel, LongPerPixel));
                        clusterLocations.RemoveAll(t => IsOverlapping(t, locationData, LatPerPixel, LongPerPixel));

                        cluster.Add(locationData);
                        clusters.Add(cluster);
                    }

                    foreach (List<WorkforceLocation> cluster in clusters)
                    {
                        // After sorting by time, with missing times treated as one fixed default
                        // date, the newest location represents the cluster.
                        cluster.Sort((x, y) => DateTime.Compare(x.time ?? new DateTime(2000, 01, 01), y.time ?? new DateTime(2000, 01, 01)));
                        WorkforceLocation locationData = cluster.Last();                        

                        // Earlier passes may have made this object a cluster, so its cluster data
                        // is cleared before deciding again.
                        locationData.clusterPunchId = null;
                        locationData.isCluster = false;
                        locationData.clusterLabels = locationData.clusterBackgroundColors = null;
                        locationData.clusterLabel = null;
                        locationData.InfoImage = null;

                        if (cluster.Count > 1)
                        {
                            // With three members, the other two supply clusterLabels and colours,
                            // and clusterLabel becomes " + 2"; the representative's own label is
                            // not in the list.
                            locationData.clusterPunchId = --uniqueId;
                            cluster.RemoveAt(cluster.Count - 1);
                            locationData.clusterLabels = cluster.Select(t => t.Label).ToList();
                            locationData.clusterBackgroundColors = cluster.Select(t => t.BackgroundColor).ToList();
                            locationData.clusterLabel = string.Format(" + {0}", cluster.Count);
                            locationData.isCluster = true;
                        }

                        clusterLocations.Add(locationData);
                    }
                }
			}

			double maxPinWidth = 0;
			double infoPinWidth;
			// create all icons
			labelHeight = 0;
			using (SKPaint pointerPaint = new SKPaint()
			{
				TextSize = 36
			})
			{
				SKRect size = new SKRect();
				// "Ag" covers ascenders and descenders, giving one row height for every label at
				// text size 36.
				pointerPaint.MeasureText("Ag", ref size);
				labelHeight = size.Height;				
			}

			foreach (WorkforceLocation locationData in clusterLocations)
			{
				// The pin text joins label and cluster suffix, e.g. "Ann + 2"; only clusters also
				// get an InfoImage listing the hidden members.
				locationData.Icon = CreateIcon(new List<string>() { locationData.Label + locationData.clusterLabel }, new List<string>() { locationData.BackgroundColor }, out double pinWidth, false, labelHeight);
				maxPinWidth = Math.Max(maxPinWidth, pinWidth);
				if (locationData.clusterLabels != null)
				{
					locationData.InfoImage = CreateIcon(locationData.clusterLabels, locationData.clusterBackgroundColors, out infoPinWidth, true, labelHeight);
				}
			}

			// With no usable locations, the camera falls back to the first location detail, parsed
			// as "lat,lon" with invariant culture.
			if (minLat == double.MaxValue && MainPage.UserData.locationDetails.Count > 0)
			{				
				string locationCoordinates = MainPage.UserData.locationDetails[0].locationCoordinates;
				if (locationCoordinates != null)
				{
					string[] parts = locationCoordinates.Split(',');
					minLat = maxLat = double.Parse(parts[0], CultureInfo.InvariantCulture);
					minLon = maxLon = double.Parse(parts[1], CultureInfo.InvariantCulture);
				}				
			}

            // Map pins and polylines must be changed on the UI thread; everything computed above
            // is read from this closure.
            Device.BeginInvokeOnMainThread(() =>
			{
				CustomPin selected = null;
				// The selected pin is remembered so its replacement can be skipped and the
				// selection kept.
				if (map.SelectedPin != null && map.SelectedPin.GetType() == typeof(CustomPin))
				{
					selected = (CustomPin)map.SelectedPin;
				}

				int counter = 0;

				List<CustomPin> customPins = new List<CustomPin>();
				// Route lines are rebuilt from scratch in each pass.
				map.Polylines.Clear();

				foreach (WorkforceLocation locationData in clusterLocations)
				{
					counter++;

					CustomPin pin = new CustomPin()
					{
						Label = locationData.Info ?? string.Empty,
						Position = new Xamarin.Forms.GoogleMaps.Position(locationData.latitude.Value, locationData.longitude.Value),
						Type = PinType.Place,
                        PunchId = locationData.clusterPunchId ?? locationData.punchId,
                        ZIndex = locationData.isCluster == true ? 1 : 0
						
					};

					Stream stream = SKImage.FromBitmap(locationData.Icon).Encode().AsStream();
					pin.Icon = BitmapDescriptorFactory.FromStream(stream);

					customPins.Add(pin);

					if (locationData.positions != null)
					{
						Polyline line = new Polyline();
						line.StrokeColor =  System.Drawing.Color.FromArgb(0xFF, 0x0F, 0x53, 0xFF);
						line.StrokeWidth = 4f;
						List<Position> points = DecodePolylinePoints(locationData.positions);

						// A line needs at least two points; null or single-point decodes draw
						// nothing.
						if (points != null && points.Count > 1)
						{
							foreach (Position point in points)
							{
								line.Positions.Add(point);
							}

							map.Polylines.Add(line);
						}
					}
				}

                int? idToSkip = null; // pin with same location details should not be removed
				// The new pin with the selected pin's PunchId is dropped, and that id marks the
				// existing map pin to keep.
				for (int index = 0; index < customPins.Count; index++)
				{
					CustomPin customPin = customPins[index];
					if (selected != null)
					{
						if (customPin.PunchId == selected.PunchId)
						{
							customPins.RemoveAt(index);
							idToSkip = selected.PunchId;
							index--;
						}
					}
				}

				// Tracking markers, labelled "ddd", are always removed and re-added below; other
				// map pins are CustomPins and are removed unless they carry the kept id.
				for (int index = 0; index < map.Pins.Count; index++)
				{
					if (map.Pins[index].Label == "ddd")
					{
						map.Pins.RemoveAt(index);
						index--;
						continue;
					}

					if (((CustomPin)map.Pins[index]).PunchId != idToSkip)
					{
						map.Pins.RemoveAt(index);
						index--;
					}
				}

				for (int i = 0; i < customPins.Count; i++)
				{
					map.Pins.Add(customPins[i]);
				}

				if (MainPage.UserData.TrackingMarkers != null)
				{
					// TrackingMarkers holds "lat,lon" pairs separated by '|'; entries with fewer
					// than two parts are skipped.
					string[] markerLocations = MainPage.UserData.TrackingMarkers.Split("|");
					Stream stream = SKImage.FromBitmap(CreateTrackingIcon()).Encode().AsStream();
					foreach (string location in markerLocations)
					{
						string[] latlon = location.Split(",");
						if (latlon.Count() >= 2) {
							Pin marker = new Pin
							{
								Icon = BitmapDescriptorFactory.FromStream(stream),
								Position = new Position(double.Parse(latlon[0], CultureInfo.InvariantCulture), double.Parse(latlon[1], CultureInfo.InvariantCulture)),
								Label = "ddd"
							};

							map.Pins.Add(marker);
						}
					}
				}

				if (firstUpdate)
				{
					// move camera to contain all pins
					firstUpdate = false;

					// Degrees of the location range per screen pixel, used to turn pixel padding
					// into degrees: 80 px of latitude, and half the widest pin text for longitude.
					// Example: a 0.01° range on an 800 px map gives 0.0000125°/px, so 80 px adds
					// 0.001° and the span becomes 0.011°.
					double latConstant = Math.Abs(maxLat - minLat) / map.Height;
					double lonConstant = Math.Abs(maxLon - minLon) / map.Width;
					double latConstantD = Math.Abs(maxLat - minLat) + latConstant * 80;
					double longConstantD = Math.Abs(maxLon - minLon) + lonConstant * maxPinWidth / 2;

					map.MoveToRegion(new MapSpan(new Xamarin.Forms.GoogleMaps.Position((minLat + maxLat) / 2, (minLon + maxLon) / 2), latConstantD, longConstantD), true);
				}
			});
		}
				
		protected override bool OnBackButtonPressed()
		{
			OnCloseAbout(null, null);
			
			// Returning true stops the platform's own back handling, so closing goes through
			// OnCloseAbout.
			return true;
		}

		///<summary>Handler of "close" button on Maps page.</summary>
		void OnCloseAbout(object sender, EventArgs e)
		{
			// Sets MainPage.RefreshUI before popping this modal page.
			MainPage.RefreshUI = 2;
            Navigation.PopModalAsync();
		}

		void OnTrackingInfo(object sender, EventArgs e)
		{
			// The button does nothing until tracking info is present; otherwise it opens it in a
			// web view page titled like this page.
			if (MainPage.UserData.TrackingInfo != null)
				Navigation.PushModalAsync(new NavigationPage(new WebViewPage(MainPage.UserData.TrackingInfo, MissingWorkforce.Text, null, 0)));
		}
	}
}
