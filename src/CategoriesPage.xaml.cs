/*
 * Shows news categories as pivot pages, each with a list that loads older items from the network
 * or, when offline, from stored items. The constructor builds the shared category view model, and
 * the Loaded handler picks the first pivot page once, from saved page state or the query string.
 * When a pivot page loads, its ListBox gets an xClient in its Tag and a Loaded handler that hooks
 * its vertical scroll bars, and an empty category gets a first CategoryRefersh. Scrolling near the
 * bottom calls CategoryRefersh again, and the per-list client's Connecting flag keeps requests for
 * one list from overlapping.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel.Syndication;
using ImageTools;
using ImageTools.IO;
using ImageTools.IO.Gif;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Info;
using Microsoft.Phone.Shell;
using NewsLive.DataInformaton;

namespace NewsLive
{
    public partial class CategoriesPage : PhoneApplicationPage
    {
        /// <summary>
        /// Same object as xSetting.categoryAllViewModel, kept here so the Unloaded handler can walk
        /// its Categories.
        /// </summary>
        private CategoryAllViewModel DataContentModel = null;

        // 异步请求新闻
        xClient _client4getcategory;
        
        #region Pivot菜单项目数据绑定

        public CategoriesPage()
        {
            InitializeComponent();

            // 如果允许主题
            if (xSetting.EnabledTheme)
            {
                // Light and dark themes get different pivot background images; when themes are
                // disabled nothing is set and the XAML background stays.
                if (xSetting.PhoneThemeLightVisibility == Visibility.Visible)
                {
                    ImageBrush imgbrush = new ImageBrush();
                    imgbrush.ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/image/PivotBackground_light.jpg", UriKind.Relative));
                    this.LayoutRoot.Background=imgbrush ;
                }
                else {
                    ImageBrush imgbrush = new ImageBrush();
                    imgbrush.ImageSource = new System.Windows.Media.Imaging.BitmapImage(new Uri("/image/PivotBackground_dark.jpg", UriKind.Relative));
                    this.LayoutRoot.Background = imgbrush;
                }
            }
           
            
            // A fresh view model is built for each page instance and also published through
            // xSetting, so other code reads the same instance this page binds to.
            xSetting.categoryAllViewModel = new CategoryAllViewModel();
            this.DataContext = xSetting.categoryAllViewModel;
            this.DataContentModel = xSetting.categoryAllViewModel;

            _client4getcategory = new xClient();

            bLoadSelectItem = false;
        }

        /// <summary>
        /// Set after the first Loaded, so a later Loaded on the same page does not reset a pivot
        /// selection the user has since changed.
        /// </summary>
        bool bLoadSelectItem = false;
        void PhoneApplicationPage_Loaded(object sender, RoutedEventArgs e)
        {
            if (!bLoadSelectItem)
            {
                // 检查State
                if (PhoneApplicationService.Current.State.ContainsKey("Category") )
                {
                    // Saved state wins over the query string; the name is matched against
                    // xSetting.Category, and a name with no match leaves the pivot on its default
                    // page.
                    string s = PhoneApplicationService.Current.State["Category"] as string;
                    
                    CategoryInformation cInfo = xSetting.Category
                        .Where(q=>q.Name == s ).FirstOrDefault();
                    if (cInfo != null)
                    {
                        try
                        {
                            // Any exception from setting the selection is swallowed, so the page
                            // still loads on its default item.
                            this.PivotMain.SelectedItem = cInfo;
                        }
                        catch { }
                    }
                }
                else if (this.NavigationContext.QueryString.ContainsKey("Name"))
                {
                    CategoryInformation cInfo = xSetting.Category.FirstOrDefault(f=>f.Name == this.NavigationContext.QueryString["Name"]);
                    if (cInfo != null)
                    {
                        try
                        {
                            this.PivotMain.SelectedItem = cInfo;
                        }
                        catch { }
                    }
                }
            }
            bLoadSelectItem = true;

            //
            // 对比度控制
            // 
            xSetting.ContrastWith( this.GridContrastMask );
        }
        
        #region HyperlinkButton的内容响应

        /// <summary>
        /// 浏览新闻的响应处理（从集合中查找数据项目）
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListBoxItem_Tap(object sender, System.Windows.Input.GestureEventArgs e)
        {
            ListBoxItem box = (sender as ListBoxItem);

            // The item's Tag carries its link Uri; the full item is looked up in local storage by
            // that link rather than read from the list's binding.
            ItemInformation model = xSetting.localStorage.GetItemByLink(box.Tag as Uri);
            model.OpenItemPage(this);
        }
        #endregion

        /// <summary>
        /// 载入栏目的数据项目
        /// </summary>
        /// <param name="c">栏目的数据类型</param>
        private void CategoryRefersh(CategoryInformation c)
        {
            //
            // 检查有没有该项目的实体
            // 
            PivotItem item = this.PivotMain.ItemContainerGenerator.ContainerFromItem(c) as PivotItem;
            //获取第一个ListBox
            ListBox listBox = item.FindChildOfType<ListBox>() ;

            //
            // x_mdf 做为最旧的那个Item ，用它的时间计算。
            //
            DateTime x_mdf = DateTime.Now;
            // Cutoff for fetching older news is the pubDate of the last item in the list, passed
            // to BeginGetCategory with DateTime.MinValue; an empty list uses the current time.
            if (c.UI_Items.Count>0)
                x_mdf= c.UI_Items.Select(q => q.pubDate).LastOrDefault();

            // Listbox.Tag 是个 xClient 类，Connecting 表示它正在请求中。

            xClient _client4getcategory = (listBox.Tag as xClient);
            // Each list keeps its own client in its Tag; this local shadows the page field, and a
            // client is created here if the pivot handler has not yet set one.
            if (_client4getcategory == null)
            {
                _client4getcategory = new xClient() ;
                listBox.Tag = _client4getcategory; 
            }


            
            // Scroll events fire many times near the bottom; returning while a request runs keeps
            // at most one fetch per list in flight.
            if (_client4getcategory.Connecting)
                return;
            // Offline mode shows stored items only; UI_RefreshItems returning 0 means nothing more
            // is available, so a lasting end message is shown.
            if (xSetting.Offline)
            {
                // 是离线的情况：直接显示已有的新闻
                if (c.UI_RefreshItems() == 0)
                {
                    GlobalIndicator.Instance.SetAndKeep("离线内容结束", true);
                }
            }
            else
            {
                GlobalIndicator.Instance.Set();

                _client4getcategory.BeginGetCategory(DateTime.MinValue, x_mdf,c , () =>
                {
                    
                    GlobalIndicator.Instance.Remove();

                    // On failure the stored items are shown instead, so the list is not left
                    // empty, together with a message about the missing network.
                    if (_client4getcategory.ActionError)
                    {
                        // 这里可以接收到：未连接到网络的状态，断网的状态
                        c.UI_RefreshItems();
                        GlobalIndicator.Instance.SetAndKeep("无法载入新内容,没有发现可用的网络连接", true);
                    }
                    else
                    {
                        GlobalIndicator.Instance.SetAndKeep("载入完成. ", true);

                        // New items are appended to the end, so the next CategoryRefersh takes its
                        // cutoff from the last of them.
                        c.UI_Items.AddRange(_client4getcategory.responseItem);

                        // 进行本地化，用另外的线程去做，主线程已经马上会响应， 不需要堵在这里
                        new Action(() =>
                        {
                            // Saving to local storage runs on another thread via ThreadInvoke, so
                            // the UI callback does not wait for storage.
                            xSetting.localStorage.AddToLocal(_client4getcategory.responseItem);

                        }).ThreadInvoke();

                        // An empty response means no older news was found; this message is set
                        // after the completion message.
                        if (_client4getcategory.responseItem.Count() == 0)
                        {
                            GlobalIndicator.Instance.SetAndKeep("已经无法找到更早的新闻了.", true);
                        }
                    }

                }, false);
            }
        }

        /// <summary>
        /// 由Loaded和Xaml控件的Loaded触发！
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PivotMain_LoadedPivotItem(object sender, PivotItemEventArgs e)
        {
            // Works on the pivot's SelectedItem rather than e.Item, then finds that item's
            // container and the first ListBox inside it.
            CategoryInformation c = this.PivotMain.SelectedItem as CategoryInformation;
            PivotItem item = this.PivotMain.ItemContainerGenerator.ContainerFromItem(c) as PivotItem;
            ListBox listBox = item.FindChildOfType<ListBox>();

            
            
            // Setting the Tag here also means CategoryRefersh, called just below, finds a client
            // already in place.
            if ((listBox.Tag as xClient)==null)
            {
                // 为了解决重复触发，在这里判断，如果 listBox.Tag != null 则不再附加
                listBox.Loaded += ListBoxCategoryItem_Loaded;
                
                // listBox.Tag 是给 弹跳事件 使用， listBox.Tag 存在时表示已经绑定（因为开始是空的）
                listBox.Tag = new xClient();
            }

            // Only an empty category loads on selection; a category that already has items keeps
            // them until the user scrolls near the end.
            if (c.UI_Items.Count == 0)
            {
                // 刷新栏目内容
                CategoryRefersh(c);
            }
        }
        #endregion


        #region 应用程序界面
        /// <summary>
        /// Navigates forward to MainPage rather than going back, so a new entry is added to the
        /// back stack.
        /// </summary>
        private void ApplicationBarIconButton_Click(object sender, EventArgs e)
        {
            NavigationService.Navigate(new Uri("/MainPage.xaml", UriKind.Relative));
        }
        #endregion

        // 关于滚动事件的问题
        #region PivotMain_ScrollChanged
        /// <summary>
        /// 载入ListBox Item事件
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListBoxCategoryItem_Loaded(Object sender, RoutedEventArgs e)
        {
            // 启用滚动监视
            List<ScrollBar> l = (sender as ListBox).GetVisualChildCollection<ScrollBar>();
            // Only vertical scroll bars are hooked, since paging depends on reaching the bottom of
            // the list.
            foreach (ScrollBar o in l)
            {
                if (o.Orientation == System.Windows.Controls.Orientation.Vertical)
                {
                    o.ValueChanged += new RoutedPropertyChangedEventHandler<double>(ListBoxCategoryItem_Scroll_ValueChanged);
                }
            }
        }

        /// <summary>
        /// 在滚动监视函数， 当Viewer的位置接近结尾时，再次请求下一页
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ListBoxCategoryItem_Scroll_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Only downward movement counts: with Maximum 500, moving from 480 to 495 triggers a
            // refresh because 495 > 490, while moving back up does not.
            ScrollBar _sb = sender as ScrollBar;
            // 距离结尾小于10的时候取新闻
            if (e.NewValue > e.OldValue)
                if (_sb.Value > (_sb.Maximum - 10))
                {
                    // Refreshes the selected category, whose list is the one being scrolled.
                    CategoryRefersh(this.PivotMain.SelectedItem as CategoryInformation);
                }
        }
        #endregion

        private void PhoneApplicationPage_Unloaded(object sender, RoutedEventArgs e)
        {
            // 做内存处理
        
            var c = PivotMain.SelectedItem as CategoryInformation;
            // Frees memory by clearing the items of every category except the selected one.
            foreach (CategoryInformation o in DataContentModel.Categories)
            {
                if (c.Equals(o) == false)
                    o.UI_Items.Clear();
            }
        }
    }
}
