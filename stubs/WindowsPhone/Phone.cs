// Stand-in of the phone's pages and navigation: System.Windows.Controls.Page/Frame, System.Windows.Navigation
// (NavigationService, NavigationContext, JournalEntry, the WebBrowser's LoadCompleted args), Microsoft.Phone.Controls
// (PhoneApplicationPage with orientation and the back key, PhoneApplicationFrame) and Microsoft.Phone.Shell
// (ApplicationBar with its buttons and menu items, SystemTray, ProgressIndicator). The Simulate* members
// are the host's side: what the user's finger, back key and turning the phone do.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace System.Windows.Navigation
{
    /// <summary>
    /// The phone's NavigationEventArgs carries the Uri and Content of the navigation; this one is
    /// empty, so LoadCompleted handlers get no address from it.
    /// </summary>
    public class NavigationEventArgs : EventArgs { }

    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);

    public sealed class JournalEntry
    {
        internal JournalEntry(Uri source, Page page)
        {
            Source = source;
            Page = page;
        }
        public Uri Source { get; private set; }
        internal Page Page { get; private set; }
    }

    public sealed class NavigationContext
    {
        internal NavigationContext(IDictionary<string, string> query) { QueryString = query; }
        public IDictionary<string, string> QueryString { get; private set; }
    }

    /// <summary>
    /// The phone's NavigationService also has CanGoBack, CurrentSource, BackStack and navigation
    /// events; this one only hands three calls to its frame.
    /// </summary>
    public sealed class NavigationService
    {
        readonly Frame _frame;
        internal NavigationService(Frame frame) { _frame = frame; }
        public bool Navigate(Uri source) { return _frame.Navigate(source); }
        public void GoBack() { _frame.GoBack(); }
        public JournalEntry RemoveBackEntry() { return _frame.RemoveBackEntry(); }
    }
}

namespace System.Windows.Controls
{
    /// <summary>
    /// The phone's Page also has the virtual OnNavigatedTo and OnNavigatedFrom; this one has
    /// neither, so no page hook runs when the frame shows or leaves a page.
    /// </summary>
    public class Page : UserControl
    {
        public NavigationService NavigationService { get; internal set; }
        public NavigationContext NavigationContext { get; internal set; }
    }

    /// <summary>
    /// Shows one page. Navigate("/X.xaml?a=1") runs on the UI thread after the caller's turn: it reads the
    /// app's resource X.xaml, creates its x:Class, fills NavigationContext and shows it (the page left keeps
    /// its place on the back stack; GoBack shows it again). The frame itself is always shown, 480 x 800.
    /// </summary>
    public class Frame : ContentControl
    {
        readonly List<JournalEntry> _backStack = new List<JournalEntry>();
        readonly NavigationService _service;

        public Frame()
        {
            _service = new NavigationService(this);
            IsLive = true;
        }

        public Uri CurrentSource { get; private set; }
        public bool CanGoBack { get { return _backStack.Count > 0; } }

        internal override double ParentSize(bool width)
        {
            var page = Content as Microsoft.Phone.Controls.PhoneApplicationPage;
            bool landscape = page != null && (page.Orientation & Microsoft.Phone.Controls.PageOrientation.Landscape) != 0;
            return width == landscape ? 800 : 480;
        }

        /// <summary>
        /// Unlike the phone's frame, this raises no Navigating, Navigated or NavigationFailed
        /// events and always returns true; a missing page or class throws inside the queued step on
        /// the UI thread.
        /// </summary>
        public bool Navigate(Uri source)
        {
            Dispatcher.BeginInvoke(() =>
            {
                var page = CreatePage(source);
                var old = Content as Page;
                if (old != null) _backStack.Add(new JournalEntry(CurrentSource, old));
                Show(page, source);
            });
            return true;
        }

        public void GoBack()
        {
            if (!CanGoBack) throw new InvalidOperationException("There is no page to go back to.");
            Dispatcher.BeginInvoke(() =>
            {
                if (!CanGoBack) return;
                var entry = _backStack[_backStack.Count - 1];
                _backStack.RemoveAt(_backStack.Count - 1);
                Show(entry.Page, entry.Source);
            });
        }

