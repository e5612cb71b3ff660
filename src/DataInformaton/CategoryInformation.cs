using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Phone.Shell;

namespace NewsLive.DataInformaton
{
    /// <summary>
    /// A news category, read from and written back to
    /// &lt;Category&gt;&lt;Name/&gt;&lt;DisplayIndex/&gt;&lt;Subscribe/&gt;&lt;Source&gt;&lt;Name/&gt;&lt;Subscribe/&gt;&lt;/Source&gt;...&lt;/Category&gt;.
    /// A DisplayIndex of -1 stands for all news. The news shown for it on a page is kept in
    /// UI_Items.
    /// </summary>
    public class CategoryInformation
    {
        public string Name { get; private set; }

        /// <summary>The position among the categories; -1 stands for all news.</summary>
        public int DisplayIndex { get; private set; }
        public bool Subscribe { get; set; }

        /// <summary>Every source of the category, subscribed or not, in document order.</summary>
        public List<SourceInformation> Source { get; private set; }

        public IEnumerable<SourceInformation> SubscribeSource
        {
            get
            {
                return this.Source.Where(q => q.Subscribe);
            }
        }

        /// <summary>The category's Start tile.</summary>
        public TileInformation Tile { get; private set; }

        /// <summary>The news a page shows for this category, in the order they were added.</summary>
        public ObservableCollection<ItemInformation> UI_Items { get; private set; }

        /// <summary>
        /// A missing DisplayIndex reads as 0 and a missing Subscribe as subscribed; Name is
        /// required.
        /// </summary>
        public CategoryInformation(XElement e)
        {
            this.Name = e.Element("Name").Value;
            this.DisplayIndex = e.Element("DisplayIndex") == null ? 0 : int.Parse(e.Element("DisplayIndex").Value);
            this.Subscribe = ReadBool(e.Element("Subscribe"));
            this.Source = e.Elements("Source").Select(q => new SourceInformation(q, this)).ToList();
            this.Tile = new TileInformation(this);
            this.UI_Items = new ObservableCollection<ItemInformation>();
        }

        internal static bool ReadBool(XElement e)
        {
            return e == null || e.Value.Trim().ToLowerInvariant() != "false";
        }

        public XElement ToXElement()
        {
            // The same shape the constructor reads, so xSetting can store and reload it.
            return new XElement("Category",
                new XElement("Name", this.Name),
                new XElement("DisplayIndex", this.DisplayIndex),
                new XElement("Subscribe", this.Subscribe ? "true" : "false"),
                this.Source.Select(q => q.ToXElement()));
        }

        /// <summary>
        /// Appends the next stored news after those shown (up to 10, skipping any already shown)
        /// and returns how many it added; 0 means the stored news ran out.
        /// </summary>
        public int UI_RefreshItems()
        {
            return AppendStored(this.UI_Items, xSetting.localStorage.GetCategoryItem(this, this.UI_Items.Count + 10));
        }

        internal static int AppendStored(ObservableCollection<ItemInformation> shown, IEnumerable<ItemInformation> stored)
        {
            List<ItemInformation> more = stored.Where(q => !shown.Any(w => w.Link == q.Link)).Take(10).ToList();
            shown.AddRange(more);
            return more.Count;
        }
    }

    /// <summary>
    /// A source of a category. A source named like its category stands for the whole category.
    /// </summary>
    public class SourceInformation
    {
        public string Name { get; private set; }
        public CategoryInformation parent { get; private set; }
        public bool Subscribe { get; set; }

        /// <summary>The news a page shows for this source, in the order they were added.</summary>
        public ObservableCollection<ItemInformation> UI_Items { get; private set; }

        /// <summary>
        /// Reads &lt;Source&gt;&lt;Name/&gt;&lt;Subscribe/&gt;&lt;/Source&gt;; a missing Subscribe reads as
        /// subscribed.
        /// </summary>
        public SourceInformation(XElement e, CategoryInformation parent)
            : this(e.Element("Name").Value, parent)
        {
            this.Subscribe = CategoryInformation.ReadBool(e.Element("Subscribe"));
        }

