// Stand-in for Xamarin.Forms (not the real library): plain view objects with the properties, events and methods
// the app calls. The phone stand-in (stubs/StandIns/Phone) reads them through the internal Screen* members.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Xamarin.Forms
{
    public sealed class BindableProperty
    {
        public string PropertyName { get; private set; }
        public object DefaultValue { get; private set; }

        /// <summary>
        /// The return and declaring types are dropped here, so SetValue stores any object under the
        /// property, whereas Xamarin.Forms keeps them and throws ArgumentException for a value that
        /// does not convert to the return type.
        /// </summary>
        public static BindableProperty CreateAttached(string propertyName, Type returnType, Type declaringType, object defaultValue)
            => new BindableProperty { PropertyName = propertyName, DefaultValue = defaultValue };
    }

    public class BindableObject
    {
        readonly Dictionary<BindableProperty, object> values = new Dictionary<BindableProperty, object>();

        public object GetValue(BindableProperty property) => values.TryGetValue(property, out var value) ? value : property.DefaultValue;
        public void SetValue(BindableProperty property, object value) => values[property] = value;
    }

    public class Element : BindableObject
    {
        public string StyleId { get; set; }
        public string AutomationId { get; set; }
        public Element Parent { get; internal set; }
        public IList<Effect> Effects { get; } = new List<Effect>();

        // x:Name scope of a page built from XAML
        internal Dictionary<string, object> NameScope;

        internal virtual IEnumerable<Element> ScreenChildren => Enumerable.Empty<Element>();
        internal virtual string ScreenText => null;
        internal virtual IEnumerable<string> ScreenLines => Enumerable.Empty<string>();
        internal virtual bool ScreenType(string text) => false;
    }

    public static class NameScopeExtensions
    {
        public static T FindByName<T>(this Element element, string name)
        {
            for (Element e = element; e != null; e = e.Parent)
                if (e.NameScope != null && e.NameScope.TryGetValue(name, out var found))
                    return (T)found;
            return default;
        }
    }

    public class VisualElement : Element
    {
        public bool IsVisible { get; set; } = true;
        public bool IsEnabled { get; set; } = true;
        public Color BackgroundColor { get; set; }
        public double Opacity { get; set; } = 1;
        public double HeightRequest { get; set; } = -1;
        public double WidthRequest { get; set; } = -1;
        public double MinimumHeightRequest { get; set; } = -1;
        public double MinimumWidthRequest { get; set; } = -1;
        /// <summary>
        /// Width and Height start at a fixed 360 by 640 and no layout changes them, whereas in
        /// Xamarin.Forms they stay -1 until the element is laid out.
        /// </summary>
        public double Width { get; internal set; } = 360;
        public double Height { get; internal set; } = 640;

        /// <summary>
        /// No focus moves here and the result only reflects IsVisible and IsEnabled, where
        /// Xamarin.Forms asks the platform renderer to focus the element.
        /// </summary>
        public bool Focus() => IsVisible && IsEnabled;
    }

    public class View : VisualElement
    {
        public Thickness Margin { get; set; }
        public LayoutOptions HorizontalOptions { get; set; }
        public LayoutOptions VerticalOptions { get; set; }
        public IList<IGestureRecognizer> GestureRecognizers { get; } = new List<IGestureRecognizer>();
    }

    public interface IGestureRecognizer { }

    public class TapGestureRecognizer : IGestureRecognizer
    {
        public event EventHandler Tapped;
        internal void SendTapped(View view) => Tapped?.Invoke(view, EventArgs.Empty);
    }

    public class Effect { }

    public class RoutingEffect : Effect
    {
        /// <summary>
        /// The effect id is ignored, unlike Xamarin.Forms, which resolves the platform effect
        /// registered under it.
        /// </summary>
        protected RoutingEffect(string effectId) { }
    }

    /// <summary>A child list that keeps each child's Parent.</summary>
    public class ElementCollection<T> : Collection<T> where T : Element
    {
        readonly Element owner;
        public ElementCollection(Element owner) { this.owner = owner; }
        /// <summary>
        /// Removing or clearing children leaves their Parent set here, whereas a Xamarin.Forms
        /// layout sets a removed child's Parent to null.
        /// </summary>
        protected override void InsertItem(int index, T item) { item.Parent = owner; base.InsertItem(index, item); }
        protected override void SetItem(int index, T item) { item.Parent = owner; base.SetItem(index, item); }
    }

    public abstract class Layout : View
    {
        public Thickness Padding { get; set; }
    }

    [ContentProperty("Children")]
    public abstract class Layout<T> : Layout where T : View
    {
        protected Layout() { Children = new ElementCollection<T>(this); }
        public IList<T> Children { get; }
        internal override IEnumerable<Element> ScreenChildren => Children.ToList();
    }

    public class StackLayout : Layout<View>
    {
        public StackOrientation Orientation { get; set; }
        public double Spacing { get; set; } = 6;
    }

    public class Grid : Layout<View> { }

    [ContentProperty("Content")]
    public class ContentView : Layout
    {
        View content;
        public View Content { get => content; set { content = value; if (value != null) value.Parent = this; } }
        internal override IEnumerable<Element> ScreenChildren => content == null ? Enumerable.Empty<Element>() : new Element[] { content };
    }

    public class Frame : ContentView
    {
        public bool HasShadow { get; set; } = true;
        public float CornerRadius { get; set; } = -1;
    }

    public class ScrollView : ContentView { }
}

namespace Xamarin.Forms.Internals
{
    public static class EnumerableExtensions
    {
        public static int IndexOf<T>(this IEnumerable<T> enumerable, Func<T, bool> predicate)
        {
            int i = 0;
            foreach (T item in enumerable)
            {
                if (predicate(item)) return i;
                i++;
            }
            return -1;
        }
    }
}