        /// <summary>Drops the newest back entry (null when there is none).</summary>
        public JournalEntry RemoveBackEntry()
        {
            if (_backStack.Count == 0) return null;
            var entry = _backStack[_backStack.Count - 1];
            _backStack.RemoveAt(_backStack.Count - 1);
            return entry;
        }

        void Show(Page page, Uri source)
        {
            CurrentSource = source;
            page.NavigationService = _service;
            // The XAML's Orientation is a design-time value: the shown page takes how the phone is held (upright).
            var phonePage = page as Microsoft.Phone.Controls.PhoneApplicationPage;
            if (phonePage != null && (phonePage.Orientation == Microsoft.Phone.Controls.PageOrientation.Portrait || phonePage.Orientation == Microsoft.Phone.Controls.PageOrientation.Landscape))
                phonePage.Orientation = (phonePage.SupportedOrientations & Microsoft.Phone.Controls.SupportedPageOrientation.Portrait) != 0
                    ? Microsoft.Phone.Controls.PageOrientation.PortraitUp : Microsoft.Phone.Controls.PageOrientation.LandscapeLeft;
            Content = page;
        }

        static Page CreatePage(Uri source)
        {
            var s = source.OriginalString;
            int q = s.IndexOf('?');
            var path = q < 0 ? s : s.Substring(0, q);
            var info = Application.GetResourceStream(new Uri(path, UriKind.Relative));
            if (info == null) throw new InvalidOperationException("No XAML was found at the location '" + path + "'.");
            string cls;
            using (info.Stream) cls = (string)XDocument.Load(info.Stream).Root.Attribute(XName.Get("Class", "http://schemas.microsoft.com/winfx/2006/xaml"));
            var type = cls == null ? null : Application.Current.GetType().Assembly.GetType(cls);
            if (type == null) throw new InvalidOperationException("The page class " + cls + " of " + path + " was not found.");
            var page = (Page)Activator.CreateInstance(type);
            var query = new Dictionary<string, string>();
            if (q >= 0)
                foreach (var pair in s.Substring(q + 1).Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    int eq = pair.IndexOf('=');
                    query[Uri.UnescapeDataString(eq < 0 ? pair : pair.Substring(0, eq))] = eq < 0 ? "" : Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
                }
            page.NavigationContext = new NavigationContext(query);
            return page;
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public enum PageOrientation
    {
        None = 0,
        Portrait = 1,
        Landscape = 2,
        PortraitUp = 5,
        PortraitDown = 9,
        LandscapeLeft = 18,
        LandscapeRight = 34
    }

    public enum SupportedPageOrientation { Portrait = 1, Landscape = 2, PortraitOrLandscape = 3 }

    public class OrientationChangedEventArgs : EventArgs
    {
        public OrientationChangedEventArgs(PageOrientation orientation) { Orientation = orientation; }
        public PageOrientation Orientation { get; private set; }
    }

    public class PhoneApplicationPage : Page
    {
        public static readonly DependencyProperty SupportedOrientationsProperty = DP.R("SupportedOrientations", typeof(SupportedPageOrientation), typeof(PhoneApplicationPage), SupportedPageOrientation.Portrait);
        public static readonly DependencyProperty OrientationProperty = DP.R("Orientation", typeof(PageOrientation), typeof(PhoneApplicationPage), PageOrientation.PortraitUp);
        public static readonly DependencyProperty ApplicationBarProperty = DP.R("ApplicationBar", typeof(IApplicationBar), typeof(PhoneApplicationPage));

        public SupportedPageOrientation SupportedOrientations { get { return (SupportedPageOrientation)GetValue(SupportedOrientationsProperty); } set { SetValue(SupportedOrientationsProperty, value); } }
        public PageOrientation Orientation { get { return (PageOrientation)GetValue(OrientationProperty); } set { SetValue(OrientationProperty, value); } }
        public IApplicationBar ApplicationBar { get { return (IApplicationBar)GetValue(ApplicationBarProperty); } set { SetValue(ApplicationBarProperty, value); } }
        public event EventHandler<CancelEventArgs> BackKeyPress;
        public event EventHandler<OrientationChangedEventArgs> OrientationChanged;

        internal void RaiseBackKeyPress(CancelEventArgs e)
        {
            if (BackKeyPress != null) BackKeyPress(this, e);
        }

        /// <summary>Host side: the phone is turned; a page that supports the orientation takes it and raises OrientationChanged.</summary>
        public bool SimulateOrientation(PageOrientation orientation)
        {
            if (((int)orientation & (int)SupportedOrientations & 3) == 0 || orientation == Orientation) return false;
            Orientation = orientation;
            var e = new OrientationChangedEventArgs(orientation);
            if (OrientationChanged != null) OrientationChanged(this, e);
            return true;
        }
    }

    public class PhoneApplicationFrame : Frame
    {
        /// <summary>Host side: the back key. BackKeyPress on the page, then back unless cancelled; false when
        /// cancelled or when there is no page to go back to (the phone would close the app).</summary>
        public bool SimulateBackKey()
        {
            var e = new CancelEventArgs();
            var page = Content as PhoneApplicationPage;
            if (page != null) page.RaiseBackKeyPress(e);
            if (e.Cancel || !CanGoBack) return false;
            GoBack();
            return true;
        }
    }
}

namespace Microsoft.Phone.Shell
{
    public interface IApplicationBar
    {
        IList Buttons { get; }
        IList MenuItems { get; }
        bool IsVisible { get; set; }
        bool IsMenuEnabled { get; set; }
    }

