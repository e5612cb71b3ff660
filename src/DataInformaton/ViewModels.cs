using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace NewsLive.DataInformaton
{
    /// <summary>
    /// The categories page's pivot: the subscribed categories in DisplayIndex order (all news,
    /// -1, first), the same instances as xSetting.Category, so the page can select them by
    /// reference.
    /// </summary>
    public class CategoryAllViewModel
    {
        public ObservableCollection<CategoryInformation> Categories { get; private set; }

        public CategoryAllViewModel()
        {
            this.Categories = new ObservableCollection<CategoryInformation>(xSetting.Subscribe.OrderBy(q => q.DisplayIndex));
        }
    }

    /// <summary>
    /// The main page's lists: the latest news and the hot news.
    /// </summary>
    public class ItemsAllViewModel
    {
        public ObservableCollection<ItemInformation> NewItems { get; private set; }

        public ObservableCollection<ItemInformation> HotItems { get; private set; }

        public ItemsAllViewModel()
        {
            this.NewItems = new ObservableCollection<ItemInformation>();
            this.HotItems = new ObservableCollection<ItemInformation>();
        }
    }

    /// <summary>
    /// One category by source (CategoryPage's pivot).
    /// </summary>
    public class CategoryOneViewMode
    {
        public CategoryInformation Category { get; private set; }

        /// <summary>
        /// The category's subscribed sources, then the whole-category entry (a source named like
        /// the category). The whole category comes last because CategoryPage opens on
        /// Sources.Last(): a pinned tile or the categories page lands on all of the category's
        /// news, and in the pivot's wrap-around it sits just before the first source. The entries
        /// are new for each model, so every CategoryPage starts with empty lists and loads the
        /// newest news.
        /// </summary>
        public ObservableCollection<SourceInformation> Sources { get; private set; }

        public CategoryOneViewMode(CategoryInformation c)
        {
            this.Category = c;
            this.Sources = new ObservableCollection<SourceInformation>(c.SubscribeSource.Select(q => new SourceInformation(q.Name, c)));
            this.Sources.Add(new SourceInformation(c.Name, c));
        }
    }

    /// <summary>
    /// A group of a list with its key (favourites by day), so a view can bind Key and the items.
    /// </summary>
    public class Group<TKey, TElement> : List<TElement>
    {
        public TKey Key { get; private set; }

        public Group(TKey key, IEnumerable<TElement> items)
            : base(items)
        {
            this.Key = key;
        }
    }
}
