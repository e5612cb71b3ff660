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
            // ordered by the day text in descending string order.
            IEnumerable<Group<string, ItemInformation>> q = from item
            in xSetting.localStorage.GetFavoriteItem()
                                                            group item by item.FavoriteDay
                                                                into g
                                                                orderby g.Key descending
                                                                select new Group<string, ItemInformation>(g.Key, g);

            this.Items = q;
        }
    }
}
