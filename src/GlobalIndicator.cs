using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace NewsLive
{
    /// <summary>
    /// The status text and progress of the current page's system tray (its ProgressIndicator).
    /// Called on the UI thread.
    /// <list type="bullet">
    /// <item>Set(): the running progress with no text (a request has started).</item>
    /// <item>Set(text): the text with the running progress (longer work, such as a download).</item>
    /// <item>SetProgress(): the running progress under whatever text is shown; a text kept by
    /// SetAndKeep still ends at its time (taking the progress with it when it removes).</item>
    /// <item>SetAndKeep(text, removeAfter): as below, kept for 3 seconds.</item>
    /// <item>SetAndKeep(text, keep, removeAfter): shows the text alone (the work it reports is
    /// done, so the progress stops) and keeps it for the keep time, through a Remove that comes
    /// meanwhile (DownloadPage reports a failure, then resets its controls, which removes). Then,
    /// unless Set, Set(text) or SetAndKeep came since, removeAfter true (or a Remove meanwhile)
    /// removes the indicator and false brings back what was shown before (a passing note over
    /// ongoing work). Every caller passes true.</item>
    /// <item>Remove(): hides the text and the progress; while a text is kept, only the progress.</item>
    /// </list>
    /// </summary>
    public class GlobalIndicator
    {
        private static readonly GlobalIndicator _instance = new GlobalIndicator();

        /// <summary>
        /// Counts Set, SetAndKeep and Remove calls, so a kept text knows whether it was replaced.
        /// </summary>
        private int _stamp = 0;

        /// <summary>
        /// Whether a kept text is showing, and whether Remove came while it was.
        /// </summary>
        private bool _keeping = false;
        private bool _removed = false;

        public static GlobalIndicator Instance
        {
            get
            {
                return _instance;
            }
        }

        private GlobalIndicator() { }

        /// <summary>
        /// The indicator of the page the frame shows, made for it on first use; null when no page
        /// is shown.
        /// </summary>
        private ProgressIndicator Current
        {
            get
            {
                PhoneApplicationFrame frame = Application.Current == null ? null : Application.Current.RootVisual as PhoneApplicationFrame;
                DependencyObject page = frame == null ? null : frame.Content as DependencyObject;
                if (page == null)
                {
                    return null;
                }
                ProgressIndicator indicator = SystemTray.GetProgressIndicator(page);
                if (indicator == null)
                {
                    indicator = new ProgressIndicator();
                    SystemTray.SetProgressIndicator(page, indicator);
                }
                return indicator;
            }
        }

        private static void Show(ProgressIndicator indicator, string text, bool progress, bool visible)
        {
            if (indicator != null)
            {
                indicator.Text = text;
                indicator.IsIndeterminate = progress;
                indicator.IsVisible = visible;
            }
        }

        public void Set()
        {
            Set(string.Empty);
        }

        public void Set(string text)
        {
            _stamp++;
            _keeping = false;
            Show(this.Current, text, true, true);
        }

        public void SetProgress()
        {
            ProgressIndicator indicator = this.Current;
            Show(indicator, indicator == null ? null : indicator.Text, true, true);
        }

        public void SetAndKeep(string text, bool removeAfter)
        {
            SetAndKeep(text, TimeSpan.FromSeconds(3), removeAfter);
        }

        public void SetAndKeep(string text, TimeSpan keep, bool removeAfter)
        {
            ProgressIndicator indicator = this.Current;
            if (indicator == null)
            {
                return;
            }
            string oldText = indicator.Text;
            bool oldProgress = indicator.IsIndeterminate;
            bool oldVisible = indicator.IsVisible;
            int stamp = ++_stamp;
            _keeping = true;
            _removed = false;
            Show(indicator, text, false, true);

            Extensions.UIThreadInvoke(() =>
            {
                if (stamp != _stamp)
                {
                    return;
                }
                _keeping = false;
                if (removeAfter || _removed)
                {
                    Show(indicator, string.Empty, false, false);
                }
                else
                {
                    Show(indicator, oldText, oldProgress, oldVisible);
                }
            }, keep);
        }

        public void Remove()
        {
            if (_keeping)
            {
                _removed = true;
                ProgressIndicator indicator = this.Current;
                if (indicator != null)
                {
                    indicator.IsIndeterminate = false;
                }
                return;
            }
            _stamp++;
            Show(this.Current, string.Empty, false, false);
        }
    }
}
