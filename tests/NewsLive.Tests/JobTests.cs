/*
 * End-to-end tests of the news app on a phone fixture, one per user job: each opens pages by their
 * XAML address, acts on controls through simulated taps, clicks, slider values and back keys, and
 * checks the app's shared xSetting object, its local storage, the fixture's output and the
 * fixture's server records. Helpers at the top cover the common steps: opening an article from the
 * main list by its link, reaching a pivot item's ListBox, scrolling a list to its end, and taking
 * a page off the frame and putting it back. Tests change state that lives on between them, such as
 * pinned tiles, offline mode, server availability and reply handler, font size, contrast and
 * favourites. Several of these are put back in finally blocks or at the end of a test.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Host;
using Microsoft.Phone.Shell;
using NewsLive.DataInformaton;
using Xunit;

namespace NewsLive.Tests
{
    /// <summary>One test a job of the app (DESIGN.md), each through the page or class the user reaches.</summary>
    public class JobTests : PhoneTest
    {
        public JobTests(PhoneFixture phone) : base(phone) { }

        /// <summary>
        /// Every news item is identified by this address: the tests compare it with a ListBoxItem's
        /// Tag, an item's Link and the server's favourite keys.
        /// </summary>
        static Uri Link(int n) { return new Uri("http://news.newslive.example/item/" + n + ".html"); }

        /// <summary>Opens the main page and taps the news item n, as the user opens an article.</summary>
        ItemPage OpenArticle(int n)
        {
            var main = Open<MainPage>("/MainPage.xaml");
            // The item must exist before it can be tapped, so it is looked up once as the wait
            // condition and again for the tap itself.
            Until(() => Find<ListBoxItem>(main, i => Link(n).Equals(i.Tag)) != null);
            Ui(() => Find<ListBoxItem>(main, i => Link(n).Equals(i.Tag)).SimulateTap());
            Until(() => Phone.Frame.Content is ItemPage);
            return Ui(() => (ItemPage)Phone.Frame.Content);
        }

        static ListBox PivotList(Pivot pivot, object item)
        {
            // The pivot generates one PivotItem per data item; that container is found for the
            // given item, and its ListBox is looked up among the container's children.
            return Ui(() => ((PivotItem)pivot.ItemContainerGenerator.ContainerFromItem(item)).FindChildOfType<ListBox>());
        }

        static void ScrollToEnd(ListBox list)
        {
            // double.MaxValue is given as the offset so that it lies beyond any content height and
            // the list lands on its last row.
            Ui(() => list.FindChildOfType<ScrollViewer>().ScrollToVerticalOffset(double.MaxValue));
        }

        /// <summary>The page leaves the screen and comes back (as from the phone's browser): Unloaded, then Loaded.</summary>
        void ShowAgain(PhoneApplicationPage page)
        {
            // Clearing the frame's content and then setting the same page back replays the page's
            // Unloaded and Loaded, which lets the tests check that a second Loaded adds nothing
            // twice.
            Ui(() => Phone.Frame.Content = null);
            Ui(() => Phone.Frame.Content = page);
            Ui(() => { });
        }

        [Fact]
        public void FirstRunSyncsCategoriesAndShowsLatestAndHotNews()
        {
            Ui(() =>
            {
                // These checks run before any page opens, so the app's start alone must have
                // cleared FirstRun and stored the four categories in this order.
                Assert.False(xSetting.FirstRun);
                Assert.Equal(new[] { "科技", "体育", "财经", "娱乐" }, xSetting.Category.Select(c => c.Name));
            });
            var main = Open<MainPage>("/MainPage.xaml");
            Until(() => xSetting.itemsAllViewModel.NewItems.Count > 0 && xSetting.itemsAllViewModel.HotItems.Count > 0);
            Ui(() =>
            {
                Assert.Equal("新款手机今日发布", xSetting.itemsAllViewModel.NewItems.First().Title);
                Assert.Equal("足球联赛决赛今晚开打", xSetting.itemsAllViewModel.HotItems.First().Title);
                // The category list on the main page must show one entry for each subscribed
                // category.
                Assert.Equal(xSetting.Subscribe.Count(), main.ListBoxCategory.Items.Count);
            });
            // The title is checked in the frame's printed text as well as in the view model, so
            // the item must actually be shown on the page.
            Assert.Contains("* 新款手机今日发布", PhoneHost.Print(Phone.Frame));
        }

        [Fact]
        public void LaterStartSyncsSubscriptionsAndPostsThePushAddressOfPinnedTiles()
        {
            // The server's record of this phone is looked up by the phone's unique ID, and the
            // same record is read again after the restarts below.
            var device = Phone.Server.News.Find(xClient.UniqueID);
            // The pinned tile uses the category's own NavigationUri, which is how the tile is
            // found again among ActiveTiles and deleted in the finally block.
            var tile = Ui(() => xSetting.Category.First(c => c.Name == "体育").Tile.NavigationUri);
            Ui(() => ShellTile.Create(tile, new StandardTileData { Title = "体育" }));
            try
            {
                // A change of the categories refreshes the pinned tiles from the stored news.
                Ui(() =>
                {
                    xSetting.Category = xSetting.Category;
                    var data = ShellTile.ActiveTiles.First(t => t.NavigationUri == tile).TileData;
                    Assert.Equal("足球联赛决赛今晚开打", data.BackContent);
                    // Single() fails unless exactly one category is in xSetting.Push at this
                    // point, namely the category just pinned; the tile's count must equal that
                    // category's unread stored items.
                    Assert.Equal(xSetting.localStorage.GetCategoryItem(xSetting.Push.Single(), 99).Count(i => !i.IsReaded), data.Count);
                });
                // Each start is a fresh process on this phone: the first is its first run, the second a later start.
                RunPhone(Phone.Folder);
                Assert.Null(device.PushURL);
                // RunPhone returns the run's printed output, which is passed as the message of the
                // PushURL check so that a failure shows what the app printed.
                string text = RunPhone(Phone.Folder);
                Assert.Contains("* 新款手机今日发布", text);
                Assert.Equal(new[] { "体育" }, device.Push);
                Assert.True(device.PushURL != null && device.PushURL.StartsWith("http://push.example/"), text);
                // Subscribe.Keys must list all four categories in the same order as the categories
                // stored on first run.
                Assert.Equal(new[] { "科技", "体育", "财经", "娱乐" }, device.Subscribe.Keys);
            }
            finally
            {
                Ui(() => ShellTile.ActiveTiles.First(t => t.NavigationUri == tile).Delete());
            }
        }

        [Fact]
        public void CategoriesPagePagesOlderNewsFallsBackToStorageAndOpensArticles()
        {
            // The "Category" entry in the application state chooses the pivot's starting category;
            // it is removed below so that only the query string decides.
            Ui(() => PhoneApplicationService.Current.State["Category"] = "科技");
            var page = Open<CategoriesPage>("/CategoriesPage.xaml");
            var pivot = Find<Pivot>(page);
            var tech = Ui(() => (CategoryInformation)pivot.SelectedItem);
            Ui(() => Assert.Same(xSetting.Category.First(c => c.Name == "科技"), tech));
            // The first page of the category holds ten items; the scroll is made only once the
            // list's xClient, kept in its Tag, no longer reports Connecting.
            Until(() => tech.UI_Items.Count == 10 && !((xClient)PivotList(pivot, tech).Tag).Connecting);
            ScrollToEnd(PivotList(pivot, tech));
            // Reaching the end of the list loads older news, and the count goes from 10 to 12.
            Until(() => tech.UI_Items.Count == 12);

            // With Offline set, the items of the "体育" category come from storage; four are
            // expected there.
            Ui(() => xSetting.Offline = true);
            var sports = Ui(() => xSetting.Category.First(c => c.Name == "体育"));
            Ui(() => pivot.SelectedItem = sports);
            Until(() => sports.UI_Items.Count == 4);

            // Rows whose Tag is null are passed over, and the first tagged row is tapped to open
            // its article.
            Ui(() => Find<ListBoxItem>(PivotList(pivot, sports), i => i.Tag != null).SimulateTap());
            Until(() => Phone.Frame.Content is ItemPage);

            // A tile's name that matches no category leaves the pivot on its first category.
            Ui(() => PhoneApplicationService.Current.State.Remove("Category"));
            // The category name is escaped because it is non-ASCII text in a query string.
            page = Open<CategoriesPage>("/CategoriesPage.xaml?Name=" + Uri.EscapeDataString("无此栏目"));
            Ui(() => Assert.Equal(0, Find<Pivot>(page).SelectedIndex));
        }

        [Fact]
        public void CategoryPageFromAPinnedTileShowsTheCategoryBySource()
        {
            // Without the state entry, the Name in the query alone picks the category, as when the
            // page is opened from a pinned tile.
            Ui(() => PhoneApplicationService.Current.State.Remove("Category"));
            var page = Open<CategoryPage>("/CategoryPage.xaml?Name=" + Uri.EscapeDataString("科技"));
            var pivot = Find<Pivot>(page);
            // The pivot opens on the source that carries the category's own name, listed last
            // after the three named sources.
            Until(() => ((SourceInformation)pivot.SelectedItem).UI_Items.Count == 10);
            Ui(() =>
            {
                Assert.Equal(new[] { "新浪科技", "网易科技", "腾讯科技", "科技" }, xSetting.categoryOneViewMode.Sources.Select(s => s.Name));
                Assert.Equal("科技", ((SourceInformation)pivot.SelectedItem).Name);
                Assert.True(page.ApplicationBar.IsVisible);
                // Moving the pivot to index 0 shows the first source; its four items must all
                // carry that source's name.
                pivot.SelectedIndex = 0;
            });
            var sina = Ui(() => (SourceInformation)pivot.SelectedItem);
            Until(() => sina.UI_Items.Count == 4);
            Ui(() => Assert.All(sina.UI_Items, i => Assert.Equal("新浪科技", i.Source)));

            // A name that matches no category falls back to the first subscribed one.
            page = Open<CategoryPage>("/CategoryPage.xaml?Name=" + Uri.EscapeDataString("无此栏目"));
            // For an unknown name, the entry named after a category, last in the list, is the
            // first subscribed category.
            Ui(() => Assert.Equal(xSetting.Subscribe.First().Name, xSetting.categoryOneViewMode.Sources.Last().Name));
        }

        [Fact]
        public void ArticlePageShowsContentMarksReadEverywhereAndKeepsFontAndContrast()
        {
            var page = OpenArticle(4);
            Until(() => page.SimReaderPanel.Children.OfType<TextBlock>().Any(t => t.Text == "多所学校开始用机器人辅助教学。"));
            // The same link can be in both the latest and the hot list, so every copy must be
            // marked read, in its Visibility form in one list and its bool form in the other.
            Until(() => xSetting.itemsAllViewModel.NewItems.Where(i => i.Link == Link(4)).All(i => i.UI_IsReaded == Visibility.Visible));
            Ui(() => Assert.True(xSetting.itemsAllViewModel.HotItems.Where(i => i.Link == Link(4)).All(i => i.IsReaded)));
            // Opening the article also stores its reading content as XML with child elements.
            Ui(() => Assert.True(xSetting.localStorage.GetItemByLink(Link(4)).ContentXml.HasElements));
            ShowAgain(page);
            // After Unloaded and Loaded the paragraph must appear exactly once, so a second Loaded
            // does not add the content again.
            Ui(() => Assert.Single(page.SimReaderPanel.Children.OfType<TextBlock>(), t => t.Text == "多所学校开始用机器人辅助教学。"));

            Ui(() => ((ApplicationBarMenuItem)page.ApplicationBar.MenuItems[0]).SimulateClick());
            Ui(() => page.SliderFontSize.Value = 9);
            // The test fixes that slider value 9 is stored as font size 30; Skip(2) leaves the
            // first two text blocks out of the font size check.
            Until(() => xSetting.NewsContentFontSize == 30);
            Ui(() => Assert.All(page.SimReaderPanel.Children.OfType<TextBlock>().Skip(2), t => Assert.Equal(30, t.FontSize)));
            Ui(() => page.SliderContrast.Value = 0.5);
            Ui(() =>
            {
                Assert.Equal(0.5, xSetting.Contrast);
                // A contrast of 0.5 shows the mask grid over the article.
                Assert.Equal(Visibility.Visible, page.GridContrastMask.Visibility);
                // Contrast and font size are put back here so that later tests read articles at
                // the default values.
                page.SliderContrast.Value = 1;
                xSetting.NewsContentFontSize = 26;
            });

            // An article without reading content falls back to the original page, opened in the browser.
            page = OpenArticle(18);
            Until(() => page.ApplicationTitle.Text.EndsWith("[原始页面]"));
            ShowAgain(page);
            // After the page is shown again, the title must be exactly "NewsLive [原始页面]", so the
            // suffix is added only once.
            Ui(() => Assert.Equal("NewsLive [原始页面]", page.ApplicationTitle.Text));
            Ui(() =>
            {
                Assert.Equal(Visibility.Visible, page.GridWeb.Visibility);
                page.ImageIE.SimulateTap();
            });
            // Opening the original page in the browser is checked through the fixture's output,
            // where the WebBrowserTask line is written.
            Assert.Contains("WebBrowserTask: " + Link(18), PhoneFixture.Output.ToString());
        }

        [Fact]
        public void FavouritesAreSyncedGroupedByDayAndHaveTheirAddress()
        {
            var page = OpenArticle(6);
            var storage = Ui(() => xSetting.localStorage);
            var later = Ui(() => storage.GetItemByLink(Link(7)));
            Ui(() =>
            {
                ((ApplicationBarIconButton)page.ApplicationBar.Buttons[1]).SimulateClick();
                // A favourite added while that sync is out is not in it, and waits for the next one.
                storage.SetFavorite(later);
            });
            var device = Phone.Server.News.Find(xClient.UniqueID);
            Until(() => device.Favorites.Any(f => f.Key == Link(6).ToString()));
            Idle();
            // After the sync for item 6 is done and the app is idle, item 7 must still be among
            // the unsynced favourites.
            Ui(() => Assert.Contains(storage.GetUnsyncFavorite(), f => f.Link == Link(7)));
            Ui(() => Assert.Equal("去除收藏", ((ApplicationBarIconButton)page.ApplicationBar.Buttons[1]).Text));

            var favorites = Open<FavoritePage>("/FavoritePage.xaml");
            string print = PhoneHost.Print(Phone.Frame);
            // Favourites are grouped under day headings in the month-day format, and today's group
            // must hold the item just added.
            Assert.Contains(DateTime.Now.ToString("M月d日"), print);
            Assert.Contains("新一代通信卫星升空", print);
            Ui(() => Find<Pivot>(favorites).SelectedItem = favorites.PivotItemOther);
            Until(() => favorites.ButtonFavoriteURL.IsEnabled);
            // The address button shows the favourites address for this device's unique ID once the
            // "other" pivot item is shown.
            Ui(() => Assert.Equal("http://api.example/favorites.php?dev=" + xClient.UniqueID, favorites.ButtonFavoriteURL.Content));

            // Days go newest first by date, and the same day of another year is a day of its own.
            Ui(() =>
            {
                var days = new[] { new DateTime(2025, 10, 2), new DateTime(2025, 9, 30), new DateTime(2024, 10, 2) };
                var items = new[] { 8, 9, 10 }.Select(n => storage.GetItemByLink(Link(n))).ToArray();
                for (int i = 0; i < items.Length; i++)
                {
                    storage.SetFavorite(items[i]);
                    // addTime is set on the unsynced favourite entry of each item, giving each of
                    // the three items its own day.
                    storage.GetUnsyncFavorite().Single(f => f.Link == items[i].Link).addTime = days[i];
                }
                // Only groups holding one of the three items are kept; each must hold exactly one
                // of them, newest day first and the other year's day last.
                var groups = new FavoritesViewModel().Items.Where(g => g.Any(items.Contains)).ToArray();
                Assert.Equal(new[] { "10月2日", "9月30日", "10月2日" }, groups.Select(g => g.Key));
                Assert.Equal(items, groups.Select(g => g.Single(items.Contains)));
                // The three favourites are removed again so that later checks and tests do not see
                // them.
                foreach (var item in items) storage.UnsetFavorite(item);
            });

            page = OpenArticle(6);
            Ui(() => ((ApplicationBarIconButton)page.ApplicationBar.Buttons[1]).SimulateClick());
            // The second click removes item 6 from the server, and the same sync carries item 7,
            // which had been waiting.
            Until(() => !device.Favorites.Any(f => f.Key == Link(6).ToString()));
            Assert.Contains(device.Favorites, f => f.Key == Link(7).ToString());
            Ui(() => storage.UnsetFavorite(later));

            // A reply without the address is an error that the page shows.
            favorites = Open<FavoritePage>("/FavoritePage.xaml");
            // The server's reply handler is replaced by one whose reply has no address; it is
            // reset to null in finally so later requests get normal replies.
            Phone.Server.Interface = request => "<Response><Header>success</Header></Response>";
            try
            {
                Ui(() => Find<Pivot>(favorites).SelectedItem = favorites.PivotItemOther);
                Until(() => "错误".Equals(favorites.ButtonFavoriteURL.Content));
            }
            finally
            {
                Phone.Server.Interface = null;
            }
        }

        [Fact]
        public void ArticlePicturesTurnGifIntoJpegCacheZoomAndSave()
        {
            var page = OpenArticle(2);
            var articleBar = Ui(() => page.ApplicationBar);
            Until(() => page.SimReaderPanel.GetVisualChildCollection<xImage>().Count > 0);
            var image = Ui(() => page.SimReaderPanel.GetVisualChildCollection<xImage>().Single());
            Until(() => image.IsDownloadComplete);
            Ui(() =>
            {
                Assert.Equal(480, image.Width);
                Assert.Equal(300, image.Height);
                var cached = xSetting.localStorage.LoadImageFromCache(image.Source);
                // The cached picture must begin with JPEG's start-of-image marker.
                Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { (byte)cached.ReadByte(), (byte)cached.ReadByte() });

                image.SimulateTap();
                Assert.Equal(Visibility.Visible, page.GridZoom.Visibility);
                page.GridZoom.SimulateManipulationDelta(new Point(2, 2));
                // A manipulation delta with a scale of two makes the zoomed image 600 wide.
                Assert.Equal(600, page.ImageZoom.Width);
                ((ApplicationBarIconButton)page.ApplicationBar.Buttons[1]).SimulateClick();
            });
            Assert.Contains("保存图片成功！", PhoneFixture.Output.ToString());
            // Saving writes the picture into the Pictures folder under the phone's folder and
            // prints a success message to the fixture's output.
            Assert.NotEmpty(Directory.GetFiles(Path.Combine(Phone.Folder, "Pictures")));
            Ui(() => Phone.Frame.SimulateBackKey());
            // Back first closes the zoom view rather than leaving the page.
            Ui(() => Assert.Equal(Visibility.Collapsed, page.GridZoom.Visibility));

            // Shared from the zoom view, back leads to the article and its own bar.
            Ui(() =>
            {
                image.SimulateTap();
                ((ApplicationBarIconButton)page.ApplicationBar.Buttons[0]).SimulateClick();
            });
            Until(() => xSetting.WeiboIsLogin);
            Ui(() => Phone.Frame.SimulateBackKey());
            // After sharing from the zoom view, back must restore the very same ApplicationBar
            // object that the article had.
            Ui(() => Assert.Same(articleBar, page.ApplicationBar));
            Ui(() => xSetting.WeiboExpiresIn = -1);
        }

        [Fact]
        public void WeiboShareSignsInPostsAndReportsRepeatsAndExpiredTokens()
        {
            var weibo = Phone.Server.Weibo;
            var page = OpenArticle(1);
            Until(() => page.SimReaderPanel.GetVisualChildCollection<xImage>().Count > 0
                && page.SimReaderPanel.GetVisualChildCollection<xImage>().All(i => i.IsDownloadComplete));
            // Buttons[0] first opens the share view; once that view is shown, the same button
            // index sends the post, which is the role the post helper uses.
            Ui(() => ((ApplicationBarIconButton)page.ApplicationBar.Buttons[0]).SimulateClick());
            Until(() => xSetting.WeiboIsLogin);
            // Once the article's pictures are downloaded, the share view starts with picture
            // upload checked.
            Ui(() => Assert.Equal(true, page.CheckBoxUploadPic.IsChecked));
            // posts is the count before any post, so each later check compares against it.
            int posts = weibo.Posts.Count;
            Action post = () => Ui(() => ((ApplicationBarIconButton)page.ApplicationBar.Buttons[0]).SimulateClick());

            post();
            Until(() => Tray(page) == "微博发布成功");
            Assert.Equal(posts + 1, weibo.Posts.Count);
            Assert.Contains("新款手机今日发布", weibo.Posts.Last().Text);
            Assert.NotNull(weibo.Posts.Last().Pic);

            // Reopening the share view and posting the same text again must be refused as a
            // repeat.
            Ui(() => ((ApplicationBarIconButton)page.ApplicationBar.Buttons[0]).SimulateClick());
            post();
            Until(() => Tray(page) == "微博发布失败,请勿连续发布同样内容");

            // An expired token signs out and loads the sign-in page again, which signs in at once here: what the page
            // shows is read as that sign-in starts.
            lock (weibo) weibo.Tokens.Clear();
            string expired = null;
            Ui(() =>
            {
                ((ApplicationBarIconButton)page.ApplicationBar.Buttons[0]).SimulateClick();
                page.TextBoxWeiboContent.Text = "another text";
                // expired is taken only at the first Navigating, because "expired ?? …" keeps the
                // first value; it records the tray text and the sign-in state at that moment.
                page.WebBrowserLogin2Weibo.Navigating += (s, e) => expired = expired ?? Tray(page) + "|" + xSetting.WeiboIsLogin;
            });
            post();
            Until(() => expired != null);
            Assert.Equal("微博发布失败,授权过期请重新登录|False", expired);
            Until(() => xSetting.WeiboIsLogin);
            // Neither the refused repeat nor the expired attempt adds a post, so only the first
            // one is counted.
            Assert.Equal(posts + 1, weibo.Posts.Count);
        }

        [Fact]
        public void PictureWallShowsTilesFallsBackToStorageLocksOrientationAndPins()
        {
            var page = Open<GalleryPage>("/GalleryPage.xaml");
            var model = Ui(() => xSetting.galleryViewModel);
            // The picture wall fills ten items, each with a front tile picture.
            Until(() => model.Items.Count == 10);
            Ui(() => Assert.All(model.Items, i => Assert.NotNull(i.Tile.Front)));
            Until(() => page.GalleryItems.GetVisualChildCollection<Image>().Any(i => i.Source != null));

            var lockItem = Ui(() => (ApplicationBarMenuItem)page.ApplicationBar.MenuItems[0]);
            Ui(() => lockItem.SimulateClick());
            Ui(() => Assert.Equal(PageOrientation.Portrait, xSetting.LockDirection));
            Ui(() => Assert.Equal("解除锁定", lockItem.Text));
            // With the orientation locked to Portrait, a change to landscape is refused; after a
            // second click unlocks it, the change is accepted.
            Ui(() => Assert.False(page.SimulateOrientation(PageOrientation.LandscapeLeft)));
            Ui(() => lockItem.SimulateClick());
            Ui(() => Assert.True(page.SimulateOrientation(PageOrientation.LandscapeLeft)));

            Ui(() => ((ApplicationBarIconButton)page.ApplicationBar.Buttons[0]).SimulateClick());
            // Buttons[0] pins a tile that leads to the gallery page.
            Ui(() => Assert.Contains(ShellTile.ActiveTiles, t => t.NavigationUri.OriginalString == "/GalleryPage.xaml"));

            // Without the service, a wall opened afresh shows each stored news with a picture once, newest first, and rests.
            Phone.Server.Stop();
            try
            {
                Open<MainPage>("/MainPage.xaml");
                // int.MaxValue asks for every stored item, and only those with a front tile
                // picture are kept.
                var stored = Ui(() => xSetting.localStorage.GetNewItem(int.MaxValue).Where(i => i.Tile.Front != null).ToArray());
                Assert.NotEmpty(stored);
                // The tiles' pictures that are in the cache show from it.
                Ui(() =>
                {
                    foreach (var picture in stored.SelectMany(i => new[] { i.Tile.Front, i.Tile.Back, i.Tile.Banner }).Where(u => u != null))
                        xSetting.localStorage.SaveImageToCache(picture, new MemoryStream(Phone.Server.Pictures.Get(picture.Segments.Last())));
                    xSetting.galleryViewModel = null;
                });
                page = Open<GalleryPage>("/GalleryPage.xaml");
                model = Ui(() => xSetting.galleryViewModel);
                Until(() => model.Items.Count >= stored.Length);
                Idle();
                // After the app is idle, the wall must hold exactly the stored links in the same
                // order, with no repeats or extra items.
                Ui(() => Assert.Equal(stored.Select(i => i.Link), model.Items.Select(i => i.Link)));
                Until(() => page.GalleryItems.GetVisualChildCollection<Image>().Any(i => i.Source != null));
            }
            finally
            {
                Phone.Server.Start(Phone.Server.Port);
            }
        }

        [Fact]
        public void OfflineDownloadSavesTextThumbnailsAndPicturesThenGoesOffline()
        {
            var page = Open<DownloadPage>("/DownloadPage.xaml");
            Ui(() =>
            {
                // The 24-hour range is chosen from the list's own items, and pictures in the
                // content are included in the download.
                page.ListTimeRange.SelectedItem = ((DownloadTimeRangeViewModel[])page.ListTimeRange.ItemsSource).First(t => t.Tag == "24Hour");
                page.CheckContentImage.IsChecked = true;
                ((ApplicationBarIconButton)page.ApplicationBar.Buttons[0]).SimulateClick();
            });
            Until(() => xSetting.Offline, 60);
            Assert.Contains("下载完毕，已经自动设定为离线浏览模式！", PhoneFixture.Output.ToString());
            Ui(() =>
            {
                var item = xSetting.localStorage.GetItemByLink(Link(20));
                Assert.True(item.ContentXml.HasElements);
                // The download stores the article's reading content, its tile back picture and the
                // picture inside its content.
                Assert.NotNull(xSetting.localStorage.LoadImageFromCache(item.Tile.Back));
                Assert.NotNull(xSetting.localStorage.LoadImageFromCache(new Uri("http://img.newslive.example/pic-20.gif")));
                // The progress bar must stand at its maximum when the download ends.
                Assert.Equal(page.ProgressDownload.Maximum, page.ProgressDownload.Value);
            });

            // Offline, an article comes from storage without asking the service.
            Phone.Server.Stop();
            try
            {
                var article = OpenArticle(20);
                Ui(() => Assert.Contains(article.SimReaderPanel.Children.OfType<TextBlock>(), t => t.Text.Length > 0));
            }
            finally
            {
                Phone.Server.Start(Phone.Server.Port);
            }
        }

        [Fact]
        public void StorageKeepsNewsReadMarksFavouritesAndPicturesAcrossRuns()
        {
            Ui(() =>
            {
                var storage = xSetting.localStorage;
                var item = storage.GetItemByLink(Link(3));
                storage.SetReaded(item);
                storage.SetFavorite(item);
                storage.SaveImageToCache(new Uri("http://img.example/x.jpg"), new MemoryStream(new byte[1000]));
                Assert.True(storage.ExistsImageCache(new Uri("http://img.example/x.jpg")));
                storage.SaveLocalXml();
                storage.SaveImageXml();

                // A new xLocalStorage reads the files saved just above, so every check on again
                // compares the saved state with the live one.
                var again = new xLocalStorage();
                Assert.Equal(storage.GetItemCount(), again.GetItemCount());
                Assert.True(again.IsReaded(item));
                Assert.True(again.IsFavorite(item));
                Assert.Equal(storage.SummCache(), again.SummCache());
                // The cache size includes at least the 1000-byte picture added above.
                Assert.True(again.SummCache() >= 1000);

                // DeleteAll returns the size it freed, which must equal the cache size before it;
                // afterwards read marks and cached pictures are gone.
                Assert.Equal(again.SummCache(), again.DeleteAll());
                Assert.Equal(0, again.SummCache());
                Assert.False(again.IsReaded(item));
                Assert.Null(again.LoadImageFromCache(new Uri("http://img.example/x.jpg")));
                // The favourite is removed through the first storage object, the one the app
                // itself holds.
                storage.UnsetFavorite(item);
            });
        }
    }
}
