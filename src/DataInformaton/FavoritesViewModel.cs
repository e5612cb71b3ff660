using System.Collections.Generic;
using System.Linq;

namespace NewsLive.DataInformaton
{
    public class FavoritesViewModel
    {
        public IEnumerable<Group<string, ItemInformation>> Items { get; private set; }

        public FavoritesViewModel()
        {
            // Deferred query: storage is read again each time Items is enumerated. Groups are
            // the days the items were saved, newest first, each headed by its day text.
            IEnumerable<Group<string, ItemInformation>> q = from item
            in xSetting.localStorage.GetFavoriteItem()
                                                            group item by xSetting.localStorage.GetFavoriteTime(item).Date
                                                                into g
                                                                orderby g.Key descending
                                                                select new Group<string, ItemInformation>(g.First().FavoriteDay, g);

            this.Items = q;
        }
    }
}
