/*
 * Shows news items as a sideways-scrolling wall of picture tiles, kept in a view model that
 * xSetting holds across page instances. Refresh fetches pages of items from the client, or takes
 * them from local storage when the fetch fails, and appends them to Items and to the parallel
 * listItemInfo list. RefreshImage then works through the visible columns one tile per pass and
 * loads its images through DownloadImage, from the cache first and otherwise from the web. Scroll
 * events drive both: nearing the end fetches more, and stopping reloads images and may trim the
 * oldest column. Tapping a tile opens a details panel through storyboards, and tapping the panel
 * opens the article.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Input;
using ImageTools;
using ImageTools.Utils;
using ImageTools.IO;
using ImageTools.IO.Gif;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using NewsLive.DataInformaton;
using System.IO;
using System.Windows.Media.Imaging;

namespace NewsLive
{
    public partial class GalleryPage : PhoneApplicationPage
    {
        private const int TileWidth = 173;
        private const int TileBannerWidth = 358;
        private const int TileHeight = 173;
        /// <summary>
        /// Tiles stacked in each column of the wall: 4 in portrait, 2 in landscape. RefreshImage
        /// uses it to turn a column number into an item index, and the scroll-stop handler uses it
        /// to know how many items make up one column.
        /// </summary>
        private int TileRowHeight;
        /// <summary>
        /// Upper date bound for the next fetch. It moves to the pubDate of the last item of each
        /// page so the next page follows on, and currentItem_Tap resets it before an article opens.
        /// </summary>
        DateTime currentDate;
        /// <summary>
        /// How many stored items the offline fallback has already handed out.
        /// </summary>
        int localSkip;
        xClient client; GalleryViewModel DataContextViewModel;
        ScrollBar scrollBar;
        bool IsScrolling = false;
        bool IsShowImage = false;
        /// <summary>
        /// One entry per item in DataContextViewModel.Items, in the same order; Done marks that
        /// image loading has started for that tile. Items must be added to and removed from both
        /// lists together, or indices point at the wrong tile.
        /// </summary>
        List<ITEM_INFO> listItemInfo;

        /// <summary>
        /// The tapped item and its container, set in ListBoxItem_Tap and read once the hide
        /// storyboard completes and when the details panel is tapped.
        /// </summary>
        ItemInformation currentItem;
        ListBoxItem currentlistBoxItem;

        public GalleryPage()
        {
            InitializeComponent();
            client = new xClient();
            // The view model outlives this page, so a new instance reuses it; the Unloaded handler
            // empties its Items, which makes Loaded fetch again.
            if (xSetting.galleryViewModel == null)
                xSetting.galleryViewModel = new GalleryViewModel();
            DataContext = xSetting.galleryViewModel;
            DataContextViewModel = xSetting.galleryViewModel;
            listItemInfo = new List<ITEM_INFO>();
            var storage = xSetting.localStorage;
            TileRowHeight = 4;
            // The details panel starts hidden, and ListBoxItem_Tap only reacts while it is
            // collapsed.
            gridItemInfo.Visibility = Visibility.Collapsed;
            currentDate = DateTime.Now;
        }

        #region Init
        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            scrollViewer.Opacity = 1;
            xSetting.ContrastWith(GridContrastMask);
            // LockDirection_Click only ever stores None, Portrait or Landscape, so these three
            // cases cover every value it writes.
            switch (xSetting.LockDirection)
            {
                case PageOrientation.None:
                    SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
                    break;
                case PageOrientation.Portrait:
                    SupportedOrientations = SupportedPageOrientation.Portrait;
                    break;
                case PageOrientation.Landscape:
                    SupportedOrientations = SupportedPageOrientation.Landscape;
                    break;
            }
            ResetLockDirection();
            // Fetches only when the shared view model is empty, so a page reached with items
            // already loaded keeps them.
            if (DataContextViewModel.Items.Count == 0)
                Refresh();
        }
        #endregion

        #region  Image

        private void Refresh()
        {
            // Skips the call while a request is in progress, so the many triggers (scrolling,
            // timers, recursion) never stack requests.
            if (client.Connecting)
                return;
            ProgressBarStatus.Start();
            // Asks for items between DateTime.MinValue and currentDate; all the work below runs in
            // the completion callback.
            client.BeginGet(DateTime.MinValue, currentDate, () =>
            {
                ProgressBarStatus.Stop();
                IEnumerable<ItemInformation> item = null;
                if (client.ActionError)
                {
                    // Offline fallback pages through the stored news, 10 a call from where the last
                    // call stopped, and comes to rest when they run out.
                    item = xSetting.localStorage.GetNewItem(localSkip + 10).Skip(localSkip);
                    localSkip += 10;
                    if (item.Count() == 0)
                        return;
                }
                else
                {
                    item = client.responseItem;
                    if (item.Count() == 0)
                        return;
                    currentDate = item.Last().pubDate;
                }
                // Only items with a front image are shown. If a whole page has none, Refresh runs
                // again at once; currentDate or localSkip has already advanced, so that call gets
                // the following page.
                item = item.Where(w => w.Tile.Front != null);
                if (item.Count() == 0)
                {
                    this.Refresh();
                    return;
                }
                // New entries start with Done false so RefreshImage will pick them up.
                listItemInfo.AddRange(item.Select(q => new ITEM_INFO
                {
                    Done = false,
                    item = q
                }));
                // Hands the client's whole response to local storage through ThreadInvoke, not
                // just the filtered items.
                Extensions.ThreadInvoke(() =>
                {
                    xSetting.localStorage.AddToLocal(client.responseItem);
                });
                // Items grows by exactly the items just added to listItemInfo, keeping the two
                // lists index-aligned.
                DataContextViewModel.Items.AddRange(item);
                GlobalIndicator.Instance.Remove();
                GalleryItems.UpdateLayout();
                RefreshImage();
                // Keeps fetching, 0.1 s apart, while a page yields fewer than 3 items or the wall
                // holds fewer than 15. Example: pages of 10 give 10 items, so another fetch runs;
                // at 20 it stops. The synthetic 0→1 value change then reruns the near-end check,
                // fetching more if the view already sits close to the end.
                if (item.Count() < 3 || DataContextViewModel.Items.Count < 15)
                    Extensions.UIThreadInvoke(() =>
                    {
                        Refresh();
                    }, TimeSpan.FromSeconds(0.1));
                else
                    scrollBar_ValueChanged(null, new RoutedPropertyChangedEventArgs<double>(0, 1));
            }, false);
        }
        private void RefreshImage()
        {
            // Loading waits while the wall scrolls, because the NotScrolling handler restarts it,
            // and IsShowImage keeps two passes from running at once.
            if (IsScrolling || IsShowImage)
            {
                if (IsScrolling)
                    Debug.WriteLine("Canceled image download process because of scrolling");
                return;
            }
            IsShowImage = true;
            // Pads the viewport 20 px on each side and converts it to 370-px column numbers, then
            // to item indices. Example: offset 800, width 480, portrait: start 780/370 → column 2,
            // end 1280/370 → column 3, indices 8 to (3+1)*4−1 = 15.
            double startX = scrollViewer.HorizontalOffset - 20;
            double endX = startX + scrollViewer.ActualWidth + 20;
            int columnWidth = 370;
            startX = startX / columnWidth;
            endX = endX / columnWidth;
            if (startX < 0) startX = 0;
            startX = Math.Floor(startX);
            endX = Math.Floor(endX);
            startX *= TileRowHeight;
            endX = (endX + 1) * TileRowHeight - 1;
            int index = -1;
            // Picks the first tile in that range whose images have not been started.
            for (int i = Convert.ToInt32(startX); i < Convert.ToInt32(endX + 1); i++)
            {
                if (i >= listItemInfo.Count)
                    break;
                if (listItemInfo[i].Done == false)
                {
                    index = i; break;
                }
            }
            if (index >= 0 && index <= DataContextViewModel.Items.Count)
            {
                // The container is null when the list has not generated one for that index; the
                // entry stays not Done so a later pass retries it.
                var target = GalleryItems.ItemContainerGenerator.ContainerFromIndex(index);
                if (target == null)
                {
                    IsShowImage = false;
                    return;
                }
                var col = target.GetVisualChildCollection<Image>();
                // The tile template is expected to hold three Images: col[0] front, col[1] back,
                // col[2] banner. A banner replaces both front and back.
                if (col.Count == 3)
                {
                    var info = listItemInfo[index];
                    if (info.item.Tile.Banner != null)
                        DownloadImage(new IMAGE_LINK_INFO()
                        {
                            URL = info.item.Tile.Banner,
                            image = col[2],
                            Downloaded = false
                        });
                    else
                    {
                        if (info.item.Tile.Front != null)
                            DownloadImage(new IMAGE_LINK_INFO()
                            {
                                URL = info.item.Tile.Front,
                                image = col[0],
                                Downloaded = false
                            });
                        if (info.item.Tile.Back != null)
                            DownloadImage(new IMAGE_LINK_INFO()
                            {
                                URL = info.item.Tile.Back,
                                image = col[1],
                                Downloaded = false
                            });
                    }
                    // ITEM_INFO is a struct, so the list element is copied out, changed and
                    // written back; a field of a list element cannot be assigned in place.
                    var tempitem = listItemInfo[index];
                    tempitem.Done = true;
                    listItemInfo[index] = tempitem;
                }
                // The flag is cleared before scheduling the next pass 10 ms later, so that pass is
                // not turned away; passes continue until no visible tile is pending.
                IsShowImage = false;
                Extensions.UIThreadInvoke(() =>
                {
                    RefreshImage();
                }, TimeSpan.FromSeconds(0.01));
            }
            else
                IsShowImage = false;
        }
        void DownloadImage(IMAGE_LINK_INFO info)
        {
            var url = info.URL;
            // The cache is tried first; offline with no cached copy, the tile keeps its
            // placeholder.
            var stream = xSetting.localStorage.LoadImageFromCache(url);
            if ((xSetting.Offline && stream == null))
                return;
            // Decodes the stream into a bitmap and swaps it in only when the image's parent has
            // exactly one Canvas, the placeholder, which is then collapsed. Any decode error is
            // swallowed, leaving the placeholder.
            Action<Stream> show = (source) =>
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.CreateOptions = BitmapCreateOptions.DelayCreation;
                    bitmap.SetSource(source);
                    var col = info.image.Parent.GetVisualChildCollection<Canvas>();
                    if (col.Count == 1)//检查是否已经含有图片
                    {
                        col.First().Visibility = Visibility.Collapsed;
                        info.image.Source = bitmap;
                        info.image.Visibility = Visibility.Visible;
                    }
                }
                catch
                {
                }
            };
            // A cached image is shown from the cache, offline or online, and is not downloaded.
            if (stream != null)
            {
                // The cached stream is disposed once show has set it as the bitmap source.
                using (stream)
                    show(stream);
                return;
            }
            WebClient wc = new WebClient();//其次下载图片并替换原有图片
            // Only a completed, error-free download is shown. A failed one leaves the placeholder,
            // and since RefreshImage already marked the tile Done, it is not retried.
            wc.OpenReadCompleted += (s, args) =>
            {
                if (!args.Cancelled && args.Error == null)
                    show(args.Result);
            };
            wc.OpenReadAsync(url);
        }
        #endregion


        #region LoadScource

        private void ScrollViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // Finds the horizontal scrollbar to watch the position and subscribes to the template
            // root's ScrollStates group to learn when scrolling starts and stops.
            var scrollViewer = sender as ScrollViewer;
            var cols = scrollViewer.GetVisualChildCollection<ScrollBar>();
            foreach (var col in cols)
                // The wall scrolls sideways, so the horizontal bar tracks the position.
                if (col.Orientation == System.Windows.Controls.Orientation.Horizontal)
                {
                    scrollBar = col;
                    scrollBar.ValueChanged += new RoutedPropertyChangedEventHandler<double>(scrollBar_ValueChanged);
                    break;
                }
            var scrollbarRoot = VisualTreeHelper.GetChild(scrollViewer, 0) as FrameworkElement;
            if (scrollbarRoot != null)
            {
                var v = VisualStateManager.GetVisualStateGroups(scrollbarRoot);
                foreach (VisualStateGroup g in v)
                    if (g.Name == "ScrollStates")
                        g.CurrentStateChanged += new EventHandler<VisualStateChangedEventArgs>(scrollStateGroup_CurrentStateChanged);
            }
        }
        void scrollBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Fetches more only when moving forward and within 1432 px of Maximum. Example:
            // Maximum 5000, value 3600 > 3568, so Refresh runs; Refresh ignores it if a request is
            // in progress.
            if ((e.NewValue > e.OldValue) && (scrollBar.Value > scrollBar.Maximum - 1432))
            {
                Refresh();
            }
        }
        void scrollStateGroup_CurrentStateChanged(object sender, VisualStateChangedEventArgs e)
        {
            // Any state other than NotScrolling marks the wall as scrolling, which pauses
            // RefreshImage.
            if (e.NewState.Name == "NotScrolling")
            {
                IsScrolling = false;
                // Once the wall holds over 200 items and sits past 1110 px, it drops the first
                // column. It first shifts the view back one 370-px column, then removes
                // TileRowHeight items from both lists, so the visible tiles stay in place.
                // Example: portrait at offset 2000 removes 4 items and moves to 1630.
                if ((DataContextViewModel.Items.Count > 200) &&
                    (scrollBar.Value > 1110))
                {
                    int CellToClear = 1;
                    if (CellToClear > 0)
                    {
                        scrollViewer.ScrollToHorizontalOffset(scrollBar.Value - 370 * CellToClear);
                        for (int i = 0; i < CellToClear * TileRowHeight; i++)
                        {
                            DataContextViewModel.Items.RemoveAt(0);
                            listItemInfo.RemoveAt(0);
                        }
                    }
                }
                // Restarts image loading for whatever is now visible.
                RefreshImage();
            }
            else
                IsScrolling = true;
        }
        #endregion

        #region ImageClick
        /// <summary>
        /// Slides an image in from 150 px to the right while fading it from 0 to 1 opacity over 0.3
        /// s; each call replaces the image's RenderTransform.
        /// </summary>
        private void SetAnimationImage(Image image)
        {
            Duration duration = new Duration(TimeSpan.FromSeconds(0.3));
            TranslateTransform translatetransform = new TranslateTransform();
            image.RenderTransform = translatetransform;

            DoubleAnimation LongeAnimation = new DoubleAnimation
            {
                From = 150,
                To = 0,
                Duration = duration
            };
            Storyboard.SetTargetProperty(LongeAnimation, new PropertyPath(TranslateTransform.XProperty));
            Storyboard.SetTarget(LongeAnimation, translatetransform);

            DoubleAnimation FadeAinmation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = duration,
            };
            Storyboard.SetTargetProperty(FadeAinmation, new PropertyPath(Image.OpacityProperty));
            Storyboard.SetTarget(FadeAinmation, image);
            Storyboard storyBoard = new Storyboard();
            storyBoard.Children.Add(LongeAnimation);
            storyBoard.Children.Add(FadeAinmation);
            storyBoard.Begin();
        }
        private void ListBoxItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            var lb = sender as ListBoxItem;
            // The container's Tag is expected to hold its ItemInformation.
            var info = lb.Tag as ItemInformation;
            if (gridItemInfo.Visibility == Visibility.Collapsed)
            {
                currentItem = info;
                currentlistBoxItem = lb;
                // The panel is filled only when this storyboard completes, in
                // scrollStoryboardHide_Completed.
                scrollStoryboardHide.Begin();
            }
            return;
        }
        #endregion

        #region Orientation

        private void PhoneApplicationPage_OrientationChanged(object sender, OrientationChangedEventArgs e)
        {
            // Both orientations keep the wall scrolling sideways; only the panel height and
            // TileRowHeight change, and the two must agree, because RefreshImage maps columns to
            // indices with TileRowHeight.
            var panel = scrollViewer.GetVisualChildCollection<WrapPanel>().FirstOrDefault();
            if ((e.Orientation == PageOrientation.LandscapeRight) || (e.Orientation == PageOrientation.LandscapeLeft))
            {
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                if (panel != null)
                {
                    panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                    panel.Height = 370;
                    panel.VerticalAlignment = VerticalAlignment.Top;
                    panel.Margin = new Thickness(0,60,0,0);
                }
                TileRowHeight = 2;
                stackPanelItemButton.Orientation = System.Windows.Controls.Orientation.Vertical;
            }
            else
            {
                scrollViewer.VerticalScrollBarVisibility = ScrollBarVisibility.Disabled;
                scrollViewer.HorizontalScrollBarVisibility = ScrollBarVisibility.Visible;
                if (panel != null)
                {
                    panel.Orientation = System.Windows.Controls.Orientation.Horizontal;
                    panel.Height = 800;
                    panel.Margin = new Thickness(0);
                }
                TileRowHeight = 4;
                stackPanelItemButton.Orientation = System.Windows.Controls.Orientation.Horizontal;
            }
            // The visible range changes with the new layout, so images are checked again.
            RefreshImage();
        }

        private void LockDirection_Click(object sender, EventArgs e)
        {
            // When unlocked, locks to the family of the current orientation; when locked, unlocks.
            // The choice is saved in xSetting, so Loaded applies it again on later visits.
            if (xSetting.LockDirection == PageOrientation.None)
            {
                switch (Orientation)
                {
                    case PageOrientation.LandscapeLeft:
                        xSetting.LockDirection = PageOrientation.Landscape; break;
                    case PageOrientation.LandscapeRight:
                        xSetting.LockDirection = PageOrientation.Landscape; break;
                    case PageOrientation.PortraitUp:
                        xSetting.LockDirection = PageOrientation.Portrait; break;
                    case PageOrientation.PortraitDown:
                        xSetting.LockDirection = PageOrientation.Portrait; break;
                }
                if (xSetting.LockDirection == PageOrientation.Portrait)
                    SupportedOrientations = SupportedPageOrientation.Portrait;
                else
                    SupportedOrientations = SupportedPageOrientation.Landscape;
            }
            else
            {
                SupportedOrientations = SupportedPageOrientation.PortraitOrLandscape;
                xSetting.LockDirection = PageOrientation.None;
            }
            ResetLockDirection();
        }
        private void ResetLockDirection()
        {
            // Assumes the first menu item of the application bar is the lock toggle.
            var item = ApplicationBar.MenuItems[0] as ApplicationBarMenuItem;
            if (xSetting.LockDirection != PageOrientation.None)
                item.Text = "解除锁定";
            else
                item.Text = "锁定重力";
        }
        #endregion

        #region 查看文章
        private void PhoneApplicationPage_BackKeyPress(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While the details panel is open, Back closes it and the page stays; e may be null so
            // the handler can be called directly.
            if (gridItemInfo.Visibility == Visibility.Visible)
            {
                if (e != null) e.Cancel = true;
                storyboardItemInfoHide.Begin();
            }
        }
        private void PhoneApplicationPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Clears both lists together, leaving the shared view model empty so the next Loaded
            // fetches again.
            if (DataContextViewModel.Items.Count > 0)
            {
                listItemInfo.Clear();
                DataContextViewModel.Items.Clear();
            }
        }

        private void currentItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            if (currentItem != null)
            {
                gridItemInfo.Visibility = Visibility.Collapsed;
                scrollViewer.IsHitTestVisible = true;
                scrollViewer.ScrollToHorizontalOffset(0);
                // Sets where a fresh fetch on this page instance resumes: the pubDate of the last
                // listed item newer than the opened one, or the opened item's pubDate plus one
                // second when none is newer. Example: items at 10:05 and 10:03 before an opened
                // 10:01 item give 10:03.
                var lastRefreshedItem =
                    DataContextViewModel.Items.Where(w => w.pubDate > currentItem.pubDate).LastOrDefault();
                if (lastRefreshedItem == null)
                    currentDate = currentItem.pubDate.AddSeconds(1);
                else
                    currentDate = lastRefreshedItem.pubDate;
                currentItem.OpenItemPage(this);
            }
            return;
        }

        private void scrollStoryboardHide_Completed(object sender, EventArgs e)
        {
            // The wall ignores touches while the details panel is shown;
            // storyboardItemInfoHide_Completed turns them back on.
            scrollViewer.IsHitTestVisible = false;
            List<Image> col = null;

            // A Canvas item takes its picture from the images under the container's parent;
            // otherwise the first child of its StackPanel content is used.
            if (currentlistBoxItem.Content is Canvas)
            {
                col = currentlistBoxItem.Parent.GetVisualChildCollection<Image>();
                if (col.Count == 0) return;
            }
            else
            {
                col = new List<Image>();
                col.Add((((currentlistBoxItem.Content as StackPanel).Children)[0] as Image));
            }
            imageItem.Source = col.First().Source;
            textBlockTitle.Text = currentItem.Title;
            textBlockSource.Text = currentItem.Category + "-" + currentItem.Source;
            textBlockTime.Text = currentItem.pubDate.ToString();
            gridItemInfo.Visibility = Visibility.Visible;
            storyboardItemInfoShow.Begin();
        }

        private void storyboardItemInfoHide_Completed(object sender, EventArgs e)
        {
            gridItemInfo.Visibility = Visibility.Collapsed;
            // Reverses the tap sequence: hides the panel, plays the wall's show storyboard and
            // re-enables touches on the wall.
            scrollStoryboardShow.Begin();
            scrollViewer.IsHitTestVisible = true;
        }
        #endregion

        private void IconButtonPin2Start_Click(object sender, EventArgs e)
        {
            // Any start tile whose link contains the page path counts as existing; replacing it
            // needs confirmation, and the old tile is deleted before the new one is created.
            ShellTile tile =
                    ShellTile.ActiveTiles.FirstOrDefault(
                    f => f.NavigationUri.ToString().Contains("/GalleryPage.xaml"));
            bool OkToCreateTile = false;
            if (tile == null)
                OkToCreateTile = true;
            else if(MessageBox.Show("开始屏幕已经存在该图标,如果继续添加将删除现有的图标?", "确认", MessageBoxButton.OKCancel) == MessageBoxResult.OK)
                OkToCreateTile = true;
            if (OkToCreateTile)
            {
                if (tile != null) tile.Delete();
                StandardTileData tileData = new StandardTileData
                {
                    Count = 0,
                    Title = "新闻图墙",
                    BackgroundImage = new Uri("/image/gallery.icon.png", UriKind.Relative),
                };
                ShellTile.Create(new Uri("/GalleryPage.xaml", UriKind.Relative), tileData);
            }
        }
        /// <summary>
        /// Pairs an item with whether image loading has started for its tile.
        /// </summary>
        struct ITEM_INFO
        {
            public ItemInformation item;
            public bool Done;
        }
        /// <summary>
        /// The address and target Image handed to DownloadImage for one picture.
        /// </summary>
        struct IMAGE_LINK_INFO
        {
            public Uri URL;
            public Image image;
            public bool Downloaded;
        }
    }
}