        /// <summary>
        /// A subscribed source; given the category's own name it stands for the whole category.
        /// </summary>
        public SourceInformation(string name, CategoryInformation parent)
        {
            this.Name = name;
            this.parent = parent;
            this.Subscribe = true;
            this.UI_Items = new ObservableCollection<ItemInformation>();
        }

        public XElement ToXElement()
        {
            return new XElement("Source", new XElement("Name", this.Name), new XElement("Subscribe", this.Subscribe ? "true" : "false"));
        }

        /// <summary>
        /// Appends the next stored news after those shown (up to 10, skipping any already shown)
        /// and returns how many it added; 0 means the stored news ran out.
        /// </summary>
        public int UI_RefreshItems()
        {
            return CategoryInformation.AppendStored(this.UI_Items, xSetting.localStorage.GetSourceItem(this, this.UI_Items.Count + 10));
        }
    }

    /// <summary>
    /// A tile in one of two roles. For a news item, the tile pictures read from its &lt;Tile&gt;
    /// (Banner, Title, Front, Back; a missing element or an empty text gives null). For a
    /// category, its secondary Start tile, which opens "/CategoryPage.xaml?Name=&lt;name&gt;".
    /// </summary>
    public class TileInformation
    {
        private CategoryInformation _category;

        public Uri Banner { get; private set; }
        public string Title { get; private set; }
        public Uri Front { get; private set; }
        public Uri Back { get; private set; }

        /// <summary>A null element gives a tile with no pictures.</summary>
        public TileInformation(XElement e)
        {
            if (e != null)
            {
                this.Banner = ReadUri(e.Element("Banner"));
                this.Front = ReadUri(e.Element("Front"));
                this.Back = ReadUri(e.Element("Back"));
                this.Title = (e.Element("Title") == null || e.Element("Title").Value.Length == 0) ? null : e.Element("Title").Value;
            }
        }

        internal TileInformation(CategoryInformation category)
        {
            _category = category;
        }

        private static Uri ReadUri(XElement e)
        {
            Uri u;
            if (e == null || e.Value.Trim().Length == 0 || !Uri.TryCreate(e.Value.Trim(), UriKind.RelativeOrAbsolute, out u))
            {
                return null;
            }
            return u;
        }

        /// <summary>
        /// The address a category's Start tile opens, "/CategoryPage.xaml?Name=" and the name
        /// escaped as a query value; null for an item's tile.
        /// </summary>
        public Uri NavigationUri
        {
            get
            {
                return _category == null ? null : new Uri("/CategoryPage.xaml?Name=" + Uri.EscapeDataString(_category.Name), UriKind.Relative);
            }
        }

        private ShellTile ActiveTile
        {
            get
            {
                Uri uri = this.NavigationUri;
                return uri == null ? null : ShellTile.ActiveTiles.FirstOrDefault(t => t.NavigationUri != null && t.NavigationUri.OriginalString == uri.OriginalString);
            }
        }

        /// <summary>
        /// True when a Start tile opens the category; always false for an item's tile.
        /// </summary>
        public bool IsPin
        {
            get
            {
                return this.ActiveTile != null;
            }
        }

        /// <summary>
        /// Updates the category's Start tile from its newest stored news: the category name as
        /// title, the count of unread among its newest 99, the newest title on the back and the
        /// newest item's front picture, if any, as background. Does nothing when not pinned.
        /// </summary>
        public void RefreshTile()
        {
            ShellTile tile = this.ActiveTile;
            if (tile == null)
            {
                return;
            }

            List<ItemInformation> items = xSetting.localStorage.GetCategoryItem(_category, 99).ToList();
            StandardTileData data = new StandardTileData
            {
                Title = _category.Name,
                Count = items.Count(q => !q.IsReaded),
                BackTitle = _category.Name,
                BackContent = items.Count > 0 ? items[0].Title : string.Empty
            };
            if (items.Count > 0 && items[0].Tile.Front != null)
            {
                data.BackgroundImage = items[0].Tile.Front;
            }
            tile.Update(data);
        }
    }
}
