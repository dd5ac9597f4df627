/*
 * Builds a modal map page that shows every configured location as a pin, a circle around the
 * current punch position and, when a geofence radius is set, a circle around the nearest location.
 * The constructor reads the logo, attendance flags and geofence radius from SetupData. It uses
 * them to decide whether the attendance button and distance message appear and how the message is
 * coloured, then fills the map and centres it. The attendance button closes the page and passes
 * the same punch data to MainPage.GetPunch.
 */
using System;
using System.Globalization;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using XFormsMap = Xamarin.Forms.Maps.Map;
using XFormsPosition = Xamarin.Forms.Maps.Position;
using XFormsCircle = Xamarin.Forms.Maps.Circle;
using XFormsPin = Xamarin.Forms.Maps.Pin;
using XFormsMapSpan = Xamarin.Forms.Maps.MapSpan;
using XFormsDistance = Xamarin.Forms.Maps.Distance;
using XFormsMapElement = Xamarin.Forms.Maps.MapElement;
using XFormsPinType = Xamarin.Forms.Maps.PinType;

namespace com.ralsarix.ralsarix
{
	[XamlFilePath("Map.xaml")]
	public partial class ShowMap : ContentPage
	{
		public ShowMap(MainPage.PunchData punchData, LocationDetail nearestLocation, bool fromMenu, ButtonDetails buttonDetail)
		{
			NavigationPage.SetHasNavigationBar(this, false);
			InitializeComponent();

            // The stored company logo replaces the title image only when the user data asks for it
            // and the query returns bytes; the lambda wraps the same array in a new MemoryStream
            // each time it is called.
            if (MainPage.UserData.SwapLogo)
            {
                byte[] logo = RalsaRixDatabase.ExecuteByteArray("SELECT CompanyLogo FROM [SetupData]");
                if (logo != null)
                {
					TitleLogo.Source = ImageSource.FromStream(() => new System.IO.MemoryStream(logo));
                }
            }    

            MenuBackground.Source = MainPage.GetMenuBackground();

            var locations = RalsaRixDatabase.GetLocations();

            AttendanceFlags flags = (AttendanceFlags)RalsaRixDatabase.ExecuteInt("SELECT MobileAppFlags FROM [SetupData]");

			int? geoFenseInMeters = RalsaRixDatabase.ExecuteInt("SELECT GeoFenseInMeters FROM [SetupData]");

			if (fromMenu)
			{
				MarkAttendance.IsVisible = false;
			}

			// The button is hidden when the distance exceeds the geofence and
			// RestrictOutofGeoFence is set; with no radius or a null distance the lifted
			// comparison is false and visibility stays as set above.
			if (geoFenseInMeters.HasValue)
			{
				if (punchData.nearestLocationDistance > geoFenseInMeters && (flags & AttendanceFlags.RestrictOutofGeoFence) != 0)
				{
					MarkAttendance.IsVisible = false;
				}
			}

			// A distance of exactly 9999999999 gets no distance text, and the "not defined" text
			// appears only when a geofence radius exists.
			if (punchData.nearestLocationDistance == 9999999999)
			{
				if (geoFenseInMeters.HasValue)
				{
					Message.Text = "Location not defined or Location coordinates not setup";
				}
			}
			else
			{
				Message.Text = MainPage.DistanceToString((int)punchData.nearestLocationDistance.Value) + " away from nearest location.";
				if (fromMenu && punchData.geocodeAddress != null)
				{
					Address.Text = punchData.geocodeAddress;
					Address.IsVisible = true;
				}

				// Inside or on the fence the text is green and beyond it red, e.g. 120 m against a
				// 100 m fence is red.
				if (geoFenseInMeters.HasValue)
				{
					if (punchData.nearestLocationDistance <= geoFenseInMeters)
						Message.TextColor = Xamarin.Forms.Color.Green;
					else
						Message.TextColor = Xamarin.Forms.Color.Red;
				}
			}

			Message.IsVisible = true;

			XFormsCircle geoCircle = null;

            foreach (LocationDetail location in locations)
            {
				// Coordinates are read as "latitude,longitude" with the invariant culture, so a
				// dot is the decimal separator.
				var coords = location.locationCoordinates.Split(',');
				var latitude = double.Parse(coords[0], CultureInfo.InvariantCulture);
				var longitude = double.Parse(coords[1], CultureInfo.InvariantCulture);

				// A location at exactly 0,0 gets neither a pin nor a geofence circle.
				if (latitude != 0.0 || longitude != 0.0)
				{
					if (nearestLocation != null && location.locationId == nearestLocation.locationId)
					{
						// The geofence circle is built only for the nearest location and is added
						// to the map after the loop and after the punch circle.
						if (geoFenseInMeters != null)
                        {
							geoCircle = new XFormsCircle
							{
								Center = new XFormsPosition(latitude, longitude),
								Radius = new XFormsDistance(geoFenseInMeters.Value),
								StrokeColor = Xamarin.Forms.Color.FromHex("#8800FF"),
								StrokeWidth = 2,
								FillColor = Xamarin.Forms.Color.FromHex("#66009900")
							};
						}
					}

					map.Pins.Add(new XFormsPin
					{
						Label = location.locationName,
						Position = new XFormsPosition(latitude, longitude),
						Type = XFormsPinType.Place
					});
                }
            }

            if (punchData != null)
            {
				var punchCircle = new XFormsCircle
				{
					Center = new XFormsPosition(punchData.location.Latitude, punchData.location.Longitude),
					Radius = new XFormsDistance(geoFenseInMeters ?? 50),
					StrokeColor = Xamarin.Forms.Color.FromHex("#8800FF"),
					StrokeWidth = 2,
					FillColor = Xamarin.Forms.Color.FromHex("#66000099")
				};
				map.MapElements.Add(punchCircle);

				map.Pins.Add(new XFormsPin
				{
					Label = "Current",
					Position = new XFormsPosition(punchData.location.Latitude, punchData.location.Longitude),
					Type = XFormsPinType.Generic
				});

				// The view radius is twice the nearest distance but at least 500 m, e.g. 300 m
				// gives 600 m and 100 m gives 500 m; a distance of 9999999999 uses 500 m.
				map.MoveToRegion(XFormsMapSpan.FromCenterAndRadius(new XFormsPosition(punchData.location.Latitude, punchData.location.Longitude), XFormsDistance.FromMeters(punchData.nearestLocationDistance == 9999999999 ? 500 : Math.Max(punchData.nearestLocationDistance.Value * 2, 500))));
			}

            if (geoCircle != null)
            {
				map.MapElements.Add(geoCircle);

				// The map is centred on the geofence circle at a one-mile radius only when there
				// is no punch data.
				if (punchData == null)
					map.MoveToRegion(XFormsMapSpan.FromCenterAndRadius(geoCircle.Center, XFormsDistance.FromMiles(1)));
			}

			map.HasZoomEnabled = map.HasScrollEnabled = true;
			// The page is popped first, then MainPage.GetPunch receives the constructor's
			// arguments unchanged.
			MarkAttendance.Clicked += async (object sender, EventArgs e) =>
			{
				await Navigation.PopModalAsync();
				((MainPage)Xamarin.Forms.Application.Current.MainPage).GetPunch(fromMenu, buttonDetail, punchData);
			};
		}

		protected override bool OnBackButtonPressed()
		{
			// Returning true consumes the hardware back press, and the page closes through
			// OnCloseAbout instead.
			OnCloseAbout(null, null);
			return true;
		}

		void OnCloseAbout(object sender, EventArgs e)
		{
			// RefreshUI is set before the pop starts; the pop is not awaited.
			MainPage.RefreshUI = 2;
			Navigation.PopModalAsync();
		}
	}

	public class GeoCoordinate
	{
		public double Latitude;
		public double Longitude;
	}

	/// <summary>
	/// A Google Maps map carrying a MapTracking reference, a different map type from the
	/// Xamarin.Forms.Maps types ShowMap uses.
	/// </summary>
	public class CustomMap : Xamarin.Forms.GoogleMaps.Map
	{
		public MapTracking mapTracking;
	}

	public class CustomPin : Xamarin.Forms.GoogleMaps.Pin
	{
		/// <summary>
		/// Null when the pin has no punch identifier.
		/// </summary>
		public int? PunchId;
	}
}
