/*
 * Shows one news category as a pivot with one list per source, and loads more items for a source
 * as the user scrolls its list to the bottom. On the first Loaded event it picks the category,
 * builds a CategoryOneViewMode, stores it in xSetting, binds it as DataContext and selects the
 * last source. Each pivot item that loads gets its ListBox cached in the PivotItem's Tag, an
 * xClient in the ListBox's Tag and a handler on its vertical scroll bar. SourceRefersh then
 * fetches items through that client, or reloads stored items when offline. On Unload, every source
 * except the selected one has its items cleared.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Phone.Controls;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls.Primitives;

namespace NewsLive
{
    public partial class CategoryPage : PhoneApplicationPage
    {
        private DataInformaton.CategoryOneViewMode DataContentModel;
        private xClient _client4getcategory;
        /// <summary>
        /// Set to true at the end of the first Loaded event, so later Loaded events (for example
        /// when the user navigates back) keep the model and the pivot selection they already have.
        /// </summary>
        private bool bLoadSelectItem;

       

        public CategoryPage()
        {
            InitializeComponent();
            if (xSetting.EnabledTheme)
                if (xSetting.PhoneThemeLightVisibility == System.Windows.Visibility.Visible)
                    LayoutRoot.Background = new System.Windows.Media.ImageBrush() { ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/image/PivotBackground_light.jpg", UriKind.Relative)) };
                else
                    LayoutRoot.Background = new System.Windows.Media.ImageBrush() { ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/image/PivotBackground_dark.jpg", UriKind.Relative)) };
            // The application bar stays hidden unless the page was opened with a "Name" query
            // string.
            ApplicationBar.IsVisible = false;
            bLoadSelectItem = false;
        }

        //数据载入
        private void PhoneApplicationPage_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (!bLoadSelectItem)
            {
                // Used when no other category is found; First throws if xSetting.Subscribe is
                // empty.
                DataInformaton.CategoryInformation c = xSetting.Subscribe.First();

                // A "Category" name in the application state takes precedence over the query
                // string. When it is present, the application bar stays hidden even if the name
                // matches no category.
                if (Microsoft.Phone.Shell.PhoneApplicationService.Current.State.ContainsKey("Category"))
                {
                    string Name = Microsoft.Phone.Shell.PhoneApplicationService.Current.State["Category"] as string;
                    DataInformaton.CategoryInformation category = (from q in xSetting.Category where q.Name == Name select q).FirstOrDefault();
                    if (category != null)
                        c = category;
                }
                else
                    if (this.NavigationContext.QueryString.ContainsKey("Name"))
                    {
                    var category = xSetting.Category.FirstOrDefault(f => f.Name == this.NavigationContext.QueryString["Name"]);
                    if (category != null)
                        c = category;
                    ApplicationBar.IsVisible = true;

                }

                xSetting.categoryOneViewMode = new DataInformaton.CategoryOneViewMode(c);
                this.DataContext = xSetting.categoryOneViewMode;
                DataContentModel = xSetting.categoryOneViewMode;
                _client4getcategory = new xClient();

                // Selecting the last source raises LoadedPivotItem for it, which loads that
                // source's list.
                PivotMain.SelectedItem = DataContentModel.Sources.Last();
            }
            bLoadSelectItem = true;
            xSetting.ContrastWith(GridContrastMask);
        }
        //打开详细页
        private void ListBoxItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {

            ListBoxItem sd = sender as ListBoxItem;
            // The item's Tag holds its link Uri, which is used to look up the stored item to open.
            DataInformaton.ItemInformation OpenedItem = xSetting.localStorage.GetItemByLink(sd.Tag as Uri);
            OpenedItem.OpenItemPage(this);
        }
        //来源栏刷新
        private void SourceRefersh(NewsLive.DataInformaton.SourceInformation s)
        {
            // Returns when no container has been generated for this source yet.
            PivotItem myPivotItem = this.PivotMain.ItemContainerGenerator.ContainerFromItem(s) as PivotItem;
            if (myPivotItem == null)
                return;
            ListBox lbmain;
            if (myPivotItem.Tag == null)
                lbmain = myPivotItem.Tag as ListBox;
            else
                lbmain = myPivotItem.FindChildOfType<ListBox>();
            if (lbmain == null)
                return;

            // dt is the pubDate of the last loaded item, or the current time when nothing is
            // loaded. It is passed with DateTime.MinValue as the date range of the request.
            DateTime dt = DateTime.Now;
            if (s.UI_Items.Count > 0)
                dt = s.UI_Items.Select(q => q.pubDate).LastOrDefault();

            xClient xc = lbmain.Tag as xClient;
            if (xc == null)
                lbmain.Tag = xc = new xClient();
            // Skips the call while a request is pending, so repeated scroll events near the bottom
            // do not start duplicate fetches.
            if (xc.Connecting)
                return;
            if (xSetting.Offline)//离线时
            {
                // When offline, UI_RefreshItems reloads stored items, and a count of 0 shows the
                // indicator message.
                if (s.UI_RefreshItems() == 0)
                    GlobalIndicator.Instance.SetAndKeep("离线内容结束", true);
            }
            else
            {
                GlobalIndicator.Instance.Set();
                xc.BeginGetCategorySource(DateTime.MinValue, dt, s, () =>
                {
                    GlobalIndicator.Instance.Remove();

                    if (!xc.ActionError)
                    {
                        GlobalIndicator.Instance.SetAndKeep("载入完成. ", true);
                        s.UI_Items.AddRange(xc.responseItem);

                        // Saves the new items to local storage off the UI thread, after they have
                        // been added to the list.
                        new Action(() => { xSetting.localStorage.AddToLocal(xc.responseItem); }).ThreadInvoke();
                        if (xc.responseItem.Count() == 0)
                            GlobalIndicator.Instance.SetAndKeep("已经无法找到更早的新闻了.", true);
                    }
                    else
                    {
                        // On a network error the list is refilled from stored items instead.
                        s.UI_RefreshItems();
                        GlobalIndicator.Instance.SetAndKeep("无法载入新内容,没有发现可用的网络连接", true);
                    }
                }, false);
            }
        }

        private void PivotMain_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            DataInformaton.SourceInformation t = this.PivotMain.SelectedItem as DataInformaton.SourceInformation;
            if (t == null)
                t = DataContentModel.Sources.First();
            PivotItem myPivotItem = this.PivotMain.ItemContainerGenerator.ContainerFromItem(t) as PivotItem;
            ListBox lbmain = myPivotItem.FindChildOfType<ListBox>();
            // Caches the ListBox so SourceRefersh can take it from the Tag.
            myPivotItem.Tag = lbmain;
            xClient xc = lbmain.Tag as xClient;
            // Only the first time a list is seen does it get a Loaded handler and a client, so the
            // scroll handler is not attached twice.
            if (xc == null)
            {
                lbmain.Loaded += new RoutedEventHandler(ListBoxCategoryItem_Loaded);
                lbmain.Tag = new xClient();
            }
            if (t.UI_Items.Count == 0)
                SourceRefersh(t);
        }



        // @ users Tile -> Head
        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            // Removes this page from the back stack before going to the main page.
            NavigationService.RemoveBackEntry();
            NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }

        #region ListBox Scroll Evnet


        private void ListBoxCategoryItem_Loaded(object sender, RoutedEventArgs e)
        {
            List<ScrollBar> vers = (sender as ListBox).GetVisualChildCollection<ScrollBar>();
            foreach (ScrollBar br in vers)
            {
                if (br.Orientation == System.Windows.Controls.Orientation.Vertical)
                    br.ValueChanged += new RoutedPropertyChangedEventHandler<double>(ListBoxCategoryItem_Scroll_ValueChanged);
            }
        }

        private void ListBoxCategoryItem_Scroll_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            ScrollBar s = sender as ScrollBar;
            // Triggers only when scrolling down within 10 units of the end. For example, with
            // Maximum 500, a move from 480 to 495 loads more, while a move from 495 to 480 does
            // not.
            if (e.NewValue > e.OldValue && s.Value > s.Maximum - 10)
            {
                SourceRefersh(this.PivotMain.SelectedItem as NewsLive.DataInformaton.SourceInformation);
            }
        }

        #endregion

        /// <summary>
        /// Clears the items of the sources that are not selected, so only the current list stays in
        /// memory.
        /// </summary>
        private void PhoneApplicationPage_Unloaded(object sender, RoutedEventArgs e)
        {
            DataInformaton.SourceInformation current = this.PivotMain.SelectedItem as DataInformaton.SourceInformation;
            foreach (DataInformaton.SourceInformation source in DataContentModel.Sources)
            {
                if (current.Equals(source))
                    continue;
                source.UI_Items.Clear();
            }
        }
    }
}
