// Stand-in of the app's news service (http://api.example/Interface.php and the favourites page):
// the XML requests that xClient sends, answered from news.xml, keeping per device (DevID) what the
// device sent: subscriptions, pushed categories, push address and favourites.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;

namespace NewsLive.StubServer
{
    public class NewsItem
    {
        public string Category, Source, Title, Link, TileTitle, Front, Back, Banner;
        public DateTime pubDate;
        public int Hit, ImageCount;
        /// <summary>The article as ItemPage reads it: root/title, editer, content, link.</summary>
        public XElement Root;
    }

    public class Device
    {
        /// <summary>Category name to subscribed source names; null until a sync sends Subscribe.</summary>
        public Dictionary<string, List<string>> Subscribe;
        public List<string> Push = new List<string>();
        public string PushURL;
        /// <summary>Favourite links with the time the device gave, in the order added.</summary>
        public List<KeyValuePair<string, DateTime>> Favorites = new List<KeyValuePair<string, DateTime>>();
    }

    public class NewsService
    {
        public const string Img = "http://img.newslive.example/";

        /// <summary>Category names, each with its source names, in display order.</summary>
        public readonly List<KeyValuePair<string, List<string>>> Categories = new List<KeyValuePair<string, List<string>>>();
        /// <summary>All news, newest first.</summary>
        public readonly List<NewsItem> Items = new List<NewsItem>();
        public readonly Dictionary<string, Device> Devices = new Dictionary<string, Device>();
        public readonly List<string> PictureNames = new List<string>();

        public NewsService()
        {
            XElement data;
            using (var s = typeof(NewsService).Assembly.GetManifestResourceStream("news.xml"))
            {
                data = XElement.Load(s);
            }
            // Dates are whole seconds, so a pubDate sent back as a page bound matches exactly.
            DateTime now = DateTime.Now;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            foreach (XElement c in data.Elements("Category"))
            {
                Categories.Add(new KeyValuePair<string, List<string>>((string)c.Attribute("Name"), c.Elements("Source").Select(s => s.Value).ToList()));
            }
            int n = 0;
            foreach (XElement e in data.Elements("Item"))
            {
                n++;
                var item = new NewsItem()
                {
                    Category = (string)e.Attribute("c"),
                    Source = (string)e.Attribute("s"),
                    Title = (string)e.Element("title"),
                    Link = "http://news.newslive.example/item/" + n + ".html",
                    TileTitle = (string)e.Attribute("tile"),
                    Front = Picture((string)e.Attribute("front")),
                    Back = Picture((string)e.Attribute("back")),
                    Banner = Picture((string)e.Attribute("banner")),
                    pubDate = now.AddMinutes(-(int)e.Attribute("min")),
                    Hit = (int)e.Attribute("hit"),
                };
                var content = e.Elements().Where(x => x.Name != "title").Select(x => x.Name == "text" ?
                    new XElement("textblock", x.Value) : new XElement("image", Picture(x.Value))).ToList();
                item.ImageCount = content.Count(x => x.Name == "image");
                item.Root = new XElement("root",
                    new XElement("title", item.Title),
                    new XElement("editer", "来源：" + item.Source),
                    content.Count > 0 ? new XElement("content", content) : null,
                    new XElement("link", item.Link));
                Items.Add(item);
            }
            Items.Sort((a, b) => b.pubDate.CompareTo(a.pubDate));
        }

        private string Picture(string name)
        {
            if (name == null) return null;
            PictureNames.Add(name);
            return Img + name;
        }

        public Device Find(string devId)
        {
            if (!Devices.TryGetValue(devId, out Device d))
            {
                Devices[devId] = d = new Device();
            }
            return d;
        }

        /// <summary>Answers one Interface.php request; anything malformed gets Header error.</summary>
        public string Handle(byte[] body)
        {
            XElement answer;
            try
            {
                XElement req = XDocument.Load(new System.IO.MemoryStream(body)).Root;
                string dev = req.Element("DevID").Value;
                if (dev.Length == 0) throw new FormatException("DevID");
                answer = Answer(req.Element("Header").Value, req, Find(dev), dev);
            }
            catch
            {
                answer = null;
            }
            if (answer == null)
            {
                answer = new XElement("Response", new XElement("Header", "error"));
            }
            return new XDocument(new XDeclaration("1.0", "utf-8", "yes"), answer).ToString();
        }

