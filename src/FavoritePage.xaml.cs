/*
 * Shows saved favourite news items and, on a second pivot page, a favourites web address fetched
 * from the network. The constructor sets the themed background and a view model, and each Loaded
 * builds a new FavoritesViewModel and shows a hint when it has no items. Tapping an item opens its
 * page. Loading the other pivot page fetches the address through an xClient kept in
 * entryFavoriteURL, then turns the button into a link that opens the address in the web browser.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Microsoft.Phone.Shell;
using Microsoft.Phone.Tasks;
using Microsoft.Phone.Controls;
using NewsLive.DataInformaton;


namespace NewsLive
{
    public partial class FavoritePage : PhoneApplicationPage
    {
        /// <summary>
        /// Replaced on every Loaded and set to null on Unloaded, so it refers to the list shown
        /// during the current visit.
        /// </summary>
        private FavoritesViewModel DataContextViewModel;

        /// <summary>
        /// The favourites address request, so a second one does not start while it runs.
        /// </summary>
        private xClient entryFavoriteURL;

        // Constructor
        public FavoritePage()
        {
            InitializeComponent();
            // 如果允许主题
            if (xSetting.EnabledTheme)
            {
                // Uses the non-pivot background images, chosen by the light or dark theme setting.
                if (xSetting.PhoneThemeLightVisibility == Visibility.Visible)
                {
                    ImageBrush imgbrush = new ImageBrush();
                    imgbrush.ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/image/Background_light.jpg", UriKind.Relative));
                    this.LayoutRoot.Background = imgbrush;
                }
                else
                {
                    ImageBrush imgbrush = new ImageBrush();
                    imgbrush.ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/image/Background_dark.jpg", UriKind.Relative));
                    this.LayoutRoot.Background = imgbrush;
                }
            }

            DataContextViewModel = new FavoritesViewModel();
            this.DataContext = DataContextViewModel;
        }

        void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            
            //
            // 对比度控制
            // 
            xSetting.ContrastWith(this.GridContrastMask);
            // A new view model replaces the constructor's one on every load, and the DataContext
            // is reset to it so the bindings follow.
            DataContextViewModel = new FavoritesViewModel();
            this.DataContext = DataContextViewModel;

            // The hint shows only while there are no saved items.
            if (DataContextViewModel.Items.Count() == 0)
            {
                this.Tips.Visibility = Visibility.Visible;
            }
            else
            {
                this.Tips.Visibility = Visibility.Collapsed;
            }
        }

        private void ListBoxItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Items here carry the whole ItemInformation in their Tag, not a link as on the
            // categories page; an item without one is ignored.
            ItemInformation model = (sender as ListBoxItem).Tag as ItemInformation;
            if (model == null) return;
            model.OpenItemPage(this);
        }

        private void PhoneApplicationPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // Dropping the reference lets the view model be collected; the next Loaded creates a
            // new one.
            this.DataContextViewModel = null;
        }


        private void Pivot_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            // Only the other pivot page triggers the fetch; a disabled button means no address has
            // loaded yet, and a running client blocks a second request.
            if (e.Item.Equals(this.PivotItemOther))
            {
                // 载入收藏链接
                if (!this.ButtonFavoriteURL.IsEnabled && (entryFavoriteURL == null || !entryFavoriteURL.Connecting))
                {
                    // 用户没有启用联机需求
                    if (xSetting.Offline)
                    {
                        // The button stays disabled, so a later visit while online tries again.
                        this.ButtonFavoriteURL.Content = "离线状态无法获得地址";
                        return;
                    }
                    


                    GlobalIndicator.Instance.SetProgress();

                    // The client is stored in the field before it starts, so the Connecting check
                    // above sees the running request.
                    xClient entry = entryFavoriteURL = new xClient();
                    entry.BeginFavoriteURL(() => {
                        GlobalIndicator.Instance.Remove();
                        if (entry.ActionError)
                        {
                            // 加载收藏内容错误
                            GlobalIndicator.Instance.SetAndKeep("读取收藏地址错误，请稍候再试", true);
                            // The button stays disabled after an error, so the next visit to this
                            // pivot page retries.
                            this.ButtonFavoriteURL.Content = "错误";
                        }
                        else
                        {
                            this.ButtonFavoriteURL.Content = entry.responseFavoriteURL;
                            this.ButtonFavoriteURL.IsEnabled = true;
                            // Attached only once, because the button is enabled in the same step
                            // and the checks above stop any second fetch, running or after.
                            this.ButtonFavoriteURL.Tap += (x, y) =>
                            {
                                WebBrowserTask eWeb1 = new WebBrowserTask();
                                // The Uri is built from the button's text, which by then holds the
                                // fetched address.
                                eWeb1.Uri = new System.Uri(this.ButtonFavoriteURL.Content.ToString());
                                eWeb1.Show();
                            };
                        }

                    });
                }
            }
        }
    }
}
