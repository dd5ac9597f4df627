/*
 * Modal page that sets its label to a fixed text when MainPage's shared attendance response holds
 * a URL validation result, and closes itself when dismissed.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace com.ralsarix.ralsarix
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MySites : ContentPage
    {
        public MySites()
        {
            InitializeComponent();
            // Both levels are checked, so the label keeps its XAML text when either is null.
            if(MainPage.postAttendanceInOutResponse != null && MainPage.postAttendanceInOutResponse.validateURLResponse != null)
            {
                MySitesLabel.Text = "abc";
            }
        }

        void OnCloseMySites(object sender, EventArgs e)
        {
            Navigation.PopModalAsync();
        }
    }
}
