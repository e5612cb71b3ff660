// Stand-in of the phone's network as the app sees it: PhoneNetwork.Route (host side) carries https://
// requests to the HTTP_PROXY stub as plain http, buffers answers as the phone does and counts the requests
// out, so that the host waits for their answers; and
// Microsoft.Phone.Controls.WebBrowser (Navigate, Navigating that can be cancelled, redirects followed as
// new navigations, LoadCompleted).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace Microsoft.Phone
{
    public static class PhoneNetwork
    {
        static bool _routed;
        static int _requests;
        static DateTime _lastAnswer = DateTime.MinValue;

        /// <summary>
        /// Makes WebRequest.Create (and so WebClient) send https:// addresses as http:// ones, which .NET sends
        /// through the HTTP_PROXY named in the environment (the stub server), and read answers whole into a
        /// seekable stream, as the phone does by default (AllowReadStreamBuffering).
        /// </summary>
        public static void Route()
        {
            lock (typeof(PhoneNetwork))
            {
                if (_routed) return;
                WebRequest.RegisterPrefix("http://", new PlainHttp());
                WebRequest.RegisterPrefix("https://", new PlainHttp());
                DiagnosticListener.AllListeners.Subscribe(new Requests());
                _routed = true;
            }
        }

        /// <summary>No request is out and none has answered within the quiet time (host side).</summary>
        public static bool QuietFor(TimeSpan quiet)
        {
            lock (typeof(PhoneNetwork)) return _requests == 0 && DateTime.Now - _lastAnswer >= quiet;
        }

        /// <summary>Counts the requests out from the start and stop events that .NET raises for each HTTP request.</summary>
        class Requests : IObserver<DiagnosticListener>, IObserver<KeyValuePair<string, object>>
        {
            public void OnNext(DiagnosticListener listener)
            {
                if (listener.Name == "HttpHandlerDiagnosticListener") listener.Subscribe(this);
            }

            public void OnNext(KeyValuePair<string, object> e)
            {
                lock (typeof(PhoneNetwork))
                {
                    if (e.Key == "System.Net.Http.HttpRequestOut.Start") _requests++;
                    if (e.Key == "System.Net.Http.HttpRequestOut.Stop") { _requests--; _lastAnswer = DateTime.Now; }
                }
            }

            public void OnError(Exception error) { }
            public void OnCompleted() { }
        }

        class PlainHttp : IWebRequestCreate
        {
            public WebRequest Create(Uri uri)
            {
                var b = new UriBuilder(uri) { Scheme = "http", Port = uri.IsDefaultPort ? 80 : uri.Port };
                var request = WebRequest.CreateHttp(b.Uri);
                request.AllowReadStreamBuffering = true;
                return request;
            }
        }
    }
}

namespace Microsoft.Phone.Controls
{
    public class NavigatingEventArgs : CancelEventArgs
    {
        public NavigatingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; private set; }
    }

    /// <summary>
    /// The phone's browser control without a screen: Navigate raises Navigating on the UI thread, requests the
    /// address (redirects become new navigations) and raises LoadCompleted when a page arrives.
    /// </summary>
    public class WebBrowser : Control
    {
        int _navigation;

        public event EventHandler<NavigatingEventArgs> Navigating;
        public event LoadCompletedEventHandler LoadCompleted;

        public void Navigate(Uri uri)
        {
            if (uri == null) throw new ArgumentNullException("uri");
            int navigation = ++_navigation;
            Dispatcher.BeginInvoke(() =>
            {
                if (navigation != _navigation) return;
                var args = new NavigatingEventArgs(uri);
                if (Navigating != null) Navigating(this, args);
                if (args.Cancel || navigation != _navigation) return;
                Task.Run(() => Request(uri, navigation));
            });
        }

        void Request(Uri uri, int navigation)
        {
            Uri redirect = null;
            bool failed = false;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.AllowAutoRedirect = false;
                HttpWebResponse response;
                try { response = (HttpWebResponse)request.GetResponse(); }
                catch (WebException e) when (e.Response != null) { response = (HttpWebResponse)e.Response; }
                using (response)
                {
                    var location = response.Headers["Location"];
                    if ((int)response.StatusCode / 100 == 3 && location != null) redirect = new Uri(uri, location);
                    else using (var r = new StreamReader(response.GetResponseStream())) r.ReadToEnd();
                }
            }
            catch (WebException)
            {
                failed = true;
            }
            Dispatcher.BeginInvoke(() =>
            {
                if (navigation != _navigation) return;
                if (redirect != null)
                {
                    Navigate(redirect);
                    return;
                }
                if (!failed && LoadCompleted != null) LoadCompleted(this, new NavigationEventArgs());
            });
        }
    }
}
