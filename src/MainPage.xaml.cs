/*
 * Shows the latest news, the hot news and the subscribed categories, keeping the lists in an
 * ItemsAllViewModel held on xSetting. Only on the first Loaded, a first run with a network syncs
 * the categories through xFirstRun and then loads the news; otherwise the news loads at once.
 * LoadNews starts two xClient requests without waiting for either, stores what they return before
 * showing it, and falls back to stored news when offline or when a request fails. A news tap looks
 * the item up in local storage by the link in its Tag, and a category tap hands the name to
 * CategoriesPage through the app's state.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using NewsLive.DataInformaton;

namespace NewsLive
{
    public partial class MainPage : PhoneApplicationPage
    {
        /// <summary>
        /// 离线时从本地读取的新闻数量
        /// </summary>
        private const int LocalItemNumber = 20;

        /// <summary>
        /// Set on the first Loaded, so later Loaded events only rebuild the category list.
        /// </summary>
        private bool bLoaded = false;

        public MainPage()
        {
            InitializeComponent();

            // The lists are kept on xSetting so ItemInformation.IsReaded can mark every copy.
            xSetting.itemsAllViewModel = new ItemsAllViewModel();
            this.DataContext = xSetting.itemsAllViewModel;
        }

        private void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            xSetting.ContrastWith(this.GridContrastMask);
            // A snapshot ordered so that all news (DisplayIndex -1) comes first; it is reassigned
            // here and after a sync because later changes to xSetting.Subscribe don't reach an
            // array already given.
            ListBoxCategory.ItemsSource = xSetting.Subscribe.OrderBy(q => q.DisplayIndex).ToArray();

            // Coming back from another page keeps the news already shown.
            if (bLoaded)
            {
                return;
            }
            bLoaded = true;

            if (xSetting.FirstRun && !xSetting.Offline)
            {
                // xSetting leaves the first sync of the categories to this page. FirstRun stays
                // set when it fails, so the next start tries again.
                GlobalIndicator.Instance.Set("正在同步栏目…");
                // Declared before it is assigned so the callback can read Error on this same
                // instance; C# rejects reading a local inside its own initializer.
                xSetting.xFirstRun firstRun = null;
                firstRun = new xSetting.xFirstRun(() =>
                {
                    GlobalIndicator.Instance.Remove();
                    if (firstRun.Error)
                    {
                        GlobalIndicator.Instance.SetAndKeep("无法同步栏目,没有发现可用的网络连接", true);
                    }
                    else
                    {
                        xSetting.FirstRun = false;
                        ListBoxCategory.ItemsSource = xSetting.Subscribe.OrderBy(q => q.DisplayIndex).ToArray();
                    }
                    // The news loads whether or not the sync worked.
                    LoadNews();
                });
            }
            else
            {
                LoadNews();
            }
        }

        /// <summary>
        /// 载入最新新闻与热门新闻（离线或出错时读取本地）
        /// </summary>
        private void LoadNews()
        {
            ItemsAllViewModel model = xSetting.itemsAllViewModel;
            // Offline takes 20 of each from storage, with no request and no indicator.
            if (xSetting.Offline)
            {
                model.NewItems.AddRange(xSetting.localStorage.GetNewItem(LocalItemNumber));
                model.HotItems.AddRange(xSetting.localStorage.GetHotItem(LocalItemNumber));
                return;
            }

            // Both requests share one indicator, but only the latest-news callback removes it, so
            // it can hide while the hot news is still loading.
            GlobalIndicator.Instance.Set();
            xClient clientNew = new xClient();
            clientNew.BeginGet(DateTime.MinValue, DateTime.Now, () =>
            {
                GlobalIndicator.Instance.Remove();
                if (clientNew.ActionError)
                {
                    // On failure the 20 newest stored items are shown, and the note stays for 3
                    // seconds.
                    model.NewItems.AddRange(xSetting.localStorage.GetNewItem(LocalItemNumber));
                    GlobalIndicator.Instance.SetAndKeep("无法载入新内容,没有发现可用的网络连接", true);
                }
                else
                {
                    // Stored before they are shown, so a tap finds the item by its link.
                    xSetting.localStorage.AddToLocal(clientNew.responseItem);
                    model.NewItems.AddRange(clientNew.responseItem);
                }
            });

            xClient clientHot = new xClient();
            clientHot.BeginGetHot(() =>
            {
                if (clientHot.ActionError)
                {
                    // Hot news falls back to storage with no note.
                    model.HotItems.AddRange(xSetting.localStorage.GetHotItem(LocalItemNumber));
                }
                else
                {
                    xSetting.localStorage.AddToLocal(clientHot.responseItem);
                    model.HotItems.AddRange(clientHot.responseItem);
                }
            });
        }

        private void ListBoxItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // Tag holds the item's link; an item not found in storage opens nothing.
            ItemInformation model = xSetting.localStorage.GetItemByLink((sender as ListBoxItem).Tag as Uri);
            if (model != null)
            {
                model.OpenItemPage(this);
            }
        }

        private void CategoryItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            // The name goes through the app-wide state under "Category", not in the page address.
            PhoneApplicationService.Current.State["Category"] = (sender as ListBoxItem).Tag as string;
            NavigationService.Navigate(new Uri("/CategoriesPage.xaml", UriKind.Relative));
        }

        private void ButtonGallery_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/GalleryPage.xaml", UriKind.Relative));
        }

        private void ButtonFavorite_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/FavoritePage.xaml", UriKind.Relative));
        }

        private void ButtonDownload_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/DownloadPage.xaml", UriKind.Relative));
        }
    }
}
