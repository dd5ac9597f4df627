// Stand-in for Xamarin.Forms' XAML support (not the real library): the attributes the app uses and a loader that builds
// a page from its embedded .xaml (found by x:Class): elements by xmlns, attribute values converted to the property's
// type, property elements, content properties, markup extensions, x:Name and events bound to the page's handlers.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Xamarin.Forms
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; }
    }
}

namespace Xamarin.Forms.Xaml
{
    public enum XamlCompilationOptions { Skip = 1, Compile = 2 }

    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Assembly | AttributeTargets.Module)]
    public sealed class XamlCompilationAttribute : Attribute
    {
        /// <summary>
        /// The options argument is not kept anywhere, whereas Xamarin.Forms stores it in the
        /// attribute's XamlCompilationOptions property; nothing is compiled here either way.
        /// </summary>
        public XamlCompilationAttribute(XamlCompilationOptions xamlCompilationOptions) { }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class XamlFilePathAttribute : Attribute
    {
        public XamlFilePathAttribute(string filePath) { }
    }

    public interface IMarkupExtension
    {
        object ProvideValue(IServiceProvider serviceProvider);
    }

    public static class Extensions
    {
        static readonly XNamespace X = "http://schemas.microsoft.com/winfx/2009/xaml";
        static readonly Dictionary<string, string[]> xmlnsNamespaces = new Dictionary<string, string[]>
        {
            ["http://xamarin.com/schemas/2014/forms"] = new[] { "Xamarin.Forms" },
            ["http://xamarin.com/schemas/2020/toolkit"] = new[] { "Xamarin.CommunityToolkit.UI.Views" },
        };

        public static TXaml LoadFromXaml<TXaml>(this TXaml view, Type callingType)
        {
            XElement root = FindXaml(callingType);
            new Builder(view).Apply(view, root);
            return view;
        }

        /// <summary>
        /// Reads every embedded .xaml resource until one has an x:Class equal to the type's full
        /// name, and throws if none does. Xamarin.Forms instead finds the resource through its
        /// XamlResourceId attribute.
        /// </summary>
        static XElement FindXaml(Type type)
        {
            foreach (string name in type.Assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml")))
            {
                using Stream stream = type.Assembly.GetManifestResourceStream(name);
                XElement root = XDocument.Load(stream).Root;
                if ((string)root.Attribute(X + "Class") == type.FullName)
                    return root;
            }
            throw new InvalidOperationException("No embedded XAML has x:Class=\"" + type.FullName + "\"");
        }

        sealed class Builder
        {
            readonly object root;
            readonly Dictionary<string, object> names = new Dictionary<string, object>();

            public Builder(object root)
            {
                this.root = root;
                if (root is Element element) element.NameScope = names;
            }

            public void Apply(object target, XElement element)
            {
                foreach (XAttribute attribute in element.Attributes())
                {
                    if (attribute.IsNamespaceDeclaration) continue;
                    if (attribute.Name == X + "Name")
                    {
                        names[attribute.Value] = target;
                        if (target is Element named) named.StyleId = attribute.Value;
                        continue;
                    }
                    // x:Class, platform-specific (ios:Page.UseSafeArea) and attached properties are not applied
                    if (attribute.Name.Namespace != XNamespace.None || attribute.Name.LocalName.Contains('.')) continue;
                    SetMember(target, attribute.Name.LocalName, attribute.Value, element);
                }
                foreach (XElement child in element.Elements())
                {
                    string localName = child.Name.LocalName;
                    if (localName.Contains('.'))
                    {
                        PropertyInfo property = Property(target, localName.Substring(localName.IndexOf('.') + 1));
                        object[] values = child.Elements().Select(Create).ToArray();
                        if (property.GetValue(target) is IList list && !property.CanWrite)
                            foreach (object value in values) list.Add(value);
                        else
                            property.SetValue(target, values.Single());
                    }
                    else
                    {
                        AddContent(target, Create(child));
                    }
                }
            }

            object Create(XElement element)
            {
                object created = Activator.CreateInstance(ResolveType(element.Name.NamespaceName, element.Name.LocalName));
                Apply(created, element);
                return created;
            }

            static void AddContent(object target, object content)
            {
                string name = target.GetType().GetCustomAttribute<ContentPropertyAttribute>(true)?.Name
                    ?? throw new InvalidOperationException(target.GetType().Name + " takes no content");
                PropertyInfo property = Property(target, name);
                if (property.GetValue(target) is IList list && !property.CanWrite)
                    list.Add(content);
                else
                    property.SetValue(target, content);
            }

            void SetMember(object target, string name, string value, XElement element)
            {
                EventInfo eventInfo = target.GetType().GetEvent(name);
                if (eventInfo != null)
                {
                    MethodInfo handler = root.GetType().GetMethod(value, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                        ?? throw new InvalidOperationException(root.GetType().Name + " has no handler " + value);
                    eventInfo.AddEventHandler(target, Delegate.CreateDelegate(eventInfo.EventHandlerType, root, handler));
                    return;
                }
                PropertyInfo property = Property(target, name);
                property.SetValue(target, Convert(value, property.PropertyType, element));
            }

            static PropertyInfo Property(object target, string name)
                => target.GetType().GetProperty(name) ?? throw new InvalidOperationException(target.GetType().Name + " has no property " + name);

            /// <summary>
            /// Picks the conversion from a fixed list of cases by target type: markup, string,
            /// enum, a number or named font size, #hex Color, Thickness, a static member, then
            /// ChangeType. Xamarin.Forms instead uses the TypeConverter declared for the property
            /// or its type.
            /// </summary>
            object Convert(string value, Type type, XElement element)
            {
                // A value that begins with {} is passed on with the {} still in it, whereas
                // Xamarin.Forms drops that escape and keeps the rest as literal text.
                if (value.StartsWith("{") && !value.StartsWith("{}"))
                    return ProvideMarkup(value.Substring(1, value.Length - 2).Trim(), element);
                type = Nullable.GetUnderlyingType(type) ?? type;
                if (type == typeof(string) || type == typeof(object)) return value;
                if (type.IsEnum) return Enum.Parse(type, value, true);
                if (type == typeof(double) && !double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
                    return new FontSizeConverter().ConvertFromInvariantString(value);
                if (type == typeof(Color) && value.StartsWith("#")) return Color.FromHex(value);
                if (type == typeof(Thickness))
                {
                    double[] p = value.Split(',').Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    return p.Length == 1 ? new Thickness(p[0]) : p.Length == 2 ? new Thickness(p[0], p[1]) : new Thickness(p[0], p[1], p[2], p[3]);
                }
                MemberInfo named = type.GetMember(value, BindingFlags.Public | BindingFlags.Static).FirstOrDefault();
                if (named is FieldInfo field) return field.GetValue(null);
                if (named is PropertyInfo property) return property.GetValue(null);
                return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }

            // {prefix:Name value} or {prefix:Name Property=value, ...}
            object ProvideMarkup(string markup, XElement element)
            {
                int space = markup.IndexOf(' ');
                string typeName = space == -1 ? markup : markup.Substring(0, space);
                string arguments = space == -1 ? "" : markup.Substring(space + 1).Trim();
                string prefix = typeName.Contains(':') ? typeName.Substring(0, typeName.IndexOf(':')) : "";
                string localName = typeName.Substring(typeName.IndexOf(':') + 1);
                string xmlns = element.GetNamespaceOfPrefix(prefix == "" ? null : prefix)?.NamespaceName ?? element.GetDefaultNamespace().NamespaceName;
                object extension = Activator.CreateInstance(ResolveType(xmlns, localName + "Extension"));
                foreach (string argument in arguments.Split(',').Select(a => a.Trim()).Where(a => a != ""))
                {
                    int equals = argument.IndexOf('=');
                    if (equals == -1)
                        AddContent(extension, argument);
                    else
                        SetMember(extension, argument.Substring(0, equals).Trim(), argument.Substring(equals + 1).Trim(), element);
                }
                // The extension gets a null service provider here, whereas the Xamarin.Forms
                // loader passes one that supplies the target object, its property and the name
                // scope.
                return ((IMarkupExtension)extension).ProvideValue(null);
            }

            static Type ResolveType(string xmlns, string name)
            {
                string[] clrNamespaces = xmlnsNamespaces.TryGetValue(xmlns, out var mapped) ? mapped
                    : xmlns.StartsWith("clr-namespace:") ? new[] { xmlns.Substring("clr-namespace:".Length).Split(';')[0] }
                    : throw new InvalidOperationException("Unknown xmlns " + xmlns);
                foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                    foreach (string clrNamespace in clrNamespaces)
                    {
                        Type type = assembly.GetType(clrNamespace + "." + name);
                        if (type != null) return type;
                    }
                throw new InvalidOperationException("No type " + name + " in " + xmlns);
            }
        }
    }
}

namespace Xamarin.Forms.PlatformConfiguration
{
    /// <summary>The Android platform, for platform-specific settings (none is applied here).</summary>
    public sealed class Android { }
}
