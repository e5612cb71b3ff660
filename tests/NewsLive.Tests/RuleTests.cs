/*
 * Exercises the app's rules against the fixture's stub server and phone folder: the news client's
 * requests and paging, the local store of items and favorites, read marks, the Weibo sign-in and
 * replies, the download page, and GIF conversion. Requests start on the UI thread and complete
 * through callbacks, so each test waits for a callback or a condition before it asserts. Tests
 * that stop the server restart it on the same port in a finally block, because HTTP_PROXY names
 * that port for the rest of the run.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Phone.Host;
using Microsoft.Phone.Shell;
using NewsLive.DataInformaton;
using Xunit;

namespace NewsLive.Tests
{
    /// <summary>The rules that the jobs rest on, with their branches and error paths.</summary>
    public class RuleTests : PhoneTest
    {
        public RuleTests(PhoneFixture phone) : base(phone) { }

        /// <summary>Runs one request of the client and waits for its callback and until the client is free again.</summary>
        static void Request(xClient client, Action<Action> begin)
        {
            // Waiting on the callback alone is not enough: the client refuses a new request while
            // Connecting is still true, so the next Request would lose its call.
            bool done = false;
            Ui(() => begin(() => done = true));
            Until(() => done && !client.Connecting);
        }

        static ItemInformation Item(string link, int minutesAgo, string content = null)
        {
            // LINQ to XML skips null children, so without content the item has no ContentXml
            // element. Every link is under rule.example, which lets tests pick their own items out
            // of the shared store.
            return new ItemInformation(new XElement("Item",
                new XElement("CategoryName", "科技"), new XElement("SourceName", "新浪科技"), new XElement("Title", link),
                new XElement("Link", "http://rule.example/" + link), new XElement("pubDate", DateTime.Now.AddMinutes(-minutesAgo)),
                new XElement("ImageCount", 0), new XElement("Hit", 0),
                content == null ? null : new XElement("ContentXml", new XElement("root", new XElement("content", content)))));
        }

        [Fact]
        public void ClientReportsFailedRepliesAndMissingServersAndRunsOneRequestAtATime()
        {
            var client = new xClient();
            int calls = 0;
            Ui(() =>
            {
                // The content request is still connecting when BeginGet is called, so BeginGet
                // never runs its callback. The 1 and 10 tell the callbacks apart: calls of 1 means
                // only the content callback ran.
                client.BeginContent(new Uri("http://news.newslive.example/unknown.html"), () => calls++);
                client.BeginGet(DateTime.MinValue, DateTime.Now, () => calls += 10);
            });
            Until(() => !client.Connecting);
            Assert.Equal(1, calls);
            // ActionError comes from the unknown page, which the server does not answer with
            // content.
            Assert.True(client.ActionError);

            Phone.Server.Stop();
            try
            {
                Request(client, done => client.BeginGet(DateTime.MinValue, DateTime.Now, done));
                Assert.True(client.ActionError);
            }
            finally
            {
                Phone.Server.Start(Phone.Server.Port);
            }
            Request(client, done => client.BeginGet(DateTime.MinValue, DateTime.Now, done));
            Assert.False(client.ActionError);
            // With the server back, one unfiltered request returns all 22 items the stub holds.
            Assert.Equal(22, client.responseItem.Length);
        }

        [Fact]
        public void ClientAsksByCategorySourceAndPageAndCountsAndOrdersHotNews()
        {
            var client = new xClient();
            var tech = Ui(() => xSetting.Category.First(c => c.Name == "科技"));
            Request(client, done => client.BeginGetCategory(DateTime.MinValue, DateTime.Now, tech, done));
            var first = client.responseItem;
            // Pages hold 10 items. The second request ends at the last item's pubDate, so it
            // returns the remaining 2 of the 12 items in this category.
            Assert.Equal(10, first.Length);
            Assert.All(first, i => Assert.Equal("科技", i.Category));
            Request(client, done => client.BeginGetCategory(DateTime.MinValue, first.Last().pubDate, tech, done));
            Assert.Equal(2, client.responseItem.Length);

            // Sources come from the view model built for the category, so the request uses the
            // same source objects the app shows.
            var sources = Ui(() => new CategoryOneViewMode(tech).Sources.ToArray());
            Request(client, done => client.BeginGetCategorySource(DateTime.MinValue, DateTime.Now, sources.First(s => s.Name == "新浪科技"), done));
            Assert.Equal(new[] { "新浪科技" }, client.responseItem.Select(i => i.Source).Distinct());
            Assert.Equal(4, client.responseItem.Length);
            Request(client, done => client.BeginGetCategorySource(DateTime.MinValue, DateTime.Now, sources.Last(), done));
            Assert.Equal(10, client.responseItem.Length);

            Request(client, done => client.BeginCount(DateTime.Now.AddHours(-3), DateTime.Now, done));
            // The count covers only the last three hours, which hold 10 items, while the category
            // count with no start limit is 12.
            Assert.Equal(10, client.responseCount);
            Request(client, done => client.BeginCount(DateTime.MinValue, DateTime.Now, tech, done));
            Assert.Equal(12, client.responseCount);

            Request(client, done => client.BeginGetHot(done));
            var hits = client.responseItem.Select(i => i.Hit).ToArray();
            // Hot news comes back sorted by hits, highest first, and the top item has 600.
            Assert.Equal(hits.OrderByDescending(h => h), hits);
            Assert.Equal(600, hits[0]);
        }

        [Fact]
        public void StorageCountsReplacementsKeepsNewestFirstAndDropsSyncedRemovals()
        {
            Ui(() =>
            {
                var storage = new xLocalStorage();
                var a = Item("a", 30);
                storage.AddToLocal(a);
                // Adding a again, first with content and then without, leaves the stored copy with
                // its content, so a copy without content does not wipe one that has it.
                Assert.Equal(2, storage.AddToLocal(new[] { Item("a", 30, "text"), Item("b", 10), Item("c", 50) }));
                Assert.True(storage.GetItemByLink(a.Link).ContentXml.HasElements);
                Assert.Equal(1, storage.AddToLocal(new[] { Item("a", 30) }));
                Assert.True(storage.GetItemByLink(a.Link).ContentXml.HasElements);
                var newest = storage.GetNewItem(100).Where(i => i.Link.Host == "rule.example").Select(i => i.Title);
                // Ordered by pubDate, newest first: b at 10 minutes ago, a at 30, c at 50.
                Assert.Equal(new[] { "b", "a", "c" }, newest);

                var b = storage.GetItemByLink(Item("b", 0).Link);
                var c = storage.GetItemByLink(Item("c", 0).Link);
                storage.SetFavorite(a);
                storage.SetFavorite(b);
                storage.SetFavorite(c);
                storage.UnsetFavorite(b);
                storage.UnsetFavorite(c);
                // b and c are set and then unset. Only c's entries are marked as synced before
                // saving, so b stays as a pending removal.
                foreach (var f in storage.GetUnsyncFavorite().Where(f => f.Link == c.Link)) f.Sync = true;
                storage.SaveLocalXml();

                // A new store reads what was saved: a is still a favorite, b is the only unsynced
                // removal, and c has no favorite time at all.
                var again = new xLocalStorage();
                Assert.True(again.IsFavorite(a));
                Assert.Equal(new[] { b.Link }, again.GetUnsyncFavorite().Where(f => !f.IsAdd).Select(f => f.Link));
                Assert.Equal(DateTime.MinValue, again.GetFavoriteTime(c));
                xSetting.localStorage.SaveLocalXml();
            });
        }

        [Fact]
        public void ReadMarkReachesEveryListThatShowsTheItem()
        {
            Ui(() =>
            {
                var tech = xSetting.Category.First(c => c.Name == "科技");
                // Fresh view models give each list a known state. All five copies share one link,
                // and each list holds a different copy.
                xSetting.itemsAllViewModel = new ItemsAllViewModel();
                xSetting.categoryAllViewModel = new CategoryAllViewModel();
                xSetting.categoryOneViewMode = new CategoryOneViewMode(tech);
                var copies = Enumerable.Range(0, 5).Select(i => Item("read", 5)).ToArray();
                xSetting.itemsAllViewModel.NewItems.Add(copies[1]);
                xSetting.itemsAllViewModel.HotItems.Add(copies[2]);
                tech.UI_Items.Add(copies[3]);
                xSetting.categoryOneViewMode.Sources.Last().UI_Items.Add(copies[4]);
                Assert.All(copies, c => Assert.False(c.IsReaded));

                // Marking one copy read shows every copy as read. A new item with the same link is
                // also read, so the mark follows the link rather than the object.
                copies[0].IsReaded = true;
                Assert.All(copies, c => Assert.Equal(System.Windows.Visibility.Visible, c.UI_IsReaded));
                Assert.True(Item("read", 5).IsReaded);
                // The category object is shared with the app, so its list is emptied and the test
                // copy is not left behind.
                tech.UI_Items.Clear();
            });
        }

        [Fact]
        public void WeiboSignInLastsItsLifetime()
        {
            Ui(() =>
            {
                string token = xSetting.WeiboAccessToken;
                xSetting.WeiboAccessToken = "token";
                xSetting.WeiboExpiresIn = 3600;
                // Signing in needs a token that is not empty and an unexpired lifetime; a lifetime
                // of -1 or an empty token each count as signed out.
                Assert.True(xSetting.WeiboIsLogin);
                xSetting.WeiboExpiresIn = -1;
                Assert.False(xSetting.WeiboIsLogin);
                xSetting.WeiboAccessToken = "";
                xSetting.WeiboExpiresIn = 3600;
                Assert.False(xSetting.WeiboIsLogin);
                // The saved token is restored so that later tests see the app's own sign-in.
                xSetting.WeiboAccessToken = token;
            });
        }

        [Fact]
        public void WeiboMapsErrorBodiesAndReadsAccountReplies()
        {
            Func<xWeibo, Action<xWeibo, Action>, xWeibo> call = (weibo, begin) =>
            {
                bool done = false;
                Ui(() => begin(weibo, () => done = true));
                Until(() => done);
                return weibo;
            };
            // An empty token maps to an auth failure, and a token the stub does not know maps to
            // an expired token.
            Assert.Equal(xWeibo.ERROR_TYPE_ENUM.ERROR_AUTH_FAILD, call(new xWeibo(""), (w, d) => w.StatusesUpload("text", null, d)).ErrorType);
            Assert.Equal(xWeibo.ERROR_TYPE_ENUM.ERROR_EXPIRED_TOKEN, call(new xWeibo("unknown"), (w, d) => w.UsersGetUid(d)).ErrorType);

            // The lock guards the stub's token table, which the server's threads read while
            // requests arrive. The token stays valid for an hour.
            lock (Phone.Server.Weibo) Phone.Server.Weibo.Tokens["rule-token"] = DateTime.Now.AddHours(1);
            var weibo = call(new xWeibo("rule-token"), (w, d) => w.StatusesUpload("", null, d));
            Assert.Equal(xWeibo.ERROR_TYPE_ENUM.UNKNOW, weibo.ErrorType);
            // An error body the client does not map becomes UNKNOW, and its message is passed
            // through unchanged.
            Assert.Equal("content is null!", weibo.ErrorMessage);
            // The next call on the same instance reads its own reply.
            Assert.Equal("123456", call(weibo, (w, d) => w.UsersGetUid(d)).responseUid);
            // A successful call resets ErrorType to NONE on the same instance.
            Assert.Equal(xWeibo.ERROR_TYPE_ENUM.NONE, weibo.ErrorType);
            Assert.Equal("新闻直播用户", call(weibo, (w, d) => w.UsersShow(123456, d)).responseScreenName);
        }

        [Fact]
        public void DownloadStopsWhenToldAndCancelsWhenTheServiceFails()
        {
            var page = Open<DownloadPage>("/DownloadPage.xaml");
            var start = Ui(() => (ApplicationBarIconButton)page.ApplicationBar.Buttons[0]);
            var stop = Ui(() => (ApplicationBarIconButton)page.ApplicationBar.Buttons[1]);
            Ui(() =>
            {
                start.SimulateClick();
                // While a download runs, the time range cannot be changed.
                Assert.False(page.ListTimeRange.IsEnabled);
                stop.SimulateClick();
            });
            Idle();
            Ui(() =>
            {
                // Stopping before the first step finishes leaves the phone online, the first step
                // unchecked, and the controls enabled again.
                Assert.False(xSetting.Offline);
                Assert.NotEqual(true, page.CheckDownloadStep1.IsChecked);
                Assert.True(start.IsEnabled && page.ListTimeRange.IsEnabled);
            });

            // Started again before the stopped one's request answers, one download runs to its end.
            Func<int> completed = () => PhoneFixture.Output.ToString().Split("下载完毕").Length - 1;
            int before = completed();
            Ui(() =>
            {
                start.SimulateClick();
                stop.SimulateClick();
                start.SimulateClick();
            });
            Until(() => xSetting.Offline, 60);
            Idle();
            // The completion text appears in the captured console output once per finished
            // download. Exactly one more shows that the stopped download did not also finish.
            Assert.Equal(before + 1, completed());
            // A finished download sets Offline, so it is cleared here for the tests that follow.
            Ui(() => xSetting.Offline = false);

            Phone.Server.Stop();
            try
            {
                Ui(() => start.SimulateClick());
                // With no server, the download cancels itself and reports this in the tray, then
                // puts the buttons back so that only start is enabled.
                Until(() => Tray(page) == "网络连接失败，下载过程取消");
                Ui(() => Assert.True(start.IsEnabled && !stop.IsEnabled));
            }
            finally
            {
                Phone.Server.Start(Phone.Server.Port);
            }
        }

        [Fact]
        public void GifPicturesTurnIntoJpegAndOthersDoNot()
        {
            var gif = new MemoryStream(Phone.Server.Pictures.Get("pic-2.gif"));
            Assert.True(xImage.IsGIF(gif));
            // The JPEG reads from its first byte, as the picture that is made from it does.
            var jpeg = xImage.Gif2Jpeg(gif);
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, new[] { (byte)jpeg.ReadByte(), (byte)jpeg.ReadByte() });
            // Position is rewound so that IsGIF reads from the first byte.
            jpeg.Position = 0;
            Assert.False(xImage.IsGIF(jpeg));
            // An eight-byte stream with nothing after it makes Gif2Jpeg return null.
            Assert.Null(xImage.Gif2Jpeg(new MemoryStream(new byte[] { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 1, 2 })));
        }
    }
}
