// The phone's part of the start (stand-in of the phone's app launcher): creates the app, opens the page that
// Properties/WMAppManifest.xml names or the address given on the command line (as a pinned tile would), pumps the
// UI thread until the page's requests have answered, prints the page as text and closes the app.
using System;
using Microsoft.Phone.Host;

namespace NewsLive.Phone
{
    static class Program
    {
        static int Main(string[] args)
        {
            PhoneHost.Prepare(Environment.GetEnvironmentVariable("PHONE_DIR") ?? ".phone");
            var frame = PhoneHost.Start(typeof(App), args.Length > 0 ? args[0] : null);
            PhoneHost.WaitIdle();
            Console.WriteLine(PhoneHost.Print(frame));
            PhoneHost.Close();
            return PhoneHost.Dispatcher.UnhandledExceptions.Count == 0 ? 0 : 1;
        }
    }
}
