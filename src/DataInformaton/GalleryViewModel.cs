/*
 * Holds an observable list of items for a gallery. It starts empty, and nothing here fills it.
 */
using System.Collections.ObjectModel;

namespace NewsLive.DataInformaton
{
    public class GalleryViewModel
    {
        public ObservableCollection<ItemInformation> Items
        {
            get;
            private set;
        }

        public GalleryViewModel()
        {
            this.Items = new ObservableCollection<ItemInformation>();
        }
    }
}
