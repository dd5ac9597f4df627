/*
 * A Xamarin.Forms WebView subclass that carries two extra string properties, data and url.
 */
using Xamarin.Forms;

namespace com.ralsarix.ralsarix
{
    public class MyWebview : WebView
    {
        public string data { get; set; }
        public string url { get; set; }
    }
}
