// Stand-in for Xamarin.Forms (not the real library): the value types, enums and image sources the app uses.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace Xamarin.Forms
{
    public struct Color : IEquatable<Color>
    {
        public double R { get; }
        public double G { get; }
        public double B { get; }
        public double A { get; }

        public Color(double r, double g, double b) : this(r, g, b, 1) { }
        public Color(double r, double g, double b, double a)
        {
            R = Math.Clamp(r, 0, 1); G = Math.Clamp(g, 0, 1); B = Math.Clamp(b, 0, 1); A = Math.Clamp(a, 0, 1);
        }

        public static Color FromRgb(int r, int g, int b) => new Color(r / 255.0, g / 255.0, b / 255.0);

        // "#RGB", "#ARGB", "#RRGGBB" or "#AARRGGBB"
        public static Color FromHex(string hex)
        {
            // A string with no hex digits throws FormatException from uint.Parse here, whereas
            // Xamarin.Forms returns Color.Default for a string shorter than three characters.
            string h = hex.TrimStart('#');
            if (h.Length <= 4) h = string.Concat(Array.ConvertAll(h.ToCharArray(), c => new string(c, 2)));
            uint v = uint.Parse(h, NumberStyles.HexNumber);
            double a = h.Length == 8 ? (v >> 24) / 255.0 : 1;
            return new Color(((v >> 16) & 255) / 255.0, ((v >> 8) & 255) / 255.0, (v & 255) / 255.0, a);
        }

        public string ToHex() => string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", (int)(A * 255), (int)(R * 255), (int)(G * 255), (int)(B * 255));

        public static implicit operator Color(System.Drawing.Color c) => new Color(c.R / 255.0, c.G / 255.0, c.B / 255.0, c.A / 255.0);

        public static readonly Color White = FromHex("#FFFFFF");
        public static readonly Color Black = FromHex("#000000");
        public static readonly Color Red = FromHex("#FF0000");
        public static readonly Color Green = FromHex("#008000");
        public static readonly Color Gray = FromHex("#808080");
        public static readonly Color LightGray = FromHex("#D3D3D3");
        public static readonly Color Transparent = new Color(1, 1, 1, 0);
        public static readonly Color PowderBlue = FromHex("#B0E0E6");
        public static readonly Color LightSkyBlue = FromHex("#87CEFA");

        public bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
        public override bool Equals(object obj) => obj is Color c && Equals(c);
        public override int GetHashCode() => HashCode.Combine(R, G, B, A);
        public static bool operator ==(Color a, Color b) => a.Equals(b);
        public static bool operator !=(Color a, Color b) => !a.Equals(b);
    }

    public struct Thickness
    {
        public double Left, Top, Right, Bottom;
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double horizontal, double vertical) : this(horizontal, vertical, horizontal, vertical) { }
        public Thickness(double left, double top, double right, double bottom) { Left = left; Top = top; Right = right; Bottom = bottom; }
        public static implicit operator Thickness(double uniform) => new Thickness(uniform);
    }

    public struct LayoutOptions
    {
        /// <summary>
        /// All eight options are the same default value, so none can be told apart, whereas
        /// Xamarin.Forms gives each its own alignment and expand flag.
        /// </summary>
        public static readonly LayoutOptions Start = new LayoutOptions();
        public static readonly LayoutOptions Center = new LayoutOptions();
        public static readonly LayoutOptions End = new LayoutOptions();
        public static readonly LayoutOptions Fill = new LayoutOptions();
        public static readonly LayoutOptions StartAndExpand = new LayoutOptions();
        public static readonly LayoutOptions CenterAndExpand = new LayoutOptions();
        public static readonly LayoutOptions EndAndExpand = new LayoutOptions();
        public static readonly LayoutOptions FillAndExpand = new LayoutOptions();
    }

    [Flags] public enum FontAttributes { None = 0, Bold = 1, Italic = 2 }
    public enum TextAlignment { Start, Center, End }
    public enum StackOrientation { Vertical, Horizontal }
    public enum Aspect { AspectFit, AspectFill, Fill }
    public enum TextType { Text, Html }

    public class Keyboard
    {
        public static readonly Keyboard Default = new Keyboard();
        public static readonly Keyboard Numeric = new Keyboard();
        public static readonly Keyboard Telephone = new Keyboard();
        public static readonly Keyboard Url = new Keyboard();
    }

    public class FontSizeConverter
    {
        public object ConvertFromInvariantString(string value)
        {
            if (double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out double size))
                return size;
            // Named sizes get fixed numbers here, whereas Xamarin.Forms takes them from the
            // platform through Device.GetNamedSize.
            switch (value)
            {
                case "Micro": return 10.0;
                case "Small": return 14.0;
                case "Default": case "Body": return 16.0;
                case "Medium": return 17.0;
                case "Subtitle": return 20.0;
                case "Large": return 22.0;
                case "Title": return 24.0;
                default: throw new FormatException("Unknown font size " + value);
            }
        }
    }

    public abstract class ImageSource
    {
        public static ImageSource FromFile(string file) => new FileImageSource { File = file };
        /// <summary>
        /// Only a name is kept and the assembly is ignored; no image is loaded, unlike
        /// Xamarin.Forms, which reads the embedded resource.
        /// </summary>
        public static ImageSource FromResource(string resource, Assembly sourceAssembly = null) => new StreamImageSource { Name = "resource " + resource };
        /// <summary>
        /// The stream delegate is never called, whereas Xamarin.Forms keeps it and calls it to load
        /// the image.
        /// </summary>
        public static ImageSource FromStream(Func<Stream> stream) => new StreamImageSource { Name = "stream" };
        /// <summary>
        /// A uri gives a StreamImageSource named after it, where Xamarin.Forms returns a
        /// UriImageSource that downloads the image.
        /// </summary>
        public static ImageSource FromUri(Uri uri) => new StreamImageSource { Name = uri.ToString() };
    }

    public class FileImageSource : ImageSource
    {
        public string File { get; set; }
        public override string ToString() => File;
    }

    public class StreamImageSource : ImageSource
    {
        internal string Name;
        public override string ToString() => Name;
    }

    public class FontImageSource : ImageSource
    {
        public string FontFamily { get; set; }
        public double Size { get; set; }
        public string Glyph { get; set; }
        public override string ToString() => Glyph;
    }

    public class TextChangedEventArgs : EventArgs
    {
        public TextChangedEventArgs(string oldTextValue, string newTextValue) { OldTextValue = oldTextValue; NewTextValue = newTextValue; }
        public string OldTextValue { get; }
        public string NewTextValue { get; }
    }

    public class CheckedChangedEventArgs : EventArgs
    {
        public CheckedChangedEventArgs(bool value) { Value = value; }
        public bool Value { get; }
    }

    public class DateChangedEventArgs : EventArgs
    {
        public DateChangedEventArgs(DateTime oldDate, DateTime newDate) { OldDate = oldDate; NewDate = newDate; }
        public DateTime OldDate { get; }
        public DateTime NewDate { get; }
    }
}
