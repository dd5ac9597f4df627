/*
 * Shows a page that either loads a URL or renders a string as HTML, depending on whether the
 * string begins with "http". On close it hands a stored integer to MainPage.RefreshUI and pops
 * itself off the modal stack.
 */
using System;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace com.ralsarix.ralsarix {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class WebViewPage : ContentPage {
        static int RefreshUI { get; set; }

        public WebViewPage(string url, string title, string postData, int refreshUI) {
            // The property is static, so every instance shares it and the most recently
            // constructed page's value is the one passed back.
            RefreshUI = refreshUI;
            InitializeComponent();

            var layout = new StackLayout();

            WebView webView;
            if (url.StartsWith("http")) {
                webView = new MyWebview { url = url, WidthRequest = 5000, HeightRequest = 5000, data = postData };

            } else {
                // Here the url argument is treated as HTML markup, and postData is ignored.
                webView = new WebView { 
                    Source = new HtmlWebViewSource {
                        Html = url
                    }, 
                    WidthRequest = 5000, 
                    HeightRequest = 5000
                };
            }

            layout.Children.Add(webView);
            layout.VerticalOptions = LayoutOptions.FillAndExpand;
            layout.HorizontalOptions = LayoutOptions.FillAndExpand;

            // set everything up
            Content = layout;
            Title = title;
        }

        void OnCloseWebView(object sender, EventArgs e) {
            // The value is copied before the pop so MainPage can read it once this page is
            // dismissed.
            MainPage.RefreshUI = RefreshUI;
            Navigation.PopModalAsync();
        }
    }
}
