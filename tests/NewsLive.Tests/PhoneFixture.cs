using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Host;
using NewsLive.StubServer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NewsLive.Tests
{
    /// <summary>
    /// One phone for the whole run: a fresh folder, the stub server on a free port reached through HTTP_PROXY, and
    /// the app started on it (its first run), until its main page has the news. Tests drive the app's pages on the UI thread.
    /// </summary>
    public sealed class PhoneFixture : IDisposable
    {
        public static readonly StringWriter Output = new StringWriter();
        public Server Server { get; private set; }
        public string Folder { get; private set; }
        public PhoneApplicationFrame Frame { get; private set; }

        public PhoneFixture()
        {
            Console.SetOut(TextWriter.Synchronized(Output));
            Folder = Path.Combine(Path.GetTempPath(), "newslive-phone-" + Guid.NewGuid().ToString("N"));
            Server = new Server();
            Environment.SetEnvironmentVariable("HTTP_PROXY", "http://127.0.0.1:" + Server.Start(0));
            PhoneHost.Prepare(Folder);
            Frame = PhoneHost.Start(typeof(App));
            Assert.True(PhoneHost.Dispatcher.WaitUntil(() => !xSetting.FirstRun && xSetting.itemsAllViewModel.HotItems.Count > 0
                && xSetting.itemsAllViewModel.NewItems.Count > 0, TimeSpan.FromSeconds(60)));
        }

        public void Dispose()
        {
            Server.Stop();
            try { Directory.Delete(Folder, true); } catch { }
        }
    }

    [CollectionDefinition("phone")]
    public class PhoneCollection : ICollectionFixture<PhoneFixture> { }

    /// <summary>What the tests share: running on the UI thread, waiting on its work, finding elements.</summary>
    [Collection("phone")]
    public abstract class PhoneTest : IDisposable
    {
        protected readonly PhoneFixture Phone;

        protected PhoneTest(PhoneFixture phone)
        {
            Phone = phone;
            Ui(() => { xSetting.Offline = false; });
        }

        /// <summary>Work on the UI thread that threw would have closed the app on the phone.</summary>
        public void Dispose()
        {
            var errors = PhoneHost.Dispatcher.UnhandledExceptions;
            lock (errors)
            {
                var text = string.Join("\n", errors);
                errors.Clear();
                Assert.True(text.Length == 0, text);
            }
        }

        protected static T Ui<T>(Func<T> f) { return PhoneHost.Dispatcher.Invoke(f); }

        protected static void Ui(Action a) { PhoneHost.Dispatcher.Invoke(a); }

        protected static void Until(Func<bool> condition, double seconds = 20)
        {
            Assert.True(PhoneHost.Dispatcher.WaitUntil(condition, TimeSpan.FromSeconds(seconds)), "timed out");
        }

        protected static void Idle() { Assert.True(PhoneHost.WaitIdle()); }

        protected PhoneApplicationPage Page { get { return Ui(() => (PhoneApplicationPage)Phone.Frame.Content); } }

        /// <summary>Opens a page as the app would and waits until its requests have answered.</summary>
        protected T Open<T>(string address) where T : PhoneApplicationPage
        {
            Ui(() => Phone.Frame.Navigate(new Uri(address, UriKind.Relative)));
            Idle();
            return Ui(() => (T)Phone.Frame.Content);
        }

        protected static T Find<T>(DependencyObject root, Func<T, bool> match = null) where T : DependencyObject
        {
            return Ui(() => root.GetVisualChildCollection<T>().FirstOrDefault(match ?? (x => true)));
        }

        protected static string Tray(PhoneApplicationPage page)
        {
            return Ui(() =>
            {
                var pi = Microsoft.Phone.Shell.SystemTray.GetProgressIndicator(page);
                return pi == null ? null : pi.Text;
            });
        }

        /// <summary>Runs the start (stubs/Phone) in a fresh process on the given phone folder and returns what it printed.</summary>
        protected string RunPhone(string folder, string address = null)
        {
            var psi = new ProcessStartInfo("dotnet", "Phone.dll" + (address == null ? "" : " \"" + address + "\""))
            {
                WorkingDirectory = AppContext.BaseDirectory,
                RedirectStandardOutput = true,
                UseShellExecute = false,
            };
            psi.Environment["PHONE_DIR"] = folder;
            psi.Environment["HTTP_PROXY"] = "http://127.0.0.1:" + Phone.Server.Port;
            using (var p = Process.Start(psi))
            {
                string text = p.StandardOutput.ReadToEnd();
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
                return text;
            }
        }
    }
}
