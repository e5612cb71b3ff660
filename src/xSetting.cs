/*
 * Holds the app's persisted settings and category list as static members backed by
 * IsolatedStorageSettings.ApplicationSettings, and manages the push notification channel. Every
 * setting goes through CreateAndRead, which stores the default the first time a key is read, and
 * CreateAndWrite, which saves after each write. The static constructor loads the categories from
 * stored XML, reopens push if any subscribed category has a pinned tile, and, unless this is the
 * first run or offline mode, starts a sync whose result replaces the categories. The push channel
 * is found or created by name, and its URI is reported through xClient.BeginPush, which sets
 * postPushURL when done.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Collections.Generic;
using System.Windows.Controls.Primitives;
using System.Linq;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Notification;
using System.IO.IsolatedStorage;
using System.Xml.Linq;
using System;
using NewsLive.DataInformaton;
using System.Collections.ObjectModel;

namespace NewsLive
{
    public class xSetting
    {
        public const int FontSizeOriginal = 21;

        /// <summary>
        /// Shared store for every setting below; each access goes straight to it, so values survive
        /// restarts without a separate save step.
        /// </summary>
        static private IsolatedStorageSettings _setting = IsolatedStorageSettings.ApplicationSettings;
        /// <summary>
        /// Backing array for Category; the static constructor always fills it with a non-null
        /// array, and the setter refuses null, so Subscribe and Push can filter it safely.
        /// </summary>
        static private CategoryInformation[] _Category;
        static private xLocalStorage _localStorage = null;

        static public CategoryAllViewModel categoryAllViewModel = null;

        static public ItemsAllViewModel itemsAllViewModel = null;

        static public CategoryOneViewMode categoryOneViewMode = null;

        static public GalleryViewModel galleryViewModel = null;

        /// <summary>
        /// Non-null means this process already opened or found the channel; OpenPushNotification
        /// returns early while it is set and ClosePushNotification clears it.
        /// </summary>
        public static HttpNotificationChannel pushChannel = null;
        /// <summary>
        /// Set true only from the BeginPush callbacks and reset by ClosePushNotification.
        /// </summary>
        public static bool postPushURL = false;
        //分类修改
        public static bool bCategoryChange = false;

        /// <summary>
        /// Order matters: Category must be loaded before Push is queried, and the sync compares
        /// against the loaded array.
        /// </summary>
        static xSetting()
        {
            categoryAllViewModel = null;
            itemsAllViewModel = null;
            categoryOneViewMode = null;
            galleryViewModel = null;

            XElement CategoryXML;
            List<CategoryInformation> list = new List<CategoryInformation>();
            // On a fresh install the key is missing, so an empty Content element is stored and
            // read back, giving an empty category list.
            CategoryXML = CreateAndRead("Category", new XElement("Content")) as XElement;
            foreach (XElement e in CategoryXML.Elements())
            {
                list.Add(new CategoryInformation(e));
            }
            // Assigned through the setter, so the same XML is written back and pinned tiles are
            // refreshed when DontPush is true.
            Category = list.ToArray();
            postPushURL = false;
            bCategoryChange = false;

            //如果有pushicon 重新订阅push通知
            if (Push.Count() > 0)
            {
                OpenPushNotification();
            }


            // FirstRun defaults to true, so the very first launch skips this sync and leaves
            // loading to xFirstRun.
            if (!FirstRun && !Offline)
            {
                xClient xc = new xClient();
                // Subscribe and Push are copied to arrays here, so the request uses the lists as
                // they are when the sync starts.
                xc.BeginSync(DontPush, PushInterval, Subscribe.ToArray(), Push.ToArray(), delegate()
                {
                    if (!xc.ActionError)
                    {
                        int num1 = 0;
                        foreach (CategoryInformation Info in _Category)
                        {
                            num1 += Info.Source.Count;
                        }

                        int num2 = 0;
                        foreach (CategoryInformation Info in xc.responseCategory)
                        {
                            num2 += Info.Source.Count;
                        }

                        // Compares only total source counts: stored categories with 2, 2 and 1
                        // sources total 5; a response totalling 6 sets the flag true, while 5 or
                        // fewer sets it false.
                        CategoryNumberChange = num2 > num1;
                        // Goes through the setter, which ignores a null response and otherwise
                        // persists and refreshes tiles.
                        Category = xc.responseCategory;
                    }
                });
            }
        }

        /// <summary>
        /// Runs the first-launch sync with no subscribe or push lists and calls back once every
        /// client has finished; Error records whether any of them failed.
        /// </summary>
        public class xFirstRun
        {
            private xClient[] _client;
            private bool[] _bFinish;
            private Action _callback;

            public bool Error { private set; get; }

            public xFirstRun(Action callback)
            {
                _callback = callback;
                Error = false;
                _client = new xClient[1];
                _bFinish = new bool[1];
                _bFinish[0] = false;
                _client[0] = new xClient();
                _client[0].BeginSync(DontPush, PushInterval, null, null, delegate { _Client_End(0); });
            }

            /// <summary>
            /// Marks one client done, stores its categories on success, and fires the callback only
            /// when all flags in _bFinish are true; with one client that happens on the first call.
            /// </summary>
            void _Client_End(int index)
            {
                if (!_client[index].ActionError)
                {
                    switch (index)
                    {
                        case 0:
                            Category = _client[index].responseCategory;
                            break;
                    }
                }
                else
                {
                    Error = true;
                }

                _bFinish[index] = true;
                foreach (bool bFinish in _bFinish)
                {
                    if (!bFinish)
                    {
                        return;
                    }
                }
                _callback();
            }
        }

        public static bool EnabledTheme
        {
            get
            {
                return (bool)CreateAndRead("EnabledTheme", true);
            }
            set
            {
                CreateAndWrite("EnabledTheme", value);
            }
        }

        public static bool IsAutoShowNewsImage
        {
            get
            {
                return (bool)CreateAndRead("IsAutoShowNewsImage", true);
            }
            set
            {
                CreateAndWrite("IsAutoShowNewsImage", value);
            }
        }
        
        public static bool FirstRun
        {
            get
            {
                return (bool)CreateAndRead("FirstRun", true);
            }
            set
            {
                CreateAndWrite("FirstRun", value);
            }
        }

        public static bool DontPush
        {
            get
            {
                // Defaults to true; passed as the first sync argument and also gates the tile
                // refresh in the Category setter.
                return (bool)CreateAndRead("DontPush", true);
            }
            set
            {
                CreateAndWrite("DontPush", value);
            }
        }

        public static int PushInterval
        {
            get
            {
                return (int)CreateAndRead("PushInterval", 10);
            }
            set
            {
                CreateAndWrite("PushInterval", value);
            }
        }

        public static IEnumerable<CategoryInformation> Subscribe
        {
            get
            {
                // The filter runs on each enumeration, so it reflects whatever array _Category
                // holds at that moment.
                return _Category.Where(q => q.Subscribe);
            }
        }

        public static IEnumerable<CategoryInformation> Push
        {
            get
            {
                // A subset of Subscribe: the category must be subscribed and also have its tile
                // pinned.
                return _Category.Where(q => q.Subscribe && q.Tile.IsPin);
            }
        }

        public static CategoryInformation[] Category
        {
            get
            {
                return _Category;
            }
            set
            {
                // A null value leaves both the in-memory array and the stored XML unchanged.
                if (value == null)
                {
                    return;
                }
                _Category = value;

                XElement CategoryXML;
                CategoryXML = new XElement("Content");
                foreach (CategoryInformation Info in _Category)
                {
                    CategoryXML.Add(Info.ToXElement());
                }

                // The whole list is serialized and rewritten on every assignment.
                CreateAndWrite("Category", CategoryXML);

                if (DontPush)
                {
                    foreach (CategoryInformation Info in Push)
                    {
                        Info.Tile.RefreshTile();
                    }
                }
            }
        }

        public static int WeiboExpiresIn
        {
            get
            {
                return (int)CreateAndRead("WeiboExpiresIn", 0);
            }
            set
            {
                // Writing the lifetime also stamps the start time to now, which WeiboIsLogin adds
                // the lifetime to.
                WeiboExpiresBegin = DateTime.Now;
                CreateAndWrite("WeiboExpiresIn", value);
            }
        }

        static DateTime WeiboExpiresBegin
        {
            get
            {
                return (DateTime)CreateAndRead("WeiboExpiresBegin", DateTime.MinValue);
            }
            set
            {
                CreateAndWrite("WeiboExpiresBegin", value);
            }
        }

        public static string WeiboAccessToken
        {
            get
            {
                return (string)CreateAndRead("WeiboAccessToken", string.Empty);
            }
            set
            {
                CreateAndWrite("WeiboAccessToken", value);
            }
        }

        public static int NewsContentFontSize
        {
            get
            {
                return (int)CreateAndRead("NewsContentFontSize", 26);
            }
            set
            {
                CreateAndWrite("NewsContentFontSize", value);
            }
        }

        public static double Contrast
        {
            get
            {
                return Convert.ToDouble(CreateAndRead("Contrast", 1));
            }
            set
            {
                CreateAndWrite("Contrast", value);
            }
        }

        public static bool Offline
        {
            get
            {
                return (bool)CreateAndRead("Offline", false);
            }
            set
            {
                CreateAndWrite("Offline", value);
            }
        }

        public static bool SyncFavorite
        {
            get
            {
                return (bool)CreateAndRead("SyncFavorite", true);
            }
            set
            {
                CreateAndWrite("SyncFavorite", value);
            }
        }

        /// <summary>
        /// 应用程序启动时间
        /// </summary>
        public static DateTime LastRuntime
        {
            get
            {
                return (DateTime)CreateAndRead("LastRuntime", DateTime.MinValue);
            }
            set
            {
                CreateAndWrite("LastRuntime", value);
            }
        }

        public static PageOrientation LockDirection
        {
            get
            {
                return (PageOrientation)CreateAndRead("LockDirection", PageOrientation.None);
            }
            set
            {
                CreateAndWrite("LockDirection", value);
            }
        }

        /// <summary>
        /// Updates or adds the key, then saves immediately, so every property set persists at once.
        /// </summary>
        private static void CreateAndWrite(string KeyName, object value)
        {
            if (_setting.Contains(KeyName))
            {
                _setting[KeyName] = value;
            }
            else
            {
                _setting.Add(KeyName, value);
            }
            _setting.Save();
        }

        /// <summary>
        /// A missing key gets the default stored and saved, so later reads return that value even
        /// if the default in code changes.
        /// </summary>
        private static object CreateAndRead(string KeyName, object default_value)
        {
            if (_setting.Contains(KeyName))
            {
                return _setting[KeyName];
            }
            else
            {
                _setting.Add(KeyName, default_value);
                _setting.Save();
                return default_value;
            }
        }

        public static xLocalStorage localStorage
        {
            get
            {
                // Created on first access and reused after that.
                if (_localStorage == null)
                {
                    _localStorage = new xLocalStorage();
                }
                return _localStorage;
            }
        }


        public static Visibility PhoneThemeLightVisibility
        {
            get
            {
                return (Visibility)App.Current.Resources["PhoneLightThemeVisibility"];
            }
        }

        public static void ContrastWith(Grid grid)
        {
            if (grid == null)
            {
                return;
            }

            // Contrast above 0.9 hides the overlay; otherwise its alpha is 255 * (1 - r), for
            // example r = 0.5 gives 127.5, which Convert.ToByte rounds to 128, a half-transparent
            // black layer.
            double r = Contrast;
            if (r > 0.9)
            {
                grid.Visibility = Visibility.Collapsed;
            }
            else
            {
                grid.Visibility = Visibility.Visible;
                byte b = Convert.ToByte(255 * (1 - r));
                grid.Background = new SolidColorBrush(Color.FromArgb(b, 0, 0, 0));
            }

        }


        public static Uri channelPushURL { get; private set; }

        public static void OpenPushNotification()
        {
            if (pushChannel != null)
                return;

            // An existing channel with this name is reused; only a new one is opened and bound to
            // the tile image hosts, and its URI is posted later by the ChannelUriUpdated handler.
            pushChannel = HttpNotificationChannel.Find("NewsLive_Channel");
            if (pushChannel == null)
            {
                pushChannel = new HttpNotificationChannel("NewsLive_Channel");
                pushChannel.ChannelUriUpdated += new EventHandler<NotificationChannelUriEventArgs>(pushChannel_ChannelUriUpdated);
                pushChannel.Open();
                pushChannel.BindToShellTile(GetTileNotificationUris());
            }
            else
            {
                // For a found channel, the current URI is copied when not yet known and the
                // handler is attached so later URI changes are posted as well.
                if (channelPushURL == null)
                {
                    channelPushURL = pushChannel.ChannelUri;
                    //补传URL
                    pushChannel.ChannelUriUpdated += new EventHandler<NotificationChannelUriEventArgs>(pushChannel_ChannelUriUpdated);
                }
                // A found channel already has a URI, so it is posted right away rather than
                // waiting for an update event.
                xClient xc = new xClient();
                xc.BeginPush(() =>
                {
                    postPushURL = true;
                });
            }
        }

        public static void ClosePushNotification()
        {
            if (pushChannel != null)
            {
                // Unbinding and closing before clearing the field lets the next
                // OpenPushNotification create or find the channel again.
                pushChannel.UnbindToShellTile();
                pushChannel.Close();
                pushChannel = null;
                postPushURL = false;
            }
        }

        static void pushChannel_ChannelUriUpdated(object sender, NotificationChannelUriEventArgs e)
        {
            // Stores the new URI first, then posts it; postPushURL becomes true when the post
            // completes.
            channelPushURL = e.ChannelUri;
            xClient xc = new xClient();
            xc.BeginPush(() =>
            {
                postPushURL = true;
            });
        }

        private static Collection<Uri> GetTileNotificationUris()
        {
            Collection<Uri> uris = new Collection<Uri>();
            // Remote image host passed to BindToShellTile when a new channel is created.
            uris.Add(new Uri("http://img.newslive.example/"));
            return uris;
        }

        public static bool WeiboIsLogin
        {
            get
            {
                // Logged in only when a token exists and start time plus lifetime is still in the
                // future; a lifetime of 3600 set at 10:00 stays valid until 11:00, and the default
                // of 0 is never valid.
                int v = WeiboExpiresIn;
                if (WeiboAccessToken.Length > 0)
                {
                    if (WeiboExpiresBegin.AddSeconds(v) > DateTime.Now)
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        //分类是否有增量
        public static bool CategoryNumberChange { get; set; }
    }
}
