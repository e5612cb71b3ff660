// Stand-in of the phone's launcher (host side, not a phone API): points isolated storage and the phone's own files
// at one folder per phone, routes the app's requests to the stub server, starts the app on the UI thread, opens
// its first page and prints a page as text. Used by stubs/Phone (the start) and the tests.
using System;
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

        /// <summary>Waits until the UI thread and the network have been quiet for a second: the page's requests have answered.</summary>
        public static bool WaitIdle(double timeoutSeconds = 30)
        {
            var quiet = TimeSpan.FromSeconds(1);
            var end = DateTime.Now.AddSeconds(timeoutSeconds);
            while (Dispatcher.WaitIdle(quiet, end - DateTime.Now))
            {
                if (PhoneNetwork.QuietFor(quiet)) return true;
                if (DateTime.Now > end) return false;
                System.Threading.Thread.Sleep(20);
            }
            return false;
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
                PrintTree(page, sb);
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

        static void PrintTree(DependencyObject e, StringBuilder sb)
        {
            if (!Shown(e)) return;
            var pivot = e as Pivot;
            if (pivot != null)
                sb.AppendLine("< " + string.Join(" | ", pivot.Items.Cast<object>().Select((item, i) =>
                {
                    var header = ((PivotItem)pivot.ItemContainerGenerator.ContainerFromIndex(i)).Header;
                    var text = header is DependencyObject ? string.Join(" ", Texts((DependencyObject)header)) : Convert.ToString(header);
                    return i == pivot.SelectedIndex ? "[" + text + "]" : text;
                })) + " >");
            if (e is ListBoxItem)
            {
                var texts = string.Join(" | ", Texts(e));
                if (texts.Length > 0) sb.AppendLine("* " + texts);
                return;
            }
            var own = TextOf(e);
            if (!string.IsNullOrWhiteSpace(own)) sb.AppendLine(own);
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(e); i++) PrintTree(VisualTreeHelper.GetChild(e, i), sb);
        }

        static bool Shown(DependencyObject e)
        {
            var ui = e as UIElement;
            return ui == null || (ui.Visibility == Visibility.Visible && ui.Opacity > 0);
        }

        static string TextOf(DependencyObject e)
        {
            if (e is TextBlock) return ((TextBlock)e).Text;
            if (e is TextBox) return "[" + ((TextBox)e).Text + "]";
            if (e is CheckBox) return (((CheckBox)e).IsChecked == true ? "[x] " : "[ ] ") + ((CheckBox)e).Content;
            if (e is ListPicker) return ((ListPicker)e).Header + ": " + ((ListPicker)e).SelectedItem;
            if (e is ContentControl && ((ContentControl)e).Content is string) return (string)((ContentControl)e).Content;
            return null;
        }

        /// <summary>The shown texts below an element, in tree order.</summary>
        static System.Collections.Generic.IEnumerable<string> Texts(DependencyObject e)
        {
            if (!Shown(e)) yield break;
            var own = TextOf(e);
            if (!string.IsNullOrWhiteSpace(own)) yield return own.Replace("\r\n", " ");
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(e); i++)
                foreach (var t in Texts(VisualTreeHelper.GetChild(e, i))) yield return t;
        }
    }
}
