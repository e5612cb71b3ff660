/*
 * Represents a news item read from and written to an "Item" XML element, while its read and
 * favorite state live in xSetting.localStorage instead. Read state is loaded lazily and cached per
 * instance. Setting it saves the value, raises a change for UI_IsReaded and pushes the same value
 * to the items with the same link in the other view models. The UI_ properties derive width,
 * subtitle layout and image visibility from whether the tile has a front image. OpenItemPage
 * stores the link in application state under "Item" and then navigates.
 */
using System;
using System.ComponentModel;
using System.Xml.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Shell;
using System.Linq;

namespace NewsLive.DataInformaton
{
    public class ItemInformation : INotifyPropertyChanged
    {
        /// <summary>
        /// 标识当前是否有新闻的设定为已阅读
        /// </summary>
        private static bool SettingReadedStatus = false;
        /// <summary>
        /// 缓存加载阅读状态
        /// </summary>
        private bool _isReadedCache = false;
        /// <summary>
        /// 缓存加载阅读状态
        /// </summary>
        private bool _IsReaded = false;

        /// <summary>
        /// 对屏幕显示的磁帖
        /// </summary>
        public TileInformation Tile
        {
            get;
            private set;
        }

        public string Category
        {
            get;
            private set;
        }

        public string Source
        {
            get;
            private set;
        }

        public string Title
        {
            get;
            private set;
        }

        public Uri Link
        {
            get;
            private set;
        }

        public DateTime pubDate
        {
            get;
            private set;
        }

        public int ImageCount
        {
            get;
            private set;
        }

        public int Hit
        {
            get;
            private set;
        }

        public XElement ContentXml
        {
            get;
            set;
        }

        public string FavoriteDay
        {
            get
            {
                // Formats the favorite time as month and day, e.g. the fifth of March gives
                // "3月5日". FavoritesViewModel uses it as the group header.
                return xSetting.localStorage.GetFavoriteTime(this).ToString("M月d日");
            }
        }

        public bool IsReaded
        {
            get
            {
                // Storage is queried only on the first read. Later storage changes made through
                // other instances reach this one only through the propagation in the setter.
                if (_isReadedCache == false)
                {
                    _IsReaded = xSetting.localStorage.IsReaded(this);
                    _isReadedCache = true;
                }

                return _IsReaded;
            }
            set
            {
                // Loads from storage first, so the comparison below uses the stored state and not
                // the default false.
                if (_isReadedCache == false)
                {
                    _IsReaded = xSetting.localStorage.IsReaded(this);
                    _isReadedCache = true;
                }

                // Only a real change saves and notifies. Copies already holding the new value are
                // skipped by the filters below, so the loops make no redundant calls.
                if (value != _IsReaded)
                {
                    _IsReaded = value;
                    // The storage call is made for both true and false values.
                    xSetting.localStorage.SetReaded(this);
                    NotifyPropertyChanged("UI_IsReaded");

                    // The guard is static and shared by all items. While this item updates its
                    // copies, their setters save and notify but return here, so only the first
                    // item walks the view models.
                    if (SettingReadedStatus == true)
                    {
                        return;
                    }

                    SettingReadedStatus = true;

                    if (xSetting.itemsAllViewModel != null)
                    {
                        // The filter reads w.IsReaded, which may load each candidate's state from
                        // storage. Setting item.IsReaded only changes a property, so the
                        // collection being enumerated is not modified.
                        foreach (var item in xSetting.itemsAllViewModel.NewItems.Where(w => w.Link == this.Link && w.IsReaded != _IsReaded))
                        {
                            item.IsReaded = value;
                        }

                        foreach (var item in xSetting.itemsAllViewModel.HotItems.Where(w => w.Link == this.Link && w.IsReaded != _IsReaded))
                        {
                            item.IsReaded = value;
                        }
                    }

                    if (xSetting.categoryAllViewModel != null)
                    {
                        foreach (var category in xSetting.categoryAllViewModel.Categories)
                        {
                            foreach (var item in category.UI_Items.Where(w => w.Link == this.Link && w.IsReaded != _IsReaded))
                            {
                                item.IsReaded = value;
                            }
                        }
                    }

                    if (xSetting.categoryOneViewMode != null)
                    {
                        foreach (var category in xSetting.categoryOneViewMode.Sources)
                        {
                            foreach (var item in category.UI_Items.Where(w => w.Link == this.Link && w.IsReaded != _IsReaded))
                            {
                                item.IsReaded = value;
                            }
                        }
                    }

                    // Clears the guard so the next user-driven change can propagate again.
                    SettingReadedStatus = false;
                }
            }
        }

        public bool IsFavorite
        {
            get
            {
                // Not cached: every read asks storage.
                return xSetting.localStorage.IsFavorite(this);
            }
            set
            {
                if (value)
                {
                    xSetting.localStorage.SetFavorite(this);
                }
                else
                {
                    xSetting.localStorage.UnsetFavorite(this);
                }
            }
        }