        private XElement Answer(string header, XElement req, Device d, string dev)
        {
            var res = new XElement("Response", new XElement("Header", "success"));
            switch (header)
            {
                case "get":
                    int limit = req.Element("Limit") != null ? (int)req.Element("Limit") : 50;
                    bool withContent = (string)req.Element("WithContent") == "true";
                    res.Add(new XElement("Content", Filter(req).Take(limit).Select(i => ToXml(i, withContent))));
                    break;
                case "count":
                    res.Add(new XElement("Count", Filter(req).Count()));
                    break;
                case "category":
                    res.Add(CategoriesOf(d));
                    break;
                case "sync":
                    // "NULL" is sent while the device's channel has no address yet: the address that a push
                    // request posted (it may arrive first) is kept.
                    if (req.Element("PushURL").Value != "NULL") d.PushURL = req.Element("PushURL").Value;
                    if (req.Element("Subscribe") != null)
                    {
                        d.Subscribe = req.Element("Subscribe").Elements("Category").ToDictionary(c => c.Element("Name").Value,
                            c => c.Elements("Source").Select(s => s.Element("Name").Value).ToList());
                    }
                    if (req.Element("Push") != null)
                    {
                        d.Push = req.Element("Push").Elements("Category").Select(c => c.Element("Name").Value).ToList();
                    }
                    res.Add(CategoriesOf(d));
                    break;
                case "push":
                    d.PushURL = req.Element("PushURL").Value;
                    break;
                case "content":
                    NewsItem item = Items.FirstOrDefault(i => i.Link == req.Element("ItemLink").Value);
                    if (item == null) return null;
                    res.Add(new XElement("Content", item.Root.ToString(SaveOptions.DisableFormatting)));
                    break;
                case "favorite":
                    foreach (XElement f in req.Elements("FavoriteLink"))
                    {
                        string link = f.Element("Link").Value;
                        d.Favorites.RemoveAll(p => p.Key == link);
                        if (f.Element("Action").Value == "Add")
                        {
                            DateTime.TryParse((string)f.Element("Time"), out DateTime time);
                            d.Favorites.Add(new KeyValuePair<string, DateTime>(link, time));
                        }
                    }
                    break;
                case "favorite_url":
                    res.Add(new XElement("FavoriteURL", "http://api.example/favorites.php?dev=" + Uri.EscapeDataString(dev)));
                    break;
                default:
                    return null;
            }
            return res;
        }

        /// <summary>
        /// pubDate Begin..End is [Begin, End): a page's last pubDate sent as the next End does not
        /// come back. OrderBy Hit takes the last LimitHour hours, most hits first; else newest first.
        /// </summary>
        private IEnumerable<NewsItem> Filter(XElement req)
        {
            IEnumerable<NewsItem> q = Items;
            XElement date = req.Element("pubDate");
            if (date != null)
            {
                DateTime begin = (DateTime)date.Element("Begin"), end = (DateTime)date.Element("End");
                q = q.Where(i => i.pubDate >= begin && i.pubDate < end);
            }
            XElement c = req.Element("Category");
            if (c != null)
            {
                string name = c.Element("Name").Value;
                q = q.Where(i => i.Category == name);
                if (c.Element("Source") != null)
                {
                    string source = c.Element("Source").Element("Name").Value;
                    q = q.Where(i => i.Source == source);
                }
            }
            XElement order = req.Element("OrderBy");
            if (order != null && order.Element("Hit") != null)
            {
                if (order.Element("LimitHour") != null)
                {
                    DateTime since = DateTime.Now.AddHours(-(int)order.Element("LimitHour"));
                    q = q.Where(i => i.pubDate >= since);
                }
                q = q.OrderByDescending(i => i.Hit);
            }
            return q;
        }

        private static XElement ToXml(NewsItem i, bool withContent)
        {
            return new XElement("Item",
                new XElement("CategoryName", i.Category),
                new XElement("SourceName", i.Source),
                new XElement("Title", i.Title),
                new XElement("Link", i.Link),
                new XElement("pubDate", i.pubDate),
                new XElement("ImageCount", i.ImageCount),
                new XElement("Hit", i.Hit),
                new XElement("Tile",
                    new XElement("Banner", i.Banner ?? ""),
                    new XElement("Title", i.TileTitle ?? ""),
                    new XElement("Front", i.Front ?? ""),
                    new XElement("Back", i.Back ?? "")),
                withContent ? new XElement("ContentXml", new XElement(i.Root)) : null);
        }

        /// <summary>Every category with the device's subscription flags (all, before it sent any).</summary>
        private XElement CategoriesOf(Device d)
        {
            return new XElement("Categories", Categories.Select((c, index) =>
            {
                List<string> sources = null;
                bool subscribed = d.Subscribe == null || d.Subscribe.TryGetValue(c.Key, out sources);
                return new XElement("Category",
                    new XElement("Name", c.Key),
                    new XElement("DisplayIndex", index),
                    new XElement("Subscribe", subscribed ? "true" : "false"),
                    c.Value.Select(s => new XElement("Source",
                        new XElement("Name", s),
                        new XElement("Subscribe", d.Subscribe == null || (sources != null && sources.Contains(s)) ? "true" : "false"))));
            }));
        }

        /// <summary>The page at the address favorite_url gives: the device's favourites.</summary>
        public string FavoritesPage(string dev)
        {
            var html = new StringBuilder("<html><head><meta charset=\"utf-8\"><title>我的收藏</title></head><body><h1>我的收藏</h1><ul>\n");
            if (dev != null && Devices.TryGetValue(dev, out Device d))
            {
                foreach (var f in d.Favorites)
                {
                    NewsItem item = Items.FirstOrDefault(i => i.Link == f.Key);
                    html.Append("<li><a href=\"" + WebUtility.HtmlEncode(f.Key) + "\">" + WebUtility.HtmlEncode(item != null ? item.Title : f.Key) +
                        "</a> " + f.Value.ToString("yyyy-MM-dd HH:mm") + "</li>\n");
                }
            }
            return html.Append("</ul></body></html>").ToString();
        }
    }
}
