/*
 * Shows a modal map with a pin for each stored location that has coordinates, a geofence circle
 * around the first such location, and a pin for the current position. Under a lock on the shared
 * SQLite connection, the constructor reads the locations and the geofence radius, then closes that
 * connection in a finally block. The attendance button closes this page and hands off to the app's
 * MainPage. MainPage gets the remarks through its static field, fetches the location, and then
 * either uploads attendance or shows an error.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.GoogleMaps;
using SQLite;

namespace com.ralsarix.ralsarix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Map : ContentPage
    {
        /// <summary>
        /// Holds the remarks passed in; the click handler reads the captured constructor parameter,
        /// not this field.
        /// </summary>
        private string workPunchRemarks;

        /// <summary>
        /// nearestLocationDistance is in meters; the value 9999999999 means no nearest location
        /// could be worked out.
        /// </summary>
        public Map(Location location, MainPage.EmployeeLocation nearestLocation, double nearestLocationDistance, bool fromMenu, string workPunchRemarks)
        {
            SQLiteConnection db = RalsaRixDatabase.GetDataBase();
            // The lock covers the whole build, and the finally block closes the connection before
            // the lock is released.
            lock (db)
            {

                try
                {

                    this.workPunchRemarks = workPunchRemarks;
                    InitializeComponent();

                    var locations = RalsaRixDatabase.GetLocations(db);

                    // When opened from the menu, the attendance button is hidden and the message
                    // text is not set.
                    if (fromMenu)
                    {
                        MarkAttendance.IsVisible = false;
                    }
                    else if (nearestLocationDistance == 9999999999d)
                    {
                        Message.Text = "Location not defined or Location coordinates not setup";
                    }
                    else
                    {
                        // "N0" rounds to whole meters, so 1234.5 shows as "1,235" in an en-US
                        // culture.
                        Message.Text = nearestLocationDistance.ToString("N0") + " meters away from Nearest Location";
                    }

                    Circle circle = null;
                    // A null radius means no geofence circle is drawn.
                    int? geoFenseInMeters = RalsaRixDatabase.ExecuteInt(db, "SELECT GeoFenseInMeters FROM [SetupData]");

                    foreach (var loc in locations)
                    {
                        // A location with both coordinates at 0 counts as not set up and gets no
                        // pin.
                        if (loc.Latitude != 0 || loc.Longitude != 0)
                        {

                            // Only the first location with coordinates gets the circle; later ones
                            // get pins only.
                            if (circle == null && geoFenseInMeters != null)
                            {
                                circle = new Circle
                                {
                                    Center = new Position(loc.Latitude, loc.Longitude),
                                    Radius = new Distance(geoFenseInMeters.Value),
                                    StrokeColor = Xamarin.Forms.Color.FromHex("#8800FF00"),
                                    StrokeWidth = 2.0f,
                                    FillColor = Xamarin.Forms.Color.FromHex("#88C0FFCB"),
                                };
                            }

                            map.Pins.Add(new Pin { Label = loc.LocationName, Position = new Position(loc.Latitude, loc.Longitude), Type = PinType.Place });
                        }
                    }

                    if (location != null)
                    {
                        map.Pins.Add(new Pin
                        {
                            Label = "Current",
                            Position = new Position(location.Latitude, location.Longitude),
                            Type = PinType.Generic,
                            Icon = BitmapDescriptorFactory.FromBundle("markerCircle")
                        });

                        // The zoom radius is twice the nearest distance, with a floor of 500 m.
                        // For example, 180 m gives 500 m and 400 m gives 800 m, and the 9999999999
                        // value gives 500 m.
                        map.MoveToRegion(MapSpan.FromCenterAndRadius(new Position(location.Latitude, location.Longitude), Distance.FromMeters(nearestLocationDistance == 9999999999d ? 500 : Math.Max(nearestLocationDistance * 2, 500))));
                    }

                    if (circle != null)
                    {
                        map.Circles.Add(circle);
                        if (location == null)
                        {
                            // With no current position, the view centers on the geofence instead,
                            // at a one-mile radius.
                            map.MoveToRegion(MapSpan.FromCenterAndRadius(circle.Center, Distance.FromMiles(1)));
                        }
                    }

                    // The modal is closed first; the cast then requires the app's main page to be
                    // a MainPage.
                    MarkAttendance.Clicked += async (sender, e) =>
                    {
                        await Navigation.PopModalAsync();
                        // The remarks must be set on MainPage before the location call, which
                        // reads them from there.
                        MainPage.workPunchRemarks = workPunchRemarks;
                        var mainPage = (MainPage)Application.Current.MainPage;
                        // A null result means success, and only then is attendance uploaded.
                        var errorMessage = await mainPage.GetLastLocationButtonOnClick(null, location, false);
                        workPunchRemarks = null;
                        if (errorMessage != null)
                        {
                            mainPage.SetMessage(MainPage.GetUserErrorMessage(errorMessage), Color.Red);
                        }
                        else
                        {
                            await MainPage.UploadAttendance(mainPage);
                        }
                    };
                }
                finally
                {
                    // The connection is closed even if building the page throws.
                    db.Close();
                    db = null;
                }
            }
        }

        /// <summary>
        /// Dismisses this modal page without waiting for the pop to finish.
        /// </summary>
        void OnCloseAbout(Object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }
    }
}
