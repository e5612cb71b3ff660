/*
 * Shows one news article in a phone page. On Loaded it looks up the item by the Uri kept in the
 * application state, then either lays out the stored content XML at once or downloads it through
 * an xClient and lays it out when the download ends; when the XML has no content element it shows
 * an original-page panel instead. Laid-out paragraphs and images go into two lists that the
 * font-size timer, the share-image picker and the unload cleanup walk later. Tapping a downloaded
 * image opens a pinch-zoom view, and the share button opens a Weibo compose panel that logs in
 * through an embedded browser by catching the callback navigation. Several application bars are
 * built on first use and swapped in, with BarContent remembering the article bar so the back key
 * and a finished post can restore it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using System.Windows.Resources;
using System.Runtime.Serialization.Json;
using System.Xml.Linq;
using System.Windows.Media.Imaging;
using System.IO.IsolatedStorage;
using System.ComponentModel;

using ImageTools;
using System.Windows.Threading;

namespace NewsLive
{
    public partial class ItemPage : PhoneApplicationPage
    {
        /// <summary>
        /// Images laid out by Init, in document order; the share picker scans it for the first
        /// large downloaded image and Unloaded clears each one's cache.
        /// </summary>
        private List<xImage> ListImage = new List<xImage>();
        /// <summary>
        /// Holds the body paragraphs only, not the title or editor line, so a font-size change
        /// resizes the paragraphs and leaves the heading at its fixed size.
        /// </summary>
        private List<TextBlock> ListTextBlock = new List<TextBlock>();
        /// <summary>
        /// Kept as a field because _client4content_End reads its ActionError and responseContent
        /// once the download ends.
        /// </summary>
        private xClient _client4content;
        /// <summary>
        /// Set on Loaded and reset to null on Unloaded; delayed callbacks test it for null before
        /// touching it.
        /// </summary>
        private NewsLive.DataInformaton.ItemInformation item;
        /// <summary>
        /// 展示栏
        /// </summary>
        private ApplicationBar BarZoom;
        /// <summary>
        /// Built on the first share; holds the publish button.
        /// </summary>
        private ApplicationBar BarWeibo;
        /// <summary>
        /// Built on the first publish tap while not logged in; its refresh button reloads the
        /// authorize page in the embedded browser.
        /// </summary>
        private ApplicationBar BarWeiboLogin;
        /// <summary>
        /// The article bar, captured on Loaded and again when the zoom bar is first built; the back
        /// key and a finished post put it back.
        /// </summary>
        private ApplicationBar BarContent;
        /// <summary>
        /// Filled from the content XML's link element; when not empty it replaces item.Link in the
        /// prefilled Weibo text.
        /// </summary>
        private string RedirectLink = "";
        /// <summary>
        /// Size of the zoomed image at fit-to-width; the pinch limits of 0.8x and 3x are measured
        /// against it.
        /// </summary>
        private Size ImageZoomOrgSize ;

        /// <summary>
        /// Found inside ScrollViewerZoom the first time the zoom view opens, sorted by orientation.
        /// </summary>
        private ScrollBar ScrollZoomBarH;
        private ScrollBar ScrollZoomBarV;
        /// <summary>
        /// Debounce for the font slider: each slider change restarts it, so paragraphs are resized
        /// only after the slider has rested for half a second.
        /// </summary>
        private DispatcherTimer TimerFontSize;

        //分享图片所用的图
        BitmapImage BitmapImageShare;

        /// <summary>
        /// Format of the character count under the Weibo text box; {0} receives the text length.
        /// </summary>
        private const string WeiboTextNumber = "字数:{0}";
        private const double ImageScaleNumber = 1.3;
        public ItemPage()
        {
            InitializeComponent();
            
            // With themed backgrounds on, a picture matching the light or dark phone theme becomes
            // the page background; otherwise the XAML background stays.
            if (xSetting.EnabledTheme)
            {
                var _showLight = xSetting.PhoneThemeLightVisibility == System.Windows.Visibility.Visible;//Light主题
                if (_showLight)
                {
                    LayoutRoot.Background = new ImageBrush() { ImageSource = new BitmapImage(new Uri("/image/Background_light.jpg", UriKind.Relative)) };
                }
                else
                {
                    LayoutRoot.Background = new ImageBrush() { ImageSource = new BitmapImage(new Uri("/image/Background_dark.jpg", UriKind.Relative)) };
                }
            }
            // The browser icon follows the phone theme whether or not themed backgrounds are on,
            // using the dark-ink icon on the light theme.
            if (xSetting.PhoneThemeLightVisibility == System.Windows.Visibility.Visible)
            {
                ImageIE.Source = new BitmapImage(new Uri("/image/ie.dark.png", UriKind.Relative));
            }
            else
            {
                ImageIE.Source = new BitmapImage(new Uri("/image/ie.png", UriKind.Relative));
            }
        }


        /// <summary>
        /// Completion callback of BeginContent. The busy indicator goes first, and the early return
        /// covers a page that was unloaded while the download ran.
        /// </summary>
        void _client4content_End()
        {
            GlobalIndicator.Instance.Remove();
            if (item == null)
            {
                return;
            }
            if(!_client4content.ActionError)
            {
                // The downloaded root is added to the item and saved through local storage, so the
                // next visit finds ContentXml with elements and goes straight to Init without
                // downloading.
                item.ContentXml.Add(_client4content.responseContent.Root);

                xSetting.localStorage.UpdateItemContent(item);
                Init(item.ContentXml.FirstNode as XElement);
            }
            else
            {
                GlobalIndicator.Instance.SetAndKeep("无法载入正文,没有发现可用的网络连接", TimeSpan.FromSeconds(10), true);
            }
        }

        /// <summary>
        /// Lays out the article from one content element: a centered title, an optional editor
        /// line, then one text block or image per child of content, in order, skipping other child
        /// names. Needs item set and BarContent captured.
        /// </summary>
        public void Init(XElement xdoc)
        {
            // Marking as read waits 2.5 seconds on the UI thread; the inner null check skips it if
            // the page was unloaded in the meantime.
            if (!item.IsReaded)
            {
                ((Action)(() =>
                {
                    if (item != null)
                    {
                        item.IsReaded = true;
                        GlobalIndicator.Instance.SetAndKeep("标记为已读", true);
                    }
                })).UIThreadInvoke(TimeSpan.FromSeconds(2.5));

            }
            ResetIconButtonFavorite();
            // No content element means no extracted text, so the reader is hidden and the
            // original-page panel shows the title and link. The title suffix is only added while
            // the panel is still collapsed, so a second run does not append it twice.
            if (xdoc.Elements("content").Count() == 0)
            {
                scroller.Visibility = System.Windows.Visibility.Collapsed;

                if (this.GridWeb.Visibility == System.Windows.Visibility.Collapsed)
                    this.ApplicationTitle.Text += " [原始页面]";
                this.GridWeb.Visibility = System.Windows.Visibility.Visible;
                this.TextBlockTitle.Text = item.Title;
                this.TextBlockDesc.Text = item.Link.ToString();

                GlobalIndicator.Instance.Remove();

                return;
            }

            var _t = new TextBlock();
            // Falls back to the item's title when the XML has no title element.
            _t.Text = xdoc.Element("title") == null ? item.Title : xdoc.Element("title").Value;
            _t.FontSize = 32;
            _t.TextWrapping = TextWrapping.Wrap;
            _t.TextAlignment = TextAlignment.Center;
            SimReaderPanel.Children.Add(_t);

            if (xdoc.Element("editer") != null)
            {
                var _content = new TextBlock();
                _content.Text = xdoc.Element("editer").Value;
                _content.Margin = new Thickness(0, 10, 0, 10);
                _content.FontSize = 18;
                _content.TextWrapping = TextWrapping.Wrap;
                _content.TextAlignment = TextAlignment.Center;
                SimReaderPanel.Children.Add(_content);
            }

            // Images load by themselves only with the setting on and at most five images, or when
            // offline, where the count is not checked. Example: six images online gives no
            // auto-load and a notice kept for 7 seconds; six images offline all load.
            var _isAutoLoadImage = false;
            if (xSetting.IsAutoShowNewsImage == true)
            {
                if (xdoc.Element("content").Elements("image").Count() > 5 && !xSetting.Offline)
                {
                    _isAutoLoadImage = false;
                    GlobalIndicator.Instance.SetAndKeep("本文包含 5 张以上的图片,请手动打开.", TimeSpan.FromSeconds(7), true);
                }
                else
                {
                    _isAutoLoadImage = true;
                }
            }
            // Read once, so every paragraph of this layout starts at the saved size.
            var _fontsize = xSetting.NewsContentFontSize;
            foreach (var _x in xdoc.Element("content").Elements())
            {
                xImage _img;

                string url;

                switch (_x.Name.ToString())
                {
                    case "textblock":
                        var _content = new TextBlock();
                        _content.Text = _x.Value;
                        _content.TextWrapping = TextWrapping.Wrap;
                        _content.FontSize = _fontsize;
                        _content.Margin = new Thickness(5, 10, 5, 10);
                        SimReaderPanel.Children.Add(_content);
                        // Only body paragraphs join this list, which is what the font-size timer
                        // resizes.
                        this.ListTextBlock.Add(_content);
                        break;
                    case "image":
                        // Each image sits in a centered ListBoxItem inside the panel.
                        ListBoxItem _lbi1 = new ListBoxItem();

                        url = _x.Value;
                        _img = new xImage();
                        _img.Margin = new Thickness(0, 8, 0, 8);
                        // 480 is the same width the zoom view fits images to.
                        _img.MaxImageWidth = 480;
                        // Gives the same value as _isAutoLoadImage, which can only be true when
                        // the setting is on.
                        _img.AutoDownload = xSetting.IsAutoShowNewsImage ? _isAutoLoadImage : false;
                        // The article link is sent as the Referer of the image request.
                        _img.Referer = item.Link;
                        // An image value that is not an absolute address makes the Uri constructor
                        // throw, which stops the layout at this child.
                        _img.Source = new Uri(url);
                        _img.Tap += new EventHandler<System.Windows.Input.GestureEventArgs>(ContentImage_Tap);
                        _lbi1.Content = _img;
                        _lbi1.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
                        SimReaderPanel.Children.Add(_lbi1);
                        this.ListImage.Add(_img);
                        break;
                    default:
                        break;
                }
            }

            // A next-page marker adds a right-aligned note sending the reader to the original
            // page, since only this page's content is laid out.
            if (xdoc.Element("IsHasNextPage") != null)
            {
                //分页
                var _o = new TextBlock();

                _o.Text = "如需查看下页，请点击“原始页面”";
                _o.Margin = new Thickness(0, 50, 10, 10);

                _o.FontSize = 28;
                _o.TextAlignment = TextAlignment.Right;

                SimReaderPanel.Children.Add(_o);

            }
            if (xdoc.Element("link") != null)
            {
                RedirectLink = xdoc.Element("link").Value;
            }
        }


        /// <summary>
        /// Taps on images still downloading are ignored. The first accepted tap also hooks the
        /// pinch handler, finds the scroll bars and builds the zoom bar, all once; later taps only
        /// swap the picture in.
        /// </summary>
        void ContentImage_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            xImage img = sender as xImage;
            if(img.IsDownloadComplete)
            {
                if (BarZoom == null)
                {
                    GridZoom.ManipulationDelta += new EventHandler<ManipulationDeltaEventArgs>(GridZoom_ManipulationDelta);
                    foreach (var _x in ScrollViewerZoom.GetVisualChildCollection<ScrollBar>())
                    {
                        if (_x.Orientation == System.Windows.Controls.Orientation.Horizontal) { ScrollZoomBarH = _x; } else { ScrollZoomBarV = _x; }
                    }
                    BarZoom = new ApplicationBar();
                    // The article bar is captured before the zoom bar replaces it, so the back key
                    // can restore it.
                    BarContent = this.ApplicationBar as ApplicationBar;

                    ApplicationBarIconButton _as1;
                    ApplicationBarIconButton _as2 = new ApplicationBarIconButton() { Text = "保存", IconUri = new Uri("/image/save.png", UriKind.Relative) };
                    _as2.Click += (x, y) =>
                    {
                        img.SaveImage2Library();
                    };
                    _as1 = new ApplicationBarIconButton() { Text = "微博分享", IconUri = new Uri("/image/share.png", UriKind.Relative) };
                    _as1.Click += new EventHandler(IconButtonShare_Click);
                    BarZoom.Buttons.Add(_as1);
                    BarZoom.Buttons.Add(_as2);

                    GridZoom.Width = 480;
                    GridZoom.Height = 728;

                    ScrollViewerZoom.Width = 480;
                    ScrollViewerZoom.Height = 728;

                }
                GridZoom.Visibility = System.Windows.Visibility.Visible;
                GridSimpleContent.Visibility = System.Windows.Visibility.Collapsed;

                ImageZoom.Source = img.BitmapSource;
                ImageZoom.Width = 480;
                // Keeps the aspect ratio at width 480: a 960x640 bitmap gives 480 / 960 * 640 =
                // 320.
                ImageZoom.Height = 480.0 / img.BitmapSource.PixelWidth * img.BitmapSource.PixelHeight;
                ImageZoomOrgSize = new Size(ImageZoom.Width, ImageZoom.Height);

                // The zoom bar replaces the article bar while the zoom view is open; the back key
                // swaps them back.
                this.ApplicationBar = BarZoom;

                return;
            }
        }

        /// <summary>
        /// Pinch handler. The larger of the two axis scales is applied to both sides, so the aspect
        /// ratio holds.
        /// </summary>
        private void GridZoom_ManipulationDelta(object sender, ManipulationDeltaEventArgs e)
        {
            var _s = e.DeltaManipulation.Scale;
            double _s1;
            double _h;
            double _v1;
            if (_s.X > 0 || _s.Y > 0)
            {
                _s1 = Math.Max(_s.X, e.DeltaManipulation.Scale.Y);
                // Growth is damped to a quarter and capped: a delta of 1.2 becomes 1.05, and any
                // delta of 1.25 or more becomes 1.25. A shrinking delta below 1 is applied
                // unchanged.
                if (_s1 > 1)
                {
                    if (_s1 < 1.25)
                    {
                        _s1 = ((_s1 - 1) * 0.25) + 1;
                    }
                    else
                    {
                        _s1 = 1.25;
                    }
                }
                _h = this.ImageZoom.Width;
                _v1 = this.ImageZoom.Height;

                _h = _h * _s1;
                _v1 = _v1 * _s1;
                // Upper limit is three times fit width, 1440 for a 480 fit. The lower branch tests
                // the width before this step and, when it is under 0.8 of fit, resets both sides
                // to 0.8 of the fit size, 384 wide for 480.
                if (_h > ImageZoomOrgSize.Width * 3)
                {
                    _h = ImageZoomOrgSize.Width * 3;
                    _v1 = ImageZoomOrgSize.Height * 3;
                }
                else if (this.ImageZoom.Width < ImageZoomOrgSize.Width * 0.8)
                {
                    _h = ImageZoomOrgSize.Width * 0.8;
                    _v1 = ImageZoomOrgSize.Height * 0.8;
                }
                this.ImageZoom.Width = _h;
                this.ImageZoom.Height = _v1;
            }
        }

        /// <summary>
        /// The first call builds the share bar, the browser handlers and the character counter, all
        /// once; every call then picks the image to offer and shows the compose panel.
        /// </summary>
        void IconButtonShare_Click(object sender, EventArgs e)
        {

            if (BarWeibo == null)
            {
                BarWeibo = new ApplicationBar();
                // Shared from the zoom view, the bar shown is the zoom bar, not the article bar.
                if (this.ApplicationBar != BarZoom)
                    BarContent = this.ApplicationBar as ApplicationBar;

                ApplicationBarIconButton _as;
                _as = new ApplicationBarIconButton() { Text = "发布", IconUri = new Uri("/image/check.png", UriKind.Relative) };
                // Publish: when not logged in it swaps to the login panel and its bar; when logged
                // in it posts the text, with the picture if the checkbox is ticked.
                _as.Click += (x, y) =>
                {
                    if (!xSetting.WeiboIsLogin)
                    {
                        this.GridLogin2Weibo.Visibility = System.Windows.Visibility.Visible;
                        this.GridShare2Weibo.Visibility = System.Windows.Visibility.Collapsed;
                        if (this.BarWeiboLogin == null)
                        {
                            BarWeiboLogin = new ApplicationBar();
                            _as = new ApplicationBarIconButton() { Text = "刷新", IconUri = new Uri("/image/refresh_icon.png", UriKind.Relative) };
                            _as.Click += (x2, y2) =>
                            {
                                WebBrowserLogin2Weibo.Navigate(new Uri("https://api.t.sina.com.cn/oauth2/authorize?client_id=YOUR_WEIBO_APP_KEY&display=mobile&redirect_uri=http%3A%2F%2Fwww.callback.example/blank.php%2F%23weibo_back&response_type=token", UriKind.Absolute));


                            };
                            BarWeiboLogin.Buttons.Add(_as);
                        }
                        this.ApplicationBar = this.BarWeiboLogin;
                    }
                    else
                    {
                        GlobalIndicator.Instance.Set("正在发布微博…");

                        Ani_weiboSend1.Begin();
                        // When the send animation finishes, the page returns to the article view
                        // and the article bar; the handler is for this post alone.
                        EventHandler sent = null;
                        sent = (x2, y2) =>
                        {
                            this.GridShare2Weibo.Visibility = System.Windows.Visibility.Collapsed;
                            this.GridSimpleContent.Visibility = System.Windows.Visibility.Visible;
                            this.ApplicationBar = this.BarContent;

                            this.Ani_weiboSend1.Stop();
                            Ani_weiboSend1.Completed -= sent;
                        };
                        Ani_weiboSend1.Completed += sent;
                        //此处分享
                        xWeibo weibo = new xWeibo(xSetting.WeiboAccessToken);
                        // Stays null when the checkbox is unticked, so only the text is posted.
                        byte[] _data = null;
                        if (this.CheckBoxUploadPic.IsChecked.Value)
                        {
                            // BitmapImageShare was chosen by the picker further down before the
                            // compose panel was shown.
                            _data = BitmapImageShare.GetImageFile();
                        }

                        weibo.StatusesUpload(TextBoxWeiboContent.Text, _data, () =>
                        {
                            GlobalIndicator.Instance.Remove();
                            // An auth failure or expired token sets WeiboExpiresIn to -1 and
                            // reloads the authorize page so the user can log in again; a repeated
                            // text only shows a message.
                            if (weibo.ErrorType != xWeibo.ERROR_TYPE_ENUM.NONE)
                            {
                                switch (weibo.ErrorType)
                                {
                                    case xWeibo.ERROR_TYPE_ENUM.ERROR_AUTH_FAILD:
                                        GlobalIndicator.Instance.SetAndKeep("微博发布失败,请尝试重新登录", true);
                                        xSetting.WeiboExpiresIn = -1;

                                        WebBrowserLogin2Weibo.Navigate(new Uri("https://api.t.sina.com.cn/oauth2/authorize?client_id=YOUR_WEIBO_APP_KEY&display=mobile&redirect_uri=http%3A%2F%2Fwww.callback.example/blank.php%2F%23weibo_back&response_type=token", UriKind.Absolute));
                                        return;
                                    case xWeibo.ERROR_TYPE_ENUM.ERROR_REPEAT_CONTENT:
                                        GlobalIndicator.Instance.SetAndKeep("微博发布失败,请勿连续发布同样内容", true);
                                        return;
                                    case xWeibo.ERROR_TYPE_ENUM.ERROR_EXPIRED_TOKEN:
                                        GlobalIndicator.Instance.SetAndKeep("微博发布失败,授权过期请重新登录", true);
                                        xSetting.WeiboExpiresIn = -1;
                                        WebBrowserLogin2Weibo.Navigate(new Uri("https://api.t.sina.com.cn/oauth2/authorize?client_id=YOUR_WEIBO_APP_KEY&display=mobile&redirect_uri=http%3A%2F%2Fwww.callback.example/blank.php%2F%23weibo_back&response_type=token", UriKind.Absolute));
                                        break;
                                    default:
                                        GlobalIndicator.Instance.SetAndKeep("微博发布失败:" + weibo.ErrorMessage, true);
                                        break;
                                }
                            }
                            else
                            {
                                GlobalIndicator.Instance.SetAndKeep("微博发布成功", true);
                            }
                        });
                    }
                };
                BarWeibo.Buttons.Add(_as);

                // Catches the callback redirect by its fragment marker. The token and expiry are
                // read with lazy patterns that stop at the next &, so for
                // "#access_token=abc&expires_in=3600&..." the token is abc and the expiry 3600; an
                // expiry with no parameter after it is not found. Convert.ToInt32 throws on a
                // non-numeric expiry.
                WebBrowserLogin2Weibo.Navigating += (x, y) =>
                {
                    if (y.Uri.ToString().IndexOf("#weibo_back") != -1)
                    {
                        var _isGetToken = false;
                        var _isGetExpires = false;

                        System.Text.RegularExpressions.Regex _rg;

                        System.Text.RegularExpressions.Match _m;

                        _rg = new System.Text.RegularExpressions.Regex(@"\#access_token\=(.*?)\&", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                        _m = _rg.Match(y.Uri.ToString());

                        if (_m.Success)
                        {
                            xSetting.WeiboAccessToken = _m.Groups[1].Value;
                            _isGetToken = true;
                        }

                        _rg = new System.Text.RegularExpressions.Regex(@"\&expires_in\=(.*?)\&", System.Text.RegularExpressions.RegexOptions.IgnoreCase);

                        _m = _rg.Match(y.Uri.ToString());

                        if (_m.Success)
                        {
                            xSetting.WeiboExpiresIn = Convert.ToInt32(_m.Groups[1].Value);
                            _isGetExpires = true;
                        }

                        // Cancelling keeps the browser from loading the callback page; the compose
                        // panel and share bar come back.
                        y.Cancel = true;

                        this.GridLogin2Weibo.Visibility = System.Windows.Visibility.Collapsed;
                        this.GridShare2Weibo.Visibility = System.Windows.Visibility.Visible;
                        this.ApplicationBar = this.BarWeibo;

                        // Success needs both the token and the expiry; otherwise a failure message
                        // shows and the authorize page loads again.
                        if (_isGetExpires == true)
                        {
                            if (_isGetToken == true)
                            {
                                GlobalIndicator.Instance.SetAndKeep("授权成功", true);
                                return;
                            }
                        }
                        GlobalIndicator.Instance.SetAndKeep("授权失败", true);


                        WebBrowserLogin2Weibo.Navigate(new Uri("https://api.t.sina.com.cn/oauth2/authorize?client_id=YOUR_WEIBO_APP_KEY&display=mobile&redirect_uri=http%3A%2F%2Fwww.callback.example/blank.php%2F%23weibo_back&response_type=token", UriKind.Absolute));
                    }
                    else
                    {
                        // Any other navigation shows progress until LoadCompleted removes it.
                        GlobalIndicator.Instance.SetProgress();
                    }
                };
                // This second handler runs on every navigation but the cancelled callback, whose
                // page never loads to remove the progress.
                WebBrowserLogin2Weibo.Navigating += (x, y) =>
                {
                    if (!y.Cancel)
                        GlobalIndicator.Instance.SetProgress();
                };
                WebBrowserLogin2Weibo.LoadCompleted += (x, y) =>
                {
                    GlobalIndicator.Instance.Remove();
                };

                // The authorize page is loaded ahead while not logged in, so it is ready when
                // publish opens the login panel.
                if (!xSetting.WeiboIsLogin)
                {
                    WebBrowserLogin2Weibo.Navigate(new Uri("https://api.t.sina.com.cn/oauth2/authorize?client_id=YOUR_WEIBO_APP_KEY&display=mobile&redirect_uri=http%3A%2F%2Fwww.callback.example/blank.php%2F%23weibo_back&response_type=token", UriKind.Absolute));
                }
                TextBoxWeiboContent.TextChanged += (x, y) =>
                {
                    this.TextBlockWeiboTextNumber.Text = string.Format(WeiboTextNumber, this.TextBoxWeiboContent.Text.Length);

                    // Past 140 characters the count grows from 20 to 28 to flag the length.
                    if (this.TextBoxWeiboContent.Text.Length > 140)
                    {
                        this.TextBlockWeiboTextNumber.FontSize = 28;
                    }
                    else
                    {
                        this.TextBlockWeiboTextNumber.FontSize = 20;
                    }
                };
                this.TextBlockNewsTitle.Text = item.Title;
                // Prefilled with the redirect link when the content gave one, else the item link,
                // then the quoted title. This runs only on the first share, so later shares keep
                // what the user typed.
                this.TextBoxWeiboContent.Text = ((RedirectLink.Length == 0 ? item.Link.ToString() : RedirectLink) + " “" + item.Title + "”");
            }

            // From the zoom view the zoomed picture is offered. Otherwise the first downloaded
            // image larger than 173 pixels on both sides is offered; with none, the checkbox is
            // hidden and unticked so nothing is uploaded.
            if (GridZoom.Visibility == System.Windows.Visibility.Visible)
            {
                this.BitmapImageShare = (ImageZoom.Source as BitmapImage);
                this.CheckBoxUploadPic.Visibility = System.Windows.Visibility.Visible;
                this.CheckBoxUploadPic.IsChecked = true;
            }
            else
            {
                var _img = this.ListImage.Where(
                    (i) => i.IsDownloadComplete == true && i.BitmapSource.PixelWidth > 173 && i.BitmapSource.PixelHeight > 173
                    ).FirstOrDefault();
                if (_img != null)
                {
                    this.BitmapImageShare = _img.BitmapSource;
                    this.CheckBoxUploadPic.Visibility = System.Windows.Visibility.Visible;
                    this.CheckBoxUploadPic.IsChecked = true;
                }
                else
                {
                    BitmapImageShare = null;
                    this.CheckBoxUploadPic.Visibility = System.Windows.Visibility.Collapsed;
                    this.CheckBoxUploadPic.IsChecked = false;
                }
            }
            // The preview follows the checkbox, shown only when there is a picture to upload.
            ImageShare2Weibo.Visibility = CheckBoxUploadPic.Visibility;
            ImageShare2Weibo.Source = BitmapImageShare;

            this.ApplicationBar = this.BarWeibo;
            this.GridShare2Weibo.Visibility = System.Windows.Visibility.Visible;
            this.GridZoom.Visibility = System.Windows.Visibility.Collapsed;
            this.GridSimpleContent.Visibility = System.Windows.Visibility.Collapsed;
        }

        /// <summary>
        /// Opens the item's link in the phone's browser, as ImageIE_Tap does.
        /// </summary>
        void IconButtonSourcePage_Click(object sender, EventArgs e)
        {
            Microsoft.Phone.Tasks.WebBrowserTask _wb = new Microsoft.Phone.Tasks.WebBrowserTask();

            _wb.Uri = item.Link;
            _wb.Show();
        }
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            // Captured before anything else because Init calls ResetIconButtonFavorite, which
            // reads a button of this bar.
            BarContent = this.ApplicationBar as ApplicationBar;
            // Loaded comes again when the page shows again (back from the browser), so what the
            // last load laid out goes before the article is laid out anew.
            SimReaderPanel.Children.Clear();
            ListImage.Clear();
            ListTextBlock.Clear();
            //正文加载
            Uri u = (PhoneApplicationService.Current.State["Item"]) as Uri;
            // The item is found in local storage by the link the previous page put under the
            // "Item" key of the application state.
            item = xSetting.localStorage.GetItemByLink(u);
            // An item without content shows the offline panel when offline, or starts a download
            // whose callback runs Init. An item with content is laid out at once. No item at all
            // sends the page back.
            if (item != null && !item.ContentXml.HasElements)
            {
                if (NewsLive.xSetting.Offline)
                {
                    scroller.Visibility = System.Windows.Visibility.Collapsed;

                    if (this.GridWeb.Visibility == System.Windows.Visibility.Collapsed)
                        this.ApplicationTitle.Text += " [离线内容]";
                    this.GridWeb.Visibility = System.Windows.Visibility.Visible;
                    this.TextBlockTitle.Text = item.Title;
                    this.TextBlockDesc.Text = item.Link.ToString();

                    this.TextBlockTip.Text = "离线内容无法找到，请打开IE浏览";

                    GlobalIndicator.Instance.Remove();
                }
                else
                {
                    GlobalIndicator.Instance.Set();
                    _client4content = new xClient();
                    _client4content.BeginContent(item.Link, _client4content_End);
                }
            }
            else if (item != null)
            {
                Init(item.ContentXml.FirstNode as XElement);
            }
            else
            {
                this.NavigationService.GoBack();
            }
            // Exceptions from these settings steps are swallowed so the page still shows. The
            // slider holds the offset from the original size: saved 24 with original 20 puts it at
            // 4.
            try
            {
                TiltEffect.TiltableItems.Add(typeof(Image));
                // Setting the slider raises SliderFontSize_ValueChanged, which does nothing until
                // MenuFontSize_Click has created the timer.
                SliderFontSize.Value = xSetting.NewsContentFontSize - xSetting.FontSizeOriginal;
                SliderContrast.Value = xSetting.Contrast;
                xSetting.ContrastWith(GridContrastMask);
            }
            catch
            {
            }
        }

        private void ImageIE_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            Microsoft.Phone.Tasks.WebBrowserTask _wb = new Microsoft.Phone.Tasks.WebBrowserTask();

            _wb.Uri = item.Link;
            _wb.Show();
        }

        /// <summary>
        /// Back first closes overlays: the zoom, share or login panel returns to the article and
        /// its bar; otherwise an open font or contrast panel is hidden by its storyboard. Only with
        /// none open does the page navigate back. The null test allows a call without event args.
        /// </summary>
        private void PhoneApplicationPage_BackKeyPress(object sender, CancelEventArgs e)
        {
            if (GridZoom.Visibility == System.Windows.Visibility.Visible ||
                GridShare2Weibo.Visibility == System.Windows.Visibility.Visible ||
                GridLogin2Weibo.Visibility == System.Windows.Visibility.Visible
                )
            {
                if (e != null) { e.Cancel = true; }
                this.GridZoom.Visibility = System.Windows.Visibility.Collapsed;
                this.GridShare2Weibo.Visibility = System.Windows.Visibility.Collapsed;
                this.GridLogin2Weibo.Visibility = System.Windows.Visibility.Collapsed;

                this.GridSimpleContent.Visibility = System.Windows.Visibility.Visible;
                this.ApplicationBar = this.BarContent;
            }
            else if (this.GridFontSize.Opacity == 1 || this.GridContrast.Opacity == 1)
            {
                if (e != null) { e.Cancel = true; }
                if (this.GridFontSize.Opacity == 1)
                {
                    this.Ani_FontSize_Hide.Begin();
                }
                if (this.GridContrast.Opacity == 1)
                {
                    this.Ani_Contrast_Hide.Begin();
                }
            }
        }

        /// <summary>
        /// Frees each image's cache and clears item so delayed callbacks see a closed page.
        /// </summary>
        private void PhoneApplicationPage_Unloaded(object sender, RoutedEventArgs e)
        {
            foreach (xImage _i in ListImage)
            {
                _i.ClearCache();
            }
            item = null;
        }


        /// <summary>
        /// Hides the contrast panel if open, then shows the font panel and focuses its slider when
        /// the storyboard ends, so losing focus later hides it again. The completed handler removes
        /// itself, and the timer is built on the first call.
        /// </summary>
        private void MenuFontSize_Click(object sender, EventArgs e)
        {
            if (this.GridContrast.Opacity == 1)
            {
                this.Ani_Contrast_Hide.Begin();
            }
            //2012-7-7 无法子线刷新UI
            EventHandler shown = null;
            shown = (x, y) =>
            {
                this.SliderFontSize.Focus();
                this.Ani_FontSize_Show.Completed -= shown;
            };
            this.Ani_FontSize_Show.Completed += shown;
            this.Ani_FontSize_Show.Begin();
            if (this.TimerFontSize == null)
            {
                this.TimerFontSize = new DispatcherTimer();
                TimerFontSize.Interval = TimeSpan.FromSeconds(0.5);
                TimerFontSize.Tick += (x, y) =>
                {
                    foreach (var _x in this.ListTextBlock)
                    {
                        // Convert.ToInt32 rounds the slider value: original 20 with slider 3.6
                        // gives 20 + 4 = 24, which is also saved as the new default.
                        _x.FontSize = xSetting.FontSizeOriginal + Convert.ToInt32(this.SliderFontSize.Value);
                    }
                    xSetting.NewsContentFontSize = xSetting.FontSizeOriginal + Convert.ToInt32(this.SliderFontSize.Value);
                    this.TimerFontSize.Stop();
                };
            }
        }

        /// <summary>
        /// Restarting pushes the resize another half second past the last change.
        /// </summary>
        private void SliderFontSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (this.TimerFontSize != null)
            {
                this.TimerFontSize.Stop();
                this.TimerFontSize.Start();
            }
        }

        /// <summary>
        /// Leaving the slider hides the panel; focus was given to it when the show storyboard
        /// ended.
        /// </summary>
        private void SliderFontSize_LostFocus(object sender, RoutedEventArgs e)
        {
            this.Ani_FontSize_Hide.Begin();
        }

        /// <summary>
        /// Hides the font panel if open, then shows the contrast panel and focuses its slider once
        /// the storyboard ends; the completed handler removes itself.
        /// </summary>
        private void MenuContrast_Click(object sender, EventArgs e)
        {
            if (this.GridFontSize.Opacity == 1)
            {
                this.Ani_FontSize_Hide.Begin();
            }
            EventHandler shown = null;
            shown = (x, y) =>
            {
                this.SliderContrast.Focus();
                this.Ani_Contrast_Show.Completed -= shown;
            };
            this.Ani_Contrast_Show.Completed += shown;
            this.Ani_Contrast_Show.Begin();
        }

       

        /// <summary>
        /// The null test covers ValueChanged firing while the XAML is still loading, before the
        /// mask element is assigned. Each change is saved and applied to the mask at once.
        /// </summary>
        private void SliderContrast_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (this.GridContrastMask != null)
            {
                xSetting.Contrast = e.NewValue;
                xSetting.ContrastWith(GridContrastMask);
            }
        }

        private void SliderContrast_LostFocus(object sender, RoutedEventArgs e)
        {
            this.Ani_Contrast_Hide.Begin();
        }

        /// <summary>
        /// The button at index 1 of the article bar is the favorite button; its text and icon
        /// follow item.IsFavorite. Does nothing when item is null.
        /// </summary>
        private void ResetIconButtonFavorite()
        {
            var _btn = this.BarContent.Buttons[1] as ApplicationBarIconButton;

            if (item != null)
            {
                if (item.IsFavorite)
                {
                    _btn.Text = "去除收藏";
                    _btn.IconUri = new Uri("/image/favs.sub.png", UriKind.Relative);
                }
                else
                {
                    _btn.Text = "添加收藏";
                    _btn.IconUri = new Uri("/image/favs.add.png", UriKind.Relative);
                }
            }
        }
        /// <summary>
        /// Toggles the favorite flag. Offline or with sync off only a message is shown; otherwise
        /// the unsynced favorites from local storage are sent and a message shows when the client
        /// reports back. The button is refreshed either way.
        /// </summary>
        private void IconButtonFavorite_Click(object sender, EventArgs e)
        {
            item.IsFavorite = !item.IsFavorite;
            if (xSetting.Offline || !xSetting.SyncFavorite)
            {
                if (item.IsFavorite)
                {
                    GlobalIndicator.Instance.SetAndKeep("已添加到收藏", true);
                }
                else
                {
                    GlobalIndicator.Instance.SetAndKeep("从收藏中删除", true);
                }
            }
            else
            {
                if (xSetting.SyncFavorite)
                {
                    GlobalIndicator.Instance.SetProgress();
                    xClient _client = new xClient();
                    _client.BeginFavorite(xSetting.localStorage.GetUnsyncFavorite(), () =>
                    {
                        GlobalIndicator.Instance.SetAndKeep("已同步收藏", true);
                    });
                }
            }
            ResetIconButtonFavorite();
        }

    }
}
