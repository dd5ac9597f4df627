// Stand-in for Xamarin.Forms (not the real library): the controls the app and its XAML use.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Xamarin.Forms
{
    public class Label : View
    {
        public string Text { get; set; }
        /// <summary>
        /// An unset TextColor here is default(Color), with all four channels 0 (transparent black),
        /// whereas in Xamarin.Forms it is Color.Default, which keeps the platform's own colour; the
        /// same holds for the other Color properties of these controls.
        /// </summary>
        public Color TextColor { get; set; }
        public double FontSize { get; set; } = 16;
        public FontAttributes FontAttributes { get; set; }
        public string FontFamily { get; set; }
        public TextAlignment HorizontalTextAlignment { get; set; }
        public TextAlignment VerticalTextAlignment { get; set; }
        public TextType TextType { get; set; }
        internal override string ScreenText => Text;
    }

    public class Button : View
    {
        public string Text { get; set; }
        public Color TextColor { get; set; }
        public double FontSize { get; set; } = 16;
        public Thickness Padding { get; set; }
        public event EventHandler Clicked;
        internal void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
        internal override string ScreenText => "[" + Text + "]";
    }

    public abstract class InputView : View
    {
        string text;
        public string Text
        {
            get => text;
            set
            {
                string old = text;
                text = value;
                if (old != value) TextChanged?.Invoke(this, new TextChangedEventArgs(old, value));
            }
        }
        public string Placeholder { get; set; }
        public int MaxLength { get; set; } = int.MaxValue;
        public Keyboard Keyboard { get; set; }
        public double FontSize { get; set; } = 16;
        public Color TextColor { get; set; }
        public event EventHandler<TextChangedEventArgs> TextChanged;

        internal override string ScreenText => string.IsNullOrEmpty(Text) ? "_" + Placeholder + "_" : "\"" + Text + "\"";
        internal override bool ScreenType(string value)
        {
            Text = value.Length > MaxLength ? value.Substring(0, MaxLength) : value;
            return true;
        }
    }

    public class Editor : InputView { }

    public class Entry : InputView { }

    public class Image : View
    {
        public ImageSource Source { get; set; }
        public Aspect Aspect { get; set; }
    }

    public class DatePicker : View
    {
        DateTime date = DateTime.Today;
        public DateTime Date
        {
            get => date;
            set
            {
                DateTime old = date;
                date = value;
                if (old != value) DateSelected?.Invoke(this, new DateChangedEventArgs(old, value));
            }
        }
        public double FontSize { get; set; } = 16;
        public event EventHandler<DateChangedEventArgs> DateSelected;

        internal override string ScreenText => Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        internal override bool ScreenType(string value)
        {
            Date = DateTime.ParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture);
            return true;
        }
    }

    public class CheckBox : View
    {
        bool isChecked;
        public bool IsChecked
        {
            get => isChecked;
            set { if (isChecked == value) return; isChecked = value; CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(value)); }
        }
        public Color Color { get; set; }
        public event EventHandler<CheckedChangedEventArgs> CheckedChanged;
        internal override string ScreenText => IsChecked ? "[x]" : "[ ]";
    }

    public class RadioButton : View
    {
        bool isChecked;
        public object Content { get; set; }
        public string GroupName { get; set; }
        public double FontSize { get; set; } = 16;
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked == value) return;
                isChecked = value;
                if (value && Parent is Layout<View> group)
                    foreach (RadioButton other in group.Children.OfType<RadioButton>().Where(r => r != this && r.GroupName == GroupName))
                        other.IsChecked = false;
                CheckedChanged?.Invoke(this, new CheckedChangedEventArgs(value));
            }
        }
        public event EventHandler<CheckedChangedEventArgs> CheckedChanged;
        internal override string ScreenText => (IsChecked ? "(o) " : "( ) ") + Content;
    }

    public class WebViewSource { }

    public class HtmlWebViewSource : WebViewSource
    {
        public string Html { get; set; }
        public override string ToString() => Html;
    }

    public class WebView : View
    {
        public WebViewSource Source { get; set; }

        // The platform renderer of a custom web view loads the url its subclass holds.
        internal override string ScreenText =>
            Source?.ToString() ?? GetType().GetProperty("url")?.GetValue(this) as string;
    }

    public class MenuItem : Element
    {
        public string Text { get; set; }
        public event EventHandler Clicked;
        internal void SendClicked() => Clicked?.Invoke(this, EventArgs.Empty);
        internal override string ScreenText => Text;
    }

    public class ToolbarItem : MenuItem
    {
        public ImageSource IconImageSource { get; set; }
    }
}
