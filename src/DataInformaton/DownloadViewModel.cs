/*
 * Builds a flat, indented list of download-scope choices from the subscriptions in
 * xSetting.Subscribe. The list holds one entry covering everything, then each category directly
 * followed by its sources. Each DownloadContentRangeViewModel holds a category, a source or
 * neither, and its font size and indent follow from which one is set. ToString gives the name
 * without the indent. DownloadTimeRangeViewModel pairs a display text with a tag.
 */
using System.Collections.ObjectModel;

namespace NewsLive.DataInformaton
{
    public class DownloadViewModel
    {
        public ObservableCollection<DownloadContentRangeViewModel> ContentRange
        {
            get;
            private set;
        }

        public DownloadViewModel()
        {
            this.ContentRange = new ObservableCollection<DownloadContentRangeViewModel>();

            // Added first, so index 0 is always the everything entry, with Category and Source
            // both null.
            this.ContentRange.Add(new DownloadContentRangeViewModel());

            // A source entry always follows its own category entry, so the nearest category above
            // a source is the one it belongs to.
            foreach (CategoryInformation item in xSetting.Subscribe)
            {
                this.ContentRange.Add(new DownloadContentRangeViewModel(item));

                foreach (SourceInformation item1 in item.SubscribeSource)
                {
                    this.ContentRange.Add(new DownloadContentRangeViewModel(item1));
                }
            }
        }
    }

    public class DownloadContentRangeViewModel
    {
        private string _Name;

        public string Text
        {
            get;
            private set;
        }

        public CategoryInformation Category
        {
            get;
            private set;
        }

        public SourceInformation Source
        {
            get;
            private set;
        }

        public double UI_FontSize
        {
            get
            {
                // Category is checked first, although no constructor sets both; e.g. a category
                // entry gives 24, a source 18, and the everything entry 28.
                if (this.Category != null)
                {
                    return 24;
                }
                if (this.Source != null)
                {
                    return 18;
                }

                return 28;
            }
        }

        public DownloadContentRangeViewModel()
        {
            this.Text = "全部订阅";
            _Name = this.Text;
            this.Category = null;
            this.Source = null;
        }

        public DownloadContentRangeViewModel(CategoryInformation c)
        {
            this.Text = "  " + c.Name;
            _Name = c.Name;
            this.Category = c;
            this.Source = null;
        }

        public DownloadContentRangeViewModel(SourceInformation s)
        {
            this.Text = "        " + s.Name;
            _Name = s.Name;
            this.Category = null;
            this.Source = s;
        }

        /// <summary>
        /// Returns the unpadded name, not Text, so the indent does not show here.
        /// </summary>
        public override string ToString()
        {
            return _Name;
        }
    }

    /// <summary>
    /// A plain text and tag pair whose ToString gives Text.
    /// </summary>
    public class DownloadTimeRangeViewModel
    {
        public string Text
        {
            get;
            set;
        }

        public string Tag
        {
            get;
            set;
        }

        public override string ToString()
        {
            return Text;
        }
    }

}
