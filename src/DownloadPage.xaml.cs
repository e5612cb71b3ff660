/*
 * Downloads news for offline reading as a chain of asynchronous steps, each started from the
 * previous step's callback. Start asks an xClient how many items fall in the chosen time window.
 * Step 1 then requests items in batches, stores each batch locally, and collects tile image URLs
 * and in-content image URLs with their referer. Step 2 fetches the tile images into the image
 * cache one at a time, and step 3 does the same for content images when that option is on.
 * Complete saves the storage indexes and switches the app to offline mode. All steps share the
 * page fields for lists, indexes and progress, and IsStop with RunNumber lets stop, a network
 * failure or unload end a run whose callbacks are still pending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Xml.Linq;
using NewsLive.DataInformaton;
using System.IO;
using ImageTools;

namespace NewsLive
{
    /// <summary>
    /// 提供异步下载至本地的功能
    /// 流程共三步：
    /// 1. 将数据写入本地文件
    /// 2. 将缩略图下载至缓存
    /// 3. 将全文图片下载到缓存
    /// </summary>
    public partial class DownloadPage : Microsoft.Phone.Controls.PhoneApplicationPage
    {
        /// <summary>
        /// 点击开始时按钮
        /// </summary>
        Microsoft.Phone.Shell.ApplicationBarIconButton ButtonStart;

        /// <summary>
        /// 点击停止时按钮
        /// </summary>
        Microsoft.Phone.Shell.ApplicationBarIconButton ButtonStop;

        /// <summary>
        /// 下载页面的数据视图
        /// </summary>
        DownloadViewModel downloadViewModel;

        /// <summary>
        /// 开始时间
        /// </summary>
        DateTime Begin_pubDate;

        /// <summary>
        /// 结束时间
        /// </summary>
        DateTime End_pubDate;

        /// <summary>
        /// 当前时间
        /// </summary>
        DateTime current_pubDate;

        /// <summary>
        /// 范围
        /// </summary>
        DownloadContentRangeViewModel ContentRange;

        /// <summary>
        /// 是否下载内容大图
        /// </summary>
        bool DownloadContentImage;

        /// <summary>
        /// 正在下载状态跳出标记
        /// </summary>
        bool IsStop;

        /// <summary>
        /// 第几次开始下载：停止后又开始时，上一次仍在途中的回调据此跳出
        /// </summary>
        int RunNumber;

        /// <summary>
        /// 小图集合
        /// </summary>
        List<string> ListSmallImage;

        /// <summary>
        /// 大图结构
        /// </summary>
        struct CONTENT_IMAGE_STRUCT
        {
            /// <summary>
            /// Image address collected in step 1; referer is the item's link, sent as the Referer
            /// header when step 3 fetches url.
            /// </summary>
            public string url;
            public string referer;
        }

        /// <summary>
        /// 大图集合
        /// </summary>
        List<CONTENT_IMAGE_STRUCT> ListContentImage;

        /// <summary>
        /// 当前小图索引
        /// </summary>
        int currentSmallImageIndex;

        /// <summary>
        /// 当前大图索引
        /// </summary>
        int currentContentImageIndex;

        /// <summary>
        /// 页面初始化
        /// </summary>
        public DownloadPage()
        {
            InitializeComponent();

            #region 主题切换
            // Only when theming is enabled is the background replaced; otherwise whatever
            // LayoutRoot has from XAML stays.
            if (xSetting.EnabledTheme)
            {
                if (xSetting.PhoneThemeLightVisibility == Visibility.Visible)
                {
                    ImageBrush bg = new ImageBrush();
                    bg.ImageSource = new System.Windows.Media.Imaging.BitmapImage() { UriSource = new Uri("/image/Background_light.jpg", UriKind.Relative) };
                    LayoutRoot.Background = bg;
                }
                else
                {
                    ImageBrush bg = new ImageBrush();
                    bg.ImageSource = new System.Windows.Media.Imaging.BitmapImage() { UriSource = new Uri("/image/Background_dark.jpg", UriKind.Relative) };
                    LayoutRoot.Background = bg;
                }
            }
            #endregion
            
            downloadViewModel = new DownloadViewModel();
            this.ListContentRange.ItemsSource = downloadViewModel.ContentRange.ToArray();
            List<DownloadTimeRangeViewModel> items = new List<DownloadTimeRangeViewModel>();
            // Tag is what ButtonStart_Click switches on to compute the window; Text is only what
            // the list shows.
            items.Add(new DownloadTimeRangeViewModel() { Text = "1个小时内", Tag = "1Hour" });
            items.Add(new DownloadTimeRangeViewModel() { Text = "3个小时内", Tag = "3Hour" });
            items.Add(new DownloadTimeRangeViewModel() { Text = "6个小时内", Tag = "6Hour" });
            items.Add(new DownloadTimeRangeViewModel() { Text = "12个小时内", Tag = "12Hour" });
            items.Add(new DownloadTimeRangeViewModel() { Text = "24个小时内", Tag = "24Hour" });
            items.Add(new DownloadTimeRangeViewModel() { Text = "今天内", Tag = "Today" });
            this.ListTimeRange.ItemsSource = items.ToArray();
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            xSetting.ContrastWith(GridContrastMask);

            // Application bar buttons are reached by position (0 start, 1 stop), so both click
            // handlers and ButtonStop_Click's resets depend on Loaded having run first.
            this.ButtonStart = this.ApplicationBar.Buttons[0] as Microsoft.Phone.Shell.ApplicationBarIconButton;
            this.ButtonStop = this.ApplicationBar.Buttons[1] as Microsoft.Phone.Shell.ApplicationBarIconButton;
        }

        private void ButtonStart_Click(object sender, EventArgs e)
        {
            ButtonStart.IsEnabled = false;
            ButtonStop.IsEnabled = true;
            IsStop = false;
            // Bumping RunNumber makes every callback that captured the previous value return
            // without acting, even one that arrives after this new run has begun.
            RunNumber++;
            // Fresh lists so URLs gathered by an earlier run are not fetched again.
            ListSmallImage = new List<string>();
            ListContentImage = new List<CONTENT_IMAGE_STRUCT>();
            // Assumes an item is selected. Example: at 14:30 with "3Hour" the window is 11:30 to
            // 14:30; "Today" starts at midnight. A Tag with no case leaves both dates at their
            // previous values.
            switch (((DownloadTimeRangeViewModel)ListTimeRange.SelectedItem).Tag)
			{
			case "Today":
                Begin_pubDate = DateTime.Now.Date;
                End_pubDate = DateTime.Now;
				break;
            case "48Hour":
                Begin_pubDate = DateTime.Now.Subtract(TimeSpan.FromHours(48));
                End_pubDate = DateTime.Now;
                break;
			case "24Hour":
                Begin_pubDate = DateTime.Now.Subtract(TimeSpan.FromHours(24));
                End_pubDate = DateTime.Now;
				break;
            case "12Hour":
                Begin_pubDate = DateTime.Now.Subtract(TimeSpan.FromHours(12));
                End_pubDate = DateTime.Now;
                break;
            case "6Hour":
                Begin_pubDate = DateTime.Now.Subtract(TimeSpan.FromHours(6));
                End_pubDate = DateTime.Now;
                break;
            case "3Hour":
                Begin_pubDate = DateTime.Now.Subtract(TimeSpan.FromHours(3));
                End_pubDate = DateTime.Now;
                break;
            case "1Hour":
                Begin_pubDate = DateTime.Now.Subtract(TimeSpan.FromHours(1));
                End_pubDate = DateTime.Now;
                break;
			}

            // Category is checked before Source in every request, so an item with both set filters
            // by Category.
            ContentRange = ListContentRange.SelectedItem as DownloadContentRangeViewModel;
            
            // Options are copied into fields here; the disabled controls cannot change during the
            // run, and ButtonStop_Click re-enables them.
            DownloadContentImage = CheckContentImage.IsChecked.Value;
            ListTimeRange.IsEnabled = false;
            ListContentRange.IsEnabled = false;
            CheckContentImage.IsEnabled = false;

            GlobalIndicator.Instance.Set("正在下载，请不要离开此页面");
            Start();
        }

        private void ButtonStop_Click(object sender, EventArgs e)
        {
            // Also used as the general reset with null arguments. Setting IsStop does not cancel a
            // request in flight; its callback returns early instead, and so does one that a new
            // Start (a new RunNumber) overtakes.
            GlobalIndicator.Instance.Remove();
            ButtonStart.IsEnabled = true;
            ButtonStop.IsEnabled = false;
            IsStop = true;
            CheckDownloadStep1.IsChecked = false;
            CheckDownloadStep2.IsChecked = false;
            CheckDownloadStep3.IsChecked = false;
            ListTimeRange.IsEnabled = true;
            ListContentRange.IsEnabled = true;
            CheckContentImage.IsEnabled = true;
        }

        void Start()
        {
            //记录条数
            xClient xc = new xClient();
            // Captured so the callback can tell whether it still belongs to the current run.
            int run = RunNumber;
            Action action = () =>
                {
                    if (IsStop || run != RunNumber) return;
                    if (!xc.ActionError)
                    {
                        // Maximum is the server's count, and step 1 adds each batch's size to
                        // Value, so the bar tracks items received.
                        ProgressDownload.Maximum = xc.responseCount;
                        // Step 1 uses current_pubDate as the upper bound of each request, starting
                        // from the window's end.
                        current_pubDate = this.End_pubDate;
                        StartWithStep1();
                    }
                    else
                    {
                        GlobalIndicator.Instance.SetAndKeep("网络连接失败，下载过程取消", TimeSpan.FromSeconds(7), true);
                        // ButtonStop_Click doubles as the reset that unlocks the controls after a
                        // failure.
                        ButtonStop_Click(null, null);
                    }
                };

            //由时间计算当前连接数量
            if (ContentRange.Category != null)
                xc.BeginCount(this.Begin_pubDate, this.End_pubDate, ContentRange.Category, action);
            else if (ContentRange.Source != null)
                xc.BeginCount(this.Begin_pubDate, this.End_pubDate, ContentRange.Source, action);
            else
                xc.BeginCount(this.Begin_pubDate, this.End_pubDate, action);        
        }

        /// <summary>
        /// Each request covers Begin_pubDate to current_pubDate; after a non-empty batch the bound
        /// moves to that batch's last pubDate and the method calls itself. Example: window 11:30 to
        /// 14:30, batch ending at 13:05, next request 11:30 to 13:05. It stops at the first empty
        /// batch.
        /// </summary>
        void StartWithStep1()
        {
            //下载文本信息（文档型，可能有上千行）
            xClient xc = new xClient();
            int run = RunNumber;
            Action action = () =>
                {
                    if (IsStop || run != RunNumber) return;
                    if (!xc.ActionError)
                    {
                        int itemscount = xc.responseItem.Count();
                        if (itemscount > 0)
                        {
                            current_pubDate = xc.responseItem.Last().pubDate;
                            foreach (ItemInformation item in xc.responseItem)
                            {
                                // Each of the three tile images is added only when set; duplicates
                                // are not removed here but step 2 skips ones already cached.
                                if (item.Tile.Front != null)
                                    this.ListSmallImage.Add(item.Tile.Front.ToString());
                                if (item.Tile.Back != null)
                                    this.ListSmallImage.Add(item.Tile.Back.ToString());
                                if (item.Tile.Banner != null)
                                    this.ListSmallImage.Add(item.Tile.Banner.ToString());
                                // Content images come from root/content/image elements; the
                                // referer is root/link's text, falling back to the item's Link
                                // when that element is missing.
                                XElement root = item.ContentXml.Element("root");
                                if (root != null && root.Element("content") != null)
                                {
                                    XElement xlink = root.Element("link");
                                    string link = xlink != null ? xlink.Value : item.Link.ToString();
                                    IEnumerable<XElement> images = root.Element("content").Elements("image");
                                    foreach (XElement i in images)
                                        this.ListContentImage.Add(new CONTENT_IMAGE_STRUCT() { url = i.Value, referer = link });
                                }
                            }
                            ProgressDownload.Value += itemscount;
                            // Batch is written to local storage before the next request, so items
                            // already received stay stored if the run stops.
                            xSetting.localStorage.AddToLocal(xc.responseItem);
                            StartWithStep1();
                        }
                        else
                        {
                            // Empty batch ends step 1: progress is reset and rescaled to the
                            // number of tile image URLs collected.
                            CheckDownloadStep1.IsChecked = true;
                            ProgressDownload.Value = 0;
                            currentSmallImageIndex = 0;
                            ProgressDownload.Maximum = ListSmallImage.Count;
                            StartWithStep2();
                        }
                    }
                    else
                    {
                        GlobalIndicator.Instance.SetAndKeep("网络连接失败，下载过程取消", TimeSpan.FromSeconds(7), true);
                        ButtonStop_Click(null, null);
                    }
                };

            if (ContentRange.Category != null)
                xc.BeginGetCategory(this.Begin_pubDate, current_pubDate, ContentRange.Category, action, true);
            else if (ContentRange.Source != null)
                xc.BeginGetCategorySource(this.Begin_pubDate, current_pubDate, ContentRange.Source, action, true);
            else
                xc.BeginGet(this.Begin_pubDate, current_pubDate, action, true);
        }

        void StartWithStep2()
        {
            // Stop is honoured here between images; the callback below checks only RunNumber, then
            // lands on this check.
            if (IsStop) return;
            int run = RunNumber;
            // Walks the list one image at a time by index, so at most one request is in flight.
            if (currentSmallImageIndex < ListSmallImage.Count)
            {
                Uri u = new Uri(ListSmallImage[currentSmallImageIndex]);
                // Cached images are counted as done without a network request.
                if (xSetting.localStorage.ExistsImageCache(u))
                {
                    currentSmallImageIndex++;
                    ProgressDownload.Value++;
                    // The next one comes in a new UI-thread turn, so a long run of cached images
                    // does not deepen the stack.
                    Extensions.UIThreadInvoke(() => { if (run == RunNumber) StartWithStep2(); });
                }
                else
                {
                    // New WebClient per image, each with its own completion handler.
                    WebClient downloader = new WebClient();
                    downloader.OpenReadCompleted += (object x, OpenReadCompletedEventArgs y) =>
                        {
                            if (run != RunNumber) return;
                            // Failed or cancelled downloads still advance the index, so one bad
                            // URL does not halt the step.
                            if (!y.Cancelled && y.Error == null)
                                xSetting.localStorage.SaveImageToCache(u, y.Result);
                            currentSmallImageIndex++;
                            ProgressDownload.Value++;
                            StartWithStep2();
                        };
                    downloader.OpenReadAsync(u);
                }
            }
            else
            {
                // Step 2 done; the bar is rescaled to the content image count before step 3.
                CheckDownloadStep2.IsChecked = true;
                ProgressDownload.Value = 0;
                currentContentImageIndex = 0;
                ProgressDownload.Maximum = ListContentImage.Count;
                StartWithStep3();
            }
        }
        void StartWithStep3()
        {
            if (IsStop) return;
            int run = RunNumber;
            // With the content image option off, step 3 ends at once even though its list was
            // filled and the bar rescaled; an empty list ends it the same way.
            if (!DownloadContentImage || currentContentImageIndex >= ListContentImage.Count)
            {
                CheckDownloadStep3.IsChecked = true;
                Complete();
                return;
            }
            CONTENT_IMAGE_STRUCT cis = ListContentImage[currentContentImageIndex];
            Uri u = new Uri(cis.url);
            if (xSetting.localStorage.ExistsImageCache(u))
            {
                currentContentImageIndex++;
                ProgressDownload.Value++;
                // Queued as a new UI-thread turn, like step 2, so a long run of cached images does
                // not deepen the stack.
                Extensions.UIThreadInvoke(() => { if (run == RunNumber) StartWithStep3(); });
            }
            else
            {
                WebClient downloader = new WebClient();
                // Some image hosts check the Referer, so the article link collected in step 1 is
                // sent with the request.
                downloader.Headers[HttpRequestHeader.Referer] = cis.referer;
                downloader.OpenReadCompleted += (object x, OpenReadCompletedEventArgs y) =>
                    {
                        if (run != RunNumber) return;
                        if (!y.Cancelled && y.Error == null)
                        {
                            // GIFs are converted to JPEG before caching; if conversion returns
                            // null nothing is cached, yet the index still advances.
                            if (xImage.IsGIF(y.Result))
                            {
                                MemoryStream ms = xImage.Gif2Jpeg(y.Result);
                                if (ms != null)
                                    xSetting.localStorage.SaveImageToCache(u, ms);
                            }
                            else
                                xSetting.localStorage.SaveImageToCache(u, y.Result);
                        }
                        currentContentImageIndex++;
                        ProgressDownload.Value++;
                        StartWithStep3();
                    };
                downloader.OpenReadAsync(u);
            }
        }

        void Complete()
        {
            // Final work is delayed 0.1 s on the UI thread and skipped if a newer run has started
            // meanwhile.
            int run = RunNumber;
            Action action = () =>
                {
                    if (run != RunNumber) return;
                    ProgressDownload.Value = ProgressDownload.Maximum;
                    // Resets the buttons and controls; setting IsStop here is harmless because no
                    // step is still running.
                    ButtonStop_Click(null, null);
                    // Offline makes ImageProperties load only from the cache and skip network
                    // downloads.
                    xSetting.Offline = true;
                    // Storage indexes are written only at completion, after all steps.
                    xSetting.localStorage.SaveLocalXml();
                    xSetting.localStorage.SaveImageXml();
                    MessageBox.Show("下载完毕，已经自动设定为离线浏览模式！");                    
                };
            action.UIThreadInvoke(TimeSpan.FromSeconds(0.1));
        }

        /// <summary>
        /// 页面销毁时进行的操作
        /// </summary>
        private void PhoneApplicationPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Leaving the page stops the run; pending image callbacks fall through to the IsStop
            // check at the top of the next step call.
            ButtonStop_Click(null, null);
        }
    }
}
