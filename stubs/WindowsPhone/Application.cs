// Stand-in of System.Windows.Application (Current, the phone's theme resources, RootVisual,
// ApplicationLifetimeObjects, LoadComponent, GetResourceStream over the app's embedded resources) and
// System.Windows.Resources.StreamResourceInfo. The theme is the phone's dark theme.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Media;
using System.Windows.Resources;

namespace System.Windows.Resources
{
    public class StreamResourceInfo
    {
        /// <summary>
        /// The content type is dropped; Silverlight's StreamResourceInfo keeps it as ContentType,
        /// which this stub lacks.
        /// </summary>
        public StreamResourceInfo(Stream stream, string contentType) { Stream = stream; }
        public Stream Stream { get; private set; }
    }
}

namespace System.Windows
{
    public class Application
    {
        public Application()
        {
            Current = this;
            Resources = ThemeResources();
            ApplicationLifetimeObjects = new List<object>();
        }

        public static Application Current { get; private set; }
        public ResourceDictionary Resources { get; set; }
        public UIElement RootVisual { get; set; }
        public IList ApplicationLifetimeObjects { get; private set; }

        /// <summary>Builds the XAML file named by the address ("/NewsLive;component/X.xaml") into the component.</summary>
        public static void LoadComponent(object component, Uri resourceLocator)
        {
            Markup.XamlLoader.Load(component, resourceLocator);
        }

        /// <summary>"/image/x.jpg" (a file of the app) or "/Assembly;component/x.xaml"; null when there is none.</summary>
        public static StreamResourceInfo GetResourceStream(Uri uriResource)
        {
            var s = uriResource.OriginalString.TrimStart('/');
            Assembly assembly;
            int c = s.IndexOf(";component/", StringComparison.Ordinal);
            if (c >= 0)
            {
                var name = s.Substring(0, c);
                assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
                s = s.Substring(c + ";component/".Length);
            }
            else assembly = Current.GetType().Assembly;
            // Reads a manifest resource named by the rest of the address, where Silverlight reads
            // the app package's content files or compiled resources.
            var stream = assembly == null ? null : assembly.GetManifestResourceStream(s);
            return stream == null ? null : new StreamResourceInfo(stream, null);
        }

        /// <summary>
        /// A fixed dark theme with these keys only, unlike the phone's, which has many more keys
        /// and follows the user's theme.
        /// </summary>
        static ResourceDictionary ThemeResources()
        {
            var r = new ResourceDictionary();
            r["PhoneLightThemeVisibility"] = Visibility.Collapsed;
            var normal = new FontFamily("Segoe WP");
            var semiLight = new FontFamily("Segoe WP SemiLight");
            r["PhoneFontFamilyNormal"] = normal;
            r["PhoneFontSizeNormal"] = 20.0;
            r["PhoneFontSizeMediumLarge"] = 25.0;
            var foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
            var accent = new SolidColorBrush(Color.FromArgb(255, 0x1B, 0xA1, 0xE2));
            r["PhoneForegroundBrush"] = foreground;
            r["PhoneBackgroundBrush"] = new SolidColorBrush(Color.FromArgb(255, 0, 0, 0));
            r["PhoneAccentBrush"] = accent;
            r["PhoneChromeBrush"] = new SolidColorBrush(Color.FromArgb(255, 0x1F, 0x1F, 0x1F));
            r["PhoneTextNormalStyle"] = TextStyle(normal, 20, foreground);
            r["PhoneTextSubtleStyle"] = TextStyle(normal, 20, new SolidColorBrush(Color.FromArgb(0x99, 255, 255, 255)));
            r["PhoneTextTitle1Style"] = TextStyle(semiLight, 56, foreground);
            r["PhoneTextTitle2Style"] = TextStyle(semiLight, 32, foreground);
            r["PhoneTextLargeStyle"] = TextStyle(semiLight, 32, foreground);
            r["PhoneTextAccentStyle"] = TextStyle(new FontFamily("Segoe WP Semibold"), 20, accent);
            return r;
        }

        static Style TextStyle(FontFamily family, double size, Brush foreground)
        {
            var s = new Style();
            s.Setters.Add(new Setter("FontFamily", family));
            s.Setters.Add(new Setter("FontSize", size));
            s.Setters.Add(new Setter("Foreground", foreground));
            s.Setters.Add(new Setter("Margin", new Thickness(12, 0, 12, 0)));
            return s;
        }
    }
}