        public double UI_StackPanelWidth
        {
            get
            {
                // Without a front image the text takes 410 in width; with one it takes 227,
                // leaving room for the image.
                if (this.Tile.Front == null)
                {
                    return 410;
                }
                else
                {
                    return 227;
                }
            }
        }

        public string UI_SubTitleWithFormat
        {
            get
            {
                // Both branches give "[category]source" plus the time. With a front image, the
                // time moves to its own line to fit the narrower width.
                if (this.Tile.Front == null)
                {
                    return string.Format("[{0:G}]{1:G} {2:G}", Category, Source, pubDate.ToString("yyyy-MM-dd H:mm:ss"));
                }
                else
                {
                    return string.Format("[{0:G}]{1:G}\r\n{2:G}", Category, Source, pubDate.ToString("yyyy-MM-dd H:mm:ss"));
                }
            }
        }

        public string UI_SubTitle
        {
            get
            {
                return string.Format("[{0:G}]{1:G} {2:G}", Category, Source, pubDate.ToString("yyyy-MM-dd H:mm:ss"));
            }
        }

        public Visibility UI_FrontImageVisibility
        {
            get
            {
                if (this.Tile.Front == null)
                {
                    return Visibility.Collapsed;
                }
                else
                {
                    return Visibility.Visible;
                }
            }
        }

        public Visibility UI_IsReaded
        {
            get
            {
                // May load read state from storage on first binding, through the IsReaded getter.
                if (this.IsReaded)
                {
                    return Visibility.Visible;
                }
                else
                {
                    return Visibility.Collapsed;
                }
            }
        }

        /// <summary>
        /// The seven named child elements are required. A missing one throws a
        /// NullReferenceException, and bad numbers or dates throw while parsing.
        /// </summary>
        public ItemInformation(XElement e)
        {
            this.Category = e.Element("CategoryName").Value;
            this.Source = e.Element("SourceName").Value;
            this.Title = e.Element("Title").Value;
            this.Link = new Uri(e.Element("Link").Value);
            this.pubDate = DateTime.Parse(e.Element("pubDate").Value);
            this.ImageCount = int.Parse(e.Element("ImageCount").Value);
            this.Hit = int.Parse(e.Element("Hit").Value);
            this._isReadedCache = false;
            // Resets the shared propagation guard whenever an item is built.
            SettingReadedStatus = false;

            // Three cases: a ContentXml element is used as it is; a ContentXmlStr string is parsed
            // and wrapped in a new ContentXml element; otherwise the wrapper is empty. In every
            // case ContentXml is not null afterwards.
            if(e.Element("ContentXml") != null)
            {
                this.ContentXml = e.Element("ContentXml");
            }
            else if (e.Element("ContentXmlStr") != null)
            {
                this.ContentXml = new XElement("ContentXml");

                // If the string is not valid XML, the exception is swallowed and the wrapper stays
                // empty.
                try
                {
                    XDocument temp = XDocument.Parse(e.Element("ContentXmlStr").Value);

                    this.ContentXml.Add(temp.Root);
                }
                catch
                { 
                }
            }
            else
            {
                this.ContentXml = new XElement("ContentXml");
            }
            
            this.Tile = new TileInformation(e.Element("Tile"));
        }

        public XElement ToXElement()
        {
            // Writes the same layout the constructor reads, with empty strings for missing tile
            // parts. Content is always written as a ContentXml element, so an item first loaded
            // from ContentXmlStr loads from ContentXml next time. Read and favorite state are not
            // included.
            return new XElement("Item",
                new XElement("Tile",
                    new XElement("Banner", (this.Tile.Banner == null) ? "" : this.Tile.Banner.ToString()),
                    new XElement("Title", (this.Tile.Title == null) ? "" : this.Tile.Title.ToString()),
                    new XElement("Front", (this.Tile.Front == null) ? "" : this.Tile.Front.ToString()),
                    new XElement("Back", (this.Tile.Back == null) ? "" : this.Tile.Back.ToString())),
                new XElement("CategoryName", this.Category),
                new XElement("SourceName", this.Source),
                new XElement("Title", this.Title),
                new XElement("Link", this.Link),
                new XElement("pubDate", this.pubDate),
                new XElement("ImageCount", this.ImageCount),
                new XElement("Hit", this.Hit),
                this.ContentXml
                );
        }

        public void OpenItemPage(Page From)
        {
            // Replaces any earlier link so the key always holds the item being opened.
            if (PhoneApplicationService.Current.State.ContainsKey("Item") == true)
            {
                PhoneApplicationService.Current.State["Item"] = this.Link;
            }
            else
            {
                PhoneApplicationService.Current.State.Add("Item", this.Link);
            }

            From.NavigationService.Navigate(new Uri("/ItemPage.xaml", UriKind.Relative));
        }

        #region PropertyChanged公用方法

        public event PropertyChangedEventHandler PropertyChanged;

        private void NotifyPropertyChanged(String propertyName)
        {
            // Copying the handler first keeps a concurrent unsubscribe from leaving a null between
            // the check and the call.
            PropertyChangedEventHandler handler = PropertyChanged;
            if (null != handler)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }

        #endregion
    }
}
