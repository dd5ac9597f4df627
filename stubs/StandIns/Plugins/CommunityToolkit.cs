// Stand-in for Xamarin.CommunityToolkit (not the real library): XCT.Init, the TouchEffect whose Completed the phone
// raises when the user taps the view carrying it, and GetChildren.
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;

namespace Xamarin.CommunityToolkit.Helpers
{
    public static class XCT
    {
        /// <summary>Nothing to set up: the toolkit's renderers are not needed here.</summary>
        public static void Init() { }
    }
}

namespace Xamarin.CommunityToolkit.UI.Views
{
    public class TouchEffect : RoutingEffect
    {
        public TouchEffect() : base("Xamarin.CommunityToolkit.TouchEffect") { }

        public event EventHandler Completed;

        /// <summary>The phone user tapped the view carrying this effect.</summary>
        internal void SendCompleted(Element view) => Completed?.Invoke(view, EventArgs.Empty);
    }
}

namespace Xamarin.CommunityToolkit.Extensions
{
    public static class ElementExtensions
    {
        /// <summary>The element's direct child views: a ContentView's (or Frame's) Content, a layout's Children.</summary>
        public static IReadOnlyList<Element> GetChildren(this Element element)
        {
            switch (element)
            {
                case ContentView contentView:
                    return contentView.Content == null ? new Element[0] : new Element[] { contentView.Content };
                case Layout<View> layout:
                    return layout.Children.Cast<Element>().ToList();
                default:
                    return new Element[0];
            }
        }
    }
}
