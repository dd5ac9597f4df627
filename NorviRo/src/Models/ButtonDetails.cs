/*
 * Data for one menu button: its texts and logo, the link it opens, when that expires, and two
 * switches for opening it in a web view and refreshing the UI after closing.
 */
using System;

namespace com.ralsarix.ralsarix
{
    public class ButtonDetails
    {
        public int Id { get; set; }
        public string ButtonName { get; set; }
        public string ButtonHelp { get; set; }
        public string ButtonLogo { get; set; }
        public string ButtonUrl { get; set; }
        public DateTime ButtonExpiry { get; set; }
        public string ButtonError { get; set; }
        public string ButtonGroup { get; set; }
        public bool UseWebView { get; set; }
        public bool RefreshUIOnClose { get; set; }
    }
}
