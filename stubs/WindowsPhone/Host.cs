// Stand-in of the phone's launcher (host side, not a phone API): points isolated storage and the phone's own files
// at one folder per phone, routes the app's requests to the stub server, starts the app on the UI thread, opens
// its first page and prints a page as text. Used by stubs/Phone (the start) and the tests.
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace Microsoft.Phone.Host
{
    public static class PhoneHost
    {
        public static Dispatcher Dispatcher { get { return Deployment.Current.Dispatcher; } }

        /// <summary>Sets the phone's folder; must run before anything touches isolated storage.</summary>
        public static void Prepare(string phoneFolder)
        {
            Directory.CreateDirectory(phoneFolder);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetFullPath(phoneFolder));
            PhoneNetwork.Route();
        }

        /// <summary>Creates the app and opens the manifest's page, or the given address.</summary>
        public static PhoneApplicationFrame Start(Type appType, string address = null)
        {
            return Dispatcher.Invoke(() =>
            {
                var app = (Application)Activator.CreateInstance(appType);
                var frame = (PhoneApplicationFrame)app.RootVisual;
                PhoneApplicationService.Current.RaiseLaunching();
                frame.Navigate(new Uri(address ?? "/" + ManifestPage(appType), UriKind.Relative));
                return frame;
            });
        }

        static string ManifestPage(Type appType)
        {
            using (var s = appType.Assembly.GetManifestResourceStream("Properties/WMAppManifest.xml"))
            {
                return XDocument.Load(s).Descendants("DefaultTask").First().Attribute("NavigationPage").Value;
            }
        }

        /// <summary>Waits until the UI thread has been quiet for a second: the page's requests have answered.</summary>
        public static bool WaitIdle(double timeoutSeconds = 30)
        {
            return Dispatcher.WaitIdle(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(timeoutSeconds));
        }

        /// <summary>Closes the app as the phone does when the user leaves it.</summary>
        public static void Close()
        {
            Dispatcher.Invoke(() => PhoneApplicationService.Current.RaiseClosing());
        }

        /// <summary>The page as text: its visible texts, list items, system tray and application bar.</summary>
        public static string Print(PhoneApplicationFrame frame)
        {
            return Dispatcher.Invoke(() =>
            {
                var page = (PhoneApplicationPage)frame.Content;
                var sb = new StringBuilder();
                sb.AppendLine("== " + frame.CurrentSource);
                var tray = SystemTray.GetProgressIndicator(page);
                if (tray != null && tray.IsVisible && !string.IsNullOrEmpty(tray.Text)) sb.AppendLine("(" + tray.Text + ")");
                PrintTree(page, sb, 0);
                var bar = page.ApplicationBar;
                if (bar != null && bar.IsVisible)
                {
                    sb.Append("-- ");
                    foreach (ApplicationBarIconButton b in bar.Buttons) sb.Append("[" + b.Text + "] ");
                    foreach (ApplicationBarMenuItem m in bar.MenuItems) sb.Append("<" + m.Text + "> ");
                    sb.AppendLine();
                }
                return sb.ToString();
            });
        }

        static void PrintTree(DependencyObject e, StringBuilder sb, int depth)
        {
            var ui = e as UIElement;
            if (ui != null && (ui.Visibility == Visibility.Collapsed || ui.Opacity == 0)) return;
            string text = null;
            if (e is TextBlock) text = ((TextBlock)e).Text;
            else if (e is TextBox) text = "[" + ((TextBox)e).Text + "]";
            else if (e is CheckBox) text = (((CheckBox)e).IsChecked == true ? "[x] " : "[ ] ") + ((CheckBox)e).Content;
            else if (e is ListPicker) text = ((ListPicker)e).Header + ": " + ((ListPicker)e).SelectedItem;
            else if (e is ContentControl && ((ContentControl)e).Content is string) text = (string)((ContentControl)e).Content;
            else if (e is ListBoxItem || e is PivotItem) depth++;
            if (e is PivotItem && ((Pivot)((FrameworkElement)e).Parent).SelectedItem != ((FrameworkElement)e).DataContext
                && ((Pivot)((FrameworkElement)e).Parent).SelectedItem != e) return;
            if (!string.IsNullOrWhiteSpace(text)) sb.AppendLine(new string(' ', 2 * depth) + text.Replace("\r\n", " "));
            if (e is ListBoxItem && depth > 0) sb.AppendLine(new string(' ', 2 * depth - 2) + "-");
            int n = VisualTreeHelper.GetChildrenCount(e);
            for (int i = 0; i < n; i++) PrintTree(VisualTreeHelper.GetChild(e, i), sb, depth);
        }
    }
}
