using System;
using System.Windows;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;

namespace NewsLive
{
    public partial class App : Application
    {
        /// <summary>
        /// 应用程序的根框架
        /// </summary>
        public PhoneApplicationFrame RootFrame { get; private set; }

        public App()
        {
            InitializeComponent();

            // The phone navigates this frame to the page the manifest names (or to a tile's
            // address) once the app is created.
            RootFrame = new PhoneApplicationFrame();
            RootVisual = RootFrame;
        }

        private void Application_Deactivated(object sender, DeactivatedEventArgs e)
        {
            SaveState();
        }

        private void Application_Closing(object sender, ClosingEventArgs e)
        {
            SaveState();
        }

        /// <summary>
        /// Read marks, favourites and the picture cache list live in memory until saved, and
        /// BeginGetHot counts the hours since LastRuntime.
        /// </summary>
        private void SaveState()
        {
            xSetting.localStorage.SaveLocalXml();
            xSetting.localStorage.SaveImageXml();
            xSetting.LastRuntime = DateTime.Now;
        }
    }
}