    [System.Windows.Markup.ContentProperty("Buttons")]
    public class ApplicationBar : IApplicationBar
    {
        public ApplicationBar()
        {
            Buttons = new List<object>();
            MenuItems = new List<object>();
            IsVisible = true;
            IsMenuEnabled = true;
        }
        public IList Buttons { get; private set; }
        public IList MenuItems { get; private set; }
        public bool IsVisible { get; set; }
        public bool IsMenuEnabled { get; set; }
    }

    public class ApplicationBarMenuItem
    {
        public ApplicationBarMenuItem() { IsEnabled = true; }
        public string Text { get; set; }
        public bool IsEnabled { get; set; }
        public event EventHandler Click;

        /// <summary>Host side: a tap on the item or button; a disabled one does nothing (false).</summary>
        public bool SimulateClick()
        {
            if (!IsEnabled) return false;
            if (Click != null) Click(this, EventArgs.Empty);
            return true;
        }
    }

    /// <summary>Like a menu item, with an icon.</summary>
    public class ApplicationBarIconButton : ApplicationBarMenuItem
    {
        /// <summary>
        /// On the phone ApplicationBarIconButton does not derive from ApplicationBarMenuItem; here
        /// it does, so it takes Text, IsEnabled, Click and SimulateClick from it.
        /// </summary>
        public Uri IconUri { get; set; }
    }

    /// <summary>
    /// The phone's ProgressIndicator also has a Value for determinate progress; this stub has none.
    /// </summary>
    public class ProgressIndicator : DependencyObject
    {
        public static readonly DependencyProperty IsVisibleProperty = DP.R("IsVisible", typeof(bool), typeof(ProgressIndicator));
        public static readonly DependencyProperty IsIndeterminateProperty = DP.R("IsIndeterminate", typeof(bool), typeof(ProgressIndicator));
        public static readonly DependencyProperty TextProperty = DP.R("Text", typeof(string), typeof(ProgressIndicator));
        public bool IsVisible { get { return (bool)GetValue(IsVisibleProperty); } set { SetValue(IsVisibleProperty, value); } }
        public bool IsIndeterminate { get { return (bool)GetValue(IsIndeterminateProperty); } set { SetValue(IsIndeterminateProperty, value); } }
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
    }

    /// <summary>The status bar's settings, attached to each page.</summary>
    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty = DP.A("IsVisible", typeof(bool), typeof(SystemTray), true);
        public static readonly DependencyProperty ProgressIndicatorProperty = DP.A("ProgressIndicator", typeof(ProgressIndicator), typeof(SystemTray));
        /// <summary>
        /// Only the setter exists for IsVisible here; the phone's SystemTray also has GetIsVisible
        /// and colour and opacity settings.
        /// </summary>
        public static void SetIsVisible(DependencyObject element, bool isVisible) { element.SetValue(IsVisibleProperty, isVisible); }
        public static ProgressIndicator GetProgressIndicator(DependencyObject element) { return (ProgressIndicator)element.GetValue(ProgressIndicatorProperty); }
        public static void SetProgressIndicator(DependencyObject element, ProgressIndicator progressIndicator) { element.SetValue(ProgressIndicatorProperty, progressIndicator); }
    }
}
