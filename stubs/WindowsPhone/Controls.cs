// Stand-in of Silverlight's controls (System.Windows.Controls and .Primitives) and of the phone's own
// and toolkit controls (Microsoft.Phone.Controls: Pivot, PivotItem, ListPicker, PerformanceProgressBar,
// WrapPanel, TiltEffect). No drawing and no layout engine: each control keeps its values and its
// children in the element tree; a ListBox holds a ScrollViewer with two ScrollBars around its items.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Disabled, Auto, Visible }

    public class TextChangedEventArgs : RoutedEventArgs { }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    /// <summary>A panel's children: the panel's children in the element tree, in this order.</summary>
    public sealed class UIElementCollection : Collection<UIElement>
    {
        readonly UIElement _owner;
        internal UIElementCollection(UIElement owner) { _owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            _owner.InsertVisual(index, item);
            base.InsertItem(index, item);
        }

        protected override void RemoveItem(int index)
        {
            var item = this[index];
            base.RemoveItem(index);
            _owner.RemoveVisual(item);
        }

        protected override void ClearItems()
        {
            var all = this.ToArray();
            base.ClearItems();
            foreach (var e in all) _owner.RemoveVisual(e);
        }
    }

    [ContentProperty("Children")]
    public abstract class Panel : FrameworkElement
    {
        public static readonly DependencyProperty BackgroundProperty = DP.R("Background", typeof(Brush), typeof(Panel));
        protected Panel() { Children = new UIElementCollection(this); }
        public Brush Background { get { return (Brush)GetValue(BackgroundProperty); } set { SetValue(BackgroundProperty, value); } }
        public UIElementCollection Children { get; private set; }
    }

    public sealed class RowDefinition : DependencyObject
    {
        public static readonly DependencyProperty HeightProperty = DP.R("Height", typeof(GridLength), typeof(RowDefinition), new GridLength(1, GridUnitType.Star));
        public GridLength Height { get { return (GridLength)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DP.A("Row", typeof(int), typeof(Grid));
        public static readonly DependencyProperty RowSpanProperty = DP.A("RowSpan", typeof(int), typeof(Grid), 1);

        /// <summary>
        /// Rows are stored but nothing is arranged, and there are no ColumnDefinitions or
        /// Grid.Column as in Silverlight's Grid.
        /// </summary>
        public Grid()
        {
            RowDefinitions = new Collection<RowDefinition>();
        }

        public Collection<RowDefinition> RowDefinitions { get; private set; }

        public static void SetRow(FrameworkElement element, int value) { element.SetValue(RowProperty, value); }
        public static void SetRowSpan(FrameworkElement element, int value) { element.SetValue(RowSpanProperty, value); }
    }

    public class StackPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty = DP.R("Orientation", typeof(Orientation), typeof(StackPanel), Orientation.Vertical);
        public Orientation Orientation { get { return (Orientation)GetValue(OrientationProperty); } set { SetValue(OrientationProperty, value); } }
    }

    public class Canvas : Panel { }

    public class Control : FrameworkElement
    {
        public static readonly DependencyProperty IsEnabledProperty = DP.R("IsEnabled", typeof(bool), typeof(Control), true);
        public static readonly DependencyProperty ForegroundProperty = DP.R("Foreground", typeof(Brush), typeof(Control));
        public static readonly DependencyProperty FontSizeProperty = DP.R("FontSize", typeof(double), typeof(Control), 20.0);
        public static readonly DependencyProperty FontFamilyProperty = DP.R("FontFamily", typeof(FontFamily), typeof(Control));

        static Control _focused;

        public bool IsEnabled { get { return (bool)GetValue(IsEnabledProperty); } set { SetValue(IsEnabledProperty, value); } }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }
        public FontFamily FontFamily { get { return (FontFamily)GetValue(FontFamilyProperty); } set { SetValue(FontFamilyProperty, value); } }

        /// <summary>Moves the focus here (the element that had it raises LostFocus); false when not shown or disabled.</summary>
        public bool Focus()
        {
            if (!IsLive || !IsEnabled || Visibility != Visibility.Visible) return false;
            if (_focused != this)
            {
                var old = _focused;
                _focused = this;
                if (old != null) old.RaiseLostFocus();
            }
            return true;
        }
    }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        /// <summary>An element content is the control's child; other content makes no element.</summary>
        public static readonly DependencyProperty ContentProperty = DP.R("Content", typeof(object), typeof(ContentControl), null, (d, e) => ((ContentControl)d).ReplaceContent(e.OldValue, e.NewValue));

        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
    }

    public class ContentPresenter : FrameworkElement
    {
        public static readonly DependencyProperty ContentProperty = DP.R("Content", typeof(object), typeof(ContentPresenter), null, (d, e) => ((ContentPresenter)d).ReplaceContent(e.OldValue, e.NewValue));

        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        public static readonly DependencyProperty ContentProperty = DP.R("Content", typeof(UIElement), typeof(UserControl), null, (d, e) => ((UserControl)d).ReplaceContent(e.OldValue, e.NewValue));
        public UIElement Content { get { return (UIElement)GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }
    }

    public class TextBlock : FrameworkElement
    {
        public static readonly DependencyProperty TextProperty = DP.R("Text", typeof(string), typeof(TextBlock), "");
        public static readonly DependencyProperty FontSizeProperty = DP.R("FontSize", typeof(double), typeof(TextBlock), 20.0);
        public static readonly DependencyProperty FontFamilyProperty = DP.R("FontFamily", typeof(FontFamily), typeof(TextBlock));
        public static readonly DependencyProperty ForegroundProperty = DP.R("Foreground", typeof(Brush), typeof(TextBlock));
        public static readonly DependencyProperty TextWrappingProperty = DP.R("TextWrapping", typeof(TextWrapping), typeof(TextBlock));
        public static readonly DependencyProperty TextAlignmentProperty = DP.R("TextAlignment", typeof(TextAlignment), typeof(TextBlock), TextAlignment.Left);
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value); } }
        public double FontSize { get { return (double)GetValue(FontSizeProperty); } set { SetValue(FontSizeProperty, value); } }
        public FontFamily FontFamily { get { return (FontFamily)GetValue(FontFamilyProperty); } set { SetValue(FontFamilyProperty, value); } }
        public Brush Foreground { get { return (Brush)GetValue(ForegroundProperty); } set { SetValue(ForegroundProperty, value); } }
        public TextWrapping TextWrapping { get { return (TextWrapping)GetValue(TextWrappingProperty); } set { SetValue(TextWrappingProperty, value); } }
        public TextAlignment TextAlignment { get { return (TextAlignment)GetValue(TextAlignmentProperty); } set { SetValue(TextAlignmentProperty, value); } }
    }

    public class TextBox : Control
    {
        public static readonly DependencyProperty TextProperty = DP.R("Text", typeof(string), typeof(TextBox), "", (d, e) =>
        {
            var t = (TextBox)d;
            if (t.TextChanged != null) t.TextChanged(t, new TextChangedEventArgs());
        });
        public static readonly DependencyProperty TextWrappingProperty = DP.R("TextWrapping", typeof(TextWrapping), typeof(TextBox));
        public string Text { get { return (string)GetValue(TextProperty); } set { SetValue(TextProperty, value ?? ""); } }
        public TextWrapping TextWrapping { get { return (TextWrapping)GetValue(TextWrappingProperty); } set { SetValue(TextWrappingProperty, value); } }
        public event TextChangedEventHandler TextChanged;
    }

    /// <summary>
    /// No ImageOpened or ImageFailed events, unlike Silverlight's Image, and the Source is never
    /// loaded.
    /// </summary>
    public sealed class Image : FrameworkElement
    {
        public static readonly DependencyProperty SourceProperty = DP.R("Source", typeof(ImageSource), typeof(Image));
        public static readonly DependencyProperty StretchProperty = DP.R("Stretch", typeof(Stretch), typeof(Image), Stretch.Uniform);
        public ImageSource Source { get { return (ImageSource)GetValue(SourceProperty); } set { SetValue(SourceProperty, value); } }
        public Stretch Stretch { get { return (Stretch)GetValue(StretchProperty); } set { SetValue(StretchProperty, value); } }
    }

    public class Button : ButtonBase { }

    public class CheckBox : ToggleButton { }

    public class Slider : RangeBase { }

    public class ProgressBar : RangeBase
    {
        public static readonly DependencyProperty IsIndeterminateProperty = DP.R("IsIndeterminate", typeof(bool), typeof(ProgressBar));
        public bool IsIndeterminate { get { return (bool)GetValue(IsIndeterminateProperty); } set { SetValue(IsIndeterminateProperty, value); } }
    }

    /// <summary>
    /// Its first child is a root Grid with the VisualStateGroup "ScrollStates"; the root holds the content
    /// and the two ScrollBars. Extent: the heights (widths) of the content's panel's children, 100 when
    /// unset; the viewport is ActualHeight (ActualWidth); the bars' Maximum is what is left to scroll.
    /// </summary>
    public class ScrollViewer : ContentControl
    {
        /// <summary>
        /// Both visibility values are only stored: UpdateBars sets the bars' Maximum whatever they
        /// are, where Silverlight hides or disables a bar and its scrolling by them.
        /// </summary>
        public static readonly DependencyProperty VerticalScrollBarVisibilityProperty = DP.A("VerticalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(ScrollViewer), ScrollBarVisibility.Visible);
        public static readonly DependencyProperty HorizontalScrollBarVisibilityProperty = DP.A("HorizontalScrollBarVisibility", typeof(ScrollBarVisibility), typeof(ScrollViewer), ScrollBarVisibility.Disabled);

        readonly Grid _root = new Grid();
        readonly ScrollBar _vertical = new ScrollBar { Orientation = Orientation.Vertical, Maximum = 0 };
        readonly ScrollBar _horizontal = new ScrollBar { Orientation = Orientation.Horizontal, Maximum = 0 };
        readonly VisualStateGroup _states = new VisualStateGroup { Name = "ScrollStates" };
        int _scroll;

        public ScrollViewer()
        {
            _root.Children.Add(_vertical);
            _root.Children.Add(_horizontal);
            _states.States.Add(new VisualState { Name = "Scrolling" });
            _states.States.Add(new VisualState { Name = "NotScrolling" });
            _states.GoTo("NotScrolling");
            VisualStateManager.GetVisualStateGroups(_root).Add(_states);
            InsertVisual(0, _root);
        }

        public ScrollBarVisibility VerticalScrollBarVisibility { get { return (ScrollBarVisibility)GetValue(VerticalScrollBarVisibilityProperty); } set { SetValue(VerticalScrollBarVisibilityProperty, value); } }
        public ScrollBarVisibility HorizontalScrollBarVisibility { get { return (ScrollBarVisibility)GetValue(HorizontalScrollBarVisibilityProperty); } set { SetValue(HorizontalScrollBarVisibilityProperty, value); } }

        public double VerticalOffset { get; private set; }
        public double HorizontalOffset { get; private set; }
        public double ExtentHeight { get { return Extent(false); } }
        public double ExtentWidth { get { return Extent(true); } }
        public double ScrollableHeight { get { return Math.Max(0, ExtentHeight - ActualHeight); } }
        public double ScrollableWidth { get { return Math.Max(0, ExtentWidth - ActualWidth); } }

        double Extent(bool width)
        {
            var e = Content as UIElement;
            while (e != null && !(e is Panel) && e.VisualChildren.Count == 1) e = e.VisualChildren[0];
            var children = e is Panel ? ((Panel)e).Children.AsEnumerable() : e != null ? new[] { e } : new UIElement[0];
            double sum = 0;
            // Children are summed along the asked axis whatever the panel's orientation, with
            // margins ignored, so a vertical StackPanel of two 100-wide items gives ExtentWidth
            // 200; Silverlight takes the extent from measured layout, which would give 100.
            foreach (var c in children.OfType<FrameworkElement>().Where(c => c.Visibility == Visibility.Visible))
            {
                var size = width ? c.Width : c.Height;
                sum += double.IsNaN(size) ? 100 : size;
            }
            return sum;
        }

        internal override void ReplaceContent(object oldContent, object newContent)
        {
            if (oldContent is UIElement) _root.Children.Remove((UIElement)oldContent);
            if (newContent is UIElement) _root.Children.Insert(0, (UIElement)newContent);
        }

        internal void UpdateBars()
        {
            _vertical.Maximum = ScrollableHeight;
            _horizontal.Maximum = ScrollableWidth;
        }

        public void ScrollToVerticalOffset(double offset)
        {
            UpdateBars();
            VerticalOffset = Math.Max(0, Math.Min(offset, ScrollableHeight));
            _vertical.Value = VerticalOffset;
            Scrolled();
        }

        public void ScrollToHorizontalOffset(double offset)
        {
            UpdateBars();
            HorizontalOffset = Math.Max(0, Math.Min(offset, ScrollableWidth));
            _horizontal.Value = HorizontalOffset;
            Scrolled();
        }

        /// <summary>ScrollStates goes to Scrolling now and back to NotScrolling once the UI thread has run what is queued.</summary>
        void Scrolled()
        {
            if (_states.CurrentState.Name != "Scrolling") _states.GoTo("Scrolling");
            int scroll = ++_scroll;
            Dispatcher.BeginInvoke(() =>
            {
                if (scroll == _scroll) _states.GoTo("NotScrolling");
            });
        }
    }

    public sealed class ItemCollection : ObservableCollection<object> { }

    public sealed class ItemContainerGenerator
    {
        readonly ItemsControl _owner;
        internal ItemContainerGenerator(ItemsControl owner) { _owner = owner; }

        public DependencyObject ContainerFromItem(object item)
        {
            return ContainerFromIndex(_owner.Items.IndexOf(item));
        }

        public DependencyObject ContainerFromIndex(int index)
        {
            return index >= 0 && index < _owner.Containers.Count ? _owner.Containers[index] : null;
        }

        public int IndexFromContainer(DependencyObject container)
        {
            return _owner.Containers.IndexOf(container as UIElement);
        }

        public object ItemFromContainer(DependencyObject container)
        {
            int i = IndexFromContainer(container);
            return i < 0 ? DependencyProperty.UnsetValue : _owner.Items[i];
        }
    }

    /// <summary>
    /// One container per item in Items (filled from ItemsSource, following its collection changes), held
    /// by the items host (ItemsPanel's panel, a StackPanel by default).
    /// </summary>
    [ContentProperty("Items")]
    public class ItemsControl : Control
    {
        public static readonly DependencyProperty ItemsSourceProperty = DP.R("ItemsSource", typeof(IEnumerable), typeof(ItemsControl), null, (d, e) => ((ItemsControl)d).OnItemsSourceChanged(e.OldValue, e.NewValue));
        public static readonly DependencyProperty ItemTemplateProperty = DP.R("ItemTemplate", typeof(DataTemplate), typeof(ItemsControl), null, (d, e) => ((ItemsControl)d).Reset());
        public static readonly DependencyProperty DisplayMemberPathProperty = DP.R("DisplayMemberPath", typeof(string), typeof(ItemsControl), null, (d, e) => ((ItemsControl)d).Reset());
        public static readonly DependencyProperty ItemsPanelProperty = DP.R("ItemsPanel", typeof(ItemsPanelTemplate), typeof(ItemsControl), null, (d, e) => ((ItemsControl)d).ReplaceHost());

        internal readonly List<UIElement> Containers = new List<UIElement>();
        readonly ItemCollection _items = new ItemCollection();
        Panel _host;

        public ItemsControl()
        {
            _items.CollectionChanged += OnItemsChanged;
            ItemContainerGenerator = new ItemContainerGenerator(this);
        }

        /// <summary>
        /// Items stays editable while ItemsSource is set, and the next refill from the source drops
        /// those edits; Silverlight throws InvalidOperationException on changing Items then.
        /// </summary>
        public ItemCollection Items { get { return _items; } }
        public ItemContainerGenerator ItemContainerGenerator { get; private set; }
        public IEnumerable ItemsSource { get { return (IEnumerable)GetValue(ItemsSourceProperty); } set { SetValue(ItemsSourceProperty, value); } }
        public DataTemplate ItemTemplate { get { return (DataTemplate)GetValue(ItemTemplateProperty); } set { SetValue(ItemTemplateProperty, value); } }
        public string DisplayMemberPath { get { return (string)GetValue(DisplayMemberPathProperty); } set { SetValue(DisplayMemberPathProperty, value); } }
        public ItemsPanelTemplate ItemsPanel { get { return (ItemsPanelTemplate)GetValue(ItemsPanelProperty); } set { SetValue(ItemsPanelProperty, value); } }

        void OnItemsSourceChanged(object oldValue, object newValue)
        {
            var o = oldValue as INotifyCollectionChanged;
            if (o != null) o.CollectionChanged -= OnSourceChanged;
            var n = newValue as INotifyCollectionChanged;
            if (n != null) n.CollectionChanged += OnSourceChanged;
            FillFromSource();
        }

        void FillFromSource()
        {
            _items.Clear();
            if (ItemsSource != null) foreach (var o in ItemsSource) _items.Add(o);
        }

        void OnSourceChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
                for (int i = 0; i < e.NewItems.Count; i++) _items.Insert(e.NewStartingIndex + i, e.NewItems[i]);
            else if (e.Action == NotifyCollectionChangedAction.Remove && e.OldStartingIndex >= 0)
                for (int i = 0; i < e.OldItems.Count; i++) _items.RemoveAt(e.OldStartingIndex);
            else
                FillFromSource();
        }

        void OnItemsChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.Action == NotifyCollectionChangedAction.Add)
                for (int i = 0; i < e.NewItems.Count; i++) Generate(e.NewStartingIndex + i, e.NewItems[i]);
            else if (e.Action == NotifyCollectionChangedAction.Remove)
                for (int i = 0; i < e.OldItems.Count; i++) RemoveAt(e.OldStartingIndex);
            else
                Regenerate();
            OnItemsChanged();
        }

        void Reset()
        {
            Regenerate();
            OnItemsChanged();
        }

        void Regenerate()
        {
            while (Containers.Count > 0) RemoveAt(Containers.Count - 1);
            for (int i = 0; i < _items.Count; i++) Generate(i, _items[i]);
        }

        void Generate(int index, object item)
        {
            var c = IsOwnContainer(item) ? (UIElement)item : NewContainer();
            if (c != item) Prepare((FrameworkElement)c, item);
            var lbi = c as ListBoxItem;
            if (lbi != null) lbi.Owner = this as Selector;
            Containers.Insert(index, c);
            InsertContainer(index, c);
        }

        void RemoveAt(int index)
        {
            var c = Containers[index];
            Containers.RemoveAt(index);
            RemoveContainer(c);
        }

        /// <summary>What a container shows for the item: the item's element, the template's tree, the DisplayMemberPath value or the item.</summary>
        internal object ItemContent(object item)
        {
            if (item is UIElement) return item;
            if (ItemTemplate != null) return ItemTemplate.LoadContent();
            if (!string.IsNullOrEmpty(DisplayMemberPath) && item != null)
            {
                // DisplayMemberPath is read as one public property name, so a dotted path such as
                // "A.B" finds nothing and shows null, unlike Silverlight, which follows it as a
                // binding path.
                var p = item.GetType().GetProperty(DisplayMemberPath);
                var v = p == null ? null : p.GetValue(item);
                return v == null ? null : v.ToString();
            }
            return item;
        }

        internal virtual bool IsOwnContainer(object item) { return item is UIElement; }
        internal virtual FrameworkElement NewContainer() { return new ContentPresenter(); }

        internal virtual void Prepare(FrameworkElement container, object item)
        {
            if (!(item is UIElement)) container.DataContext = item;
            var content = ItemContent(item);
            if (container is ContentControl) ((ContentControl)container).Content = content;
            else ((ContentPresenter)container).Content = content;
        }

        internal virtual void OnItemsChanged() { }

        internal Panel Host
        {
            get
            {
                if (_host == null)
                {
                    _host = (ItemsPanel == null ? null : ItemsPanel.LoadContent() as Panel) ?? new StackPanel();
                    AttachHost(_host);
                }
                return _host;
            }
        }

        void ReplaceHost()
        {
            if (_host == null) return;
            _host.Children.Clear();
            DetachHost(_host);
            _host = null;
            for (int i = 0; i < Containers.Count; i++) InsertContainer(i, Containers[i]);
        }

        internal virtual void AttachHost(Panel host) { InsertVisual(0, host); }
        internal virtual void DetachHost(Panel host) { RemoveVisual(host); }
        internal virtual void InsertContainer(int index, UIElement container) { Host.Children.Insert(index, container); }
        internal virtual void RemoveContainer(UIElement container) { Host.Children.Remove(container); }
    }

    public class ListBox : Selector
    {
        readonly ScrollViewer _scrollViewer = new ScrollViewer();

        public ListBox() { InsertVisual(0, _scrollViewer); }

        internal override void AttachHost(Panel host) { _scrollViewer.Content = host; }
        internal override void DetachHost(Panel host) { _scrollViewer.Content = null; }
        internal override bool IsOwnContainer(object item) { return item is ListBoxItem; }
        internal override FrameworkElement NewContainer() { return new ListBoxItem(); }
    }

    public class ListBoxItem : ContentControl
    {
        internal Selector Owner;

        /// <summary>A tap selects the item in its list.</summary>
        internal override bool OnTapped()
        {
            if (Owner != null) Owner.SelectedItem = Owner.ItemContainerGenerator.ItemFromContainer(this);
            return false;
        }
    }
}

namespace System.Windows.Controls.Primitives
{
    public abstract class ButtonBase : ContentControl
    {
        /// <summary>
        /// No Click event is raised, unlike Silverlight's ButtonBase; a tap reaches only this
        /// override.
        /// </summary>
        protected virtual void OnClick() { }

        internal override bool OnTapped()
        {
            OnClick();
            return true;
        }
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty = DP.R("IsChecked", typeof(bool?), typeof(ToggleButton), false);
        public bool? IsChecked { get { return (bool?)GetValue(IsCheckedProperty); } set { SetValue(IsCheckedProperty, value); } }

        protected override void OnClick()
        {
            // Always two-state: there is no IsThreeState and no Checked, Unchecked or
            // Indeterminate event as in Silverlight; a null IsChecked turns true here.
            IsChecked = IsChecked != true;
        }
    }

    /// <summary>Value is kept within Minimum..Maximum (the asked value comes back when the range allows it); changes raise ValueChanged.</summary>
    public abstract class RangeBase : Control
    {
        public static readonly DependencyProperty MinimumProperty = DP.R("Minimum", typeof(double), typeof(RangeBase), 0.0);
        public static readonly DependencyProperty MaximumProperty = DP.R("Maximum", typeof(double), typeof(RangeBase), 1.0);
        public static readonly DependencyProperty ValueProperty = DP.R("Value", typeof(double), typeof(RangeBase), 0.0);

        double _asked;
        bool _coercing;

        public double Minimum { get { return (double)GetValue(MinimumProperty); } set { SetValue(MinimumProperty, value); } }
        public double Maximum { get { return (double)GetValue(MaximumProperty); } set { SetValue(MaximumProperty, value); } }
        public double Value { get { return (double)GetValue(ValueProperty); } set { SetValue(ValueProperty, value); } }
        public event RoutedPropertyChangedEventHandler<double> ValueChanged;

        /// <summary>
        /// Maximum itself is never raised to Minimum as in Silverlight: with Minimum 5 and Maximum
        /// 3, Maximum reads 3 while Value is clamped to 5.
        /// </summary>
        double Clamp(double v) { return Math.Max(Minimum, Math.Min(Maximum, v)); }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (_coercing) return;
            double old = Value, now;
            if (e.Property == ValueProperty)
            {
                old = (double)e.OldValue;
                _asked = (double)e.NewValue;
            }
            else if (e.Property != MinimumProperty && e.Property != MaximumProperty) return;
            now = Clamp(_asked);
            if (now != Value)
            {
                _coercing = true;
                SetValue(ValueProperty, now);
                _coercing = false;
            }
            if (now != old && ValueChanged != null) ValueChanged(this, new RoutedPropertyChangedEventArgs<double>(old, now));
        }
    }

    public sealed class ScrollBar : RangeBase
    {
        public static readonly DependencyProperty OrientationProperty = DP.R("Orientation", typeof(Orientation), typeof(ScrollBar), Orientation.Vertical);
        public Orientation Orientation { get { return (Orientation)GetValue(OrientationProperty); } set { SetValue(OrientationProperty, value); } }
    }

    /// <summary>SelectedIndex and SelectedItem kept together.</summary>
    public class Selector : ItemsControl
    {
        public static readonly DependencyProperty SelectedIndexProperty = DP.R("SelectedIndex", typeof(int), typeof(Selector), -1);
        public static readonly DependencyProperty SelectedItemProperty = DP.R("SelectedItem", typeof(object), typeof(Selector));

        bool _selecting;
        int _index = -1;
        object _item;

        public int SelectedIndex { get { return (int)GetValue(SelectedIndexProperty); } set { SetValue(SelectedIndexProperty, value); } }
        public object SelectedItem { get { return GetValue(SelectedItemProperty); } set { SetValue(SelectedItemProperty, value); } }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (_selecting) return;
            if (e.Property == SelectedIndexProperty) Select((int)e.NewValue);
            else if (e.Property == SelectedItemProperty) Select(e.NewValue == null ? -1 : Items.IndexOf(e.NewValue) < 0 ? _index : Items.IndexOf(e.NewValue));
        }

        /// <summary>
        /// No SelectionChanged event is raised, unlike Silverlight's Selector; subclasses learn of
        /// a change only through OnSelected.
        /// </summary>
        internal void Select(int index)
        {
            if (index < -1 || index >= Items.Count) index = -1;
            var oldItem = _item;
            var newItem = index < 0 ? null : Items[index];
            _index = index;
            _item = newItem;
            _selecting = true;
            SetValue(SelectedIndexProperty, index);
            SetValue(SelectedItemProperty, newItem);
            _selecting = false;
            if (!ReferenceEquals(oldItem, newItem)) OnSelected(oldItem, newItem);
        }

        internal virtual void OnSelected(object oldItem, object newItem) { }

        /// <summary>Keeps the selected item selected at its new place, or drops the selection when it left.</summary>
        internal override void OnItemsChanged()
        {
            if (_item != null || _index >= Items.Count) Select(_item == null ? -1 : Items.IndexOf(_item));
        }
    }
}

namespace Microsoft.Phone.Controls
{
    using System.Windows;
    using System.Windows.Controls;

    public class PivotItemEventArgs : EventArgs
    {
        public PivotItemEventArgs(PivotItem item) { Item = item; }
        public PivotItem Item { get; private set; }
    }

    public class PivotItem : ContentControl
    {
        public static readonly DependencyProperty HeaderProperty = DP.R("Header", typeof(object), typeof(PivotItem));
        public object Header { get { return GetValue(HeaderProperty); } set { SetValue(HeaderProperty, value); } }
        /// <summary>The item whose content is made when the PivotItem is first selected.</summary>
        internal object PendingItem;
        internal bool HasPending;
    }

    /// <summary>
    /// PivotItems are its children, the selected one shown. A generated PivotItem gets its content from
    /// ItemTemplate when first selected. The first item is selected once the pivot is shown with items;
    /// selecting while shown queues LoadedPivotItem (ahead of the new content's Loaded).
    /// </summary>
    public class Pivot : Selector
    {
        public static readonly DependencyProperty TitleProperty = DP.R("Title", typeof(object), typeof(Pivot));
        public static readonly DependencyProperty HeaderTemplateProperty = DP.R("HeaderTemplate", typeof(DataTemplate), typeof(Pivot));

        PivotItem _loadQueued;

        public object Title { get { return GetValue(TitleProperty); } set { SetValue(TitleProperty, value); } }
        public DataTemplate HeaderTemplate { get { return (DataTemplate)GetValue(HeaderTemplateProperty); } set { SetValue(HeaderTemplateProperty, value); } }
        /// <summary>
        /// LoadedPivotItem is the only pivot event here; the phone's Pivot also raises
        /// LoadingPivotItem, UnloadingPivotItem, UnloadedPivotItem and SelectionChanged.
        /// </summary>
        public event EventHandler<PivotItemEventArgs> LoadedPivotItem;

        internal override bool IsOwnContainer(object item) { return item is PivotItem; }
        internal override FrameworkElement NewContainer() { return new PivotItem(); }

        internal override void Prepare(FrameworkElement container, object item)
        {
            var p = (PivotItem)container;
            p.DataContext = item;
            var header = HeaderTemplate == null ? null : HeaderTemplate.LoadContent() as FrameworkElement;
            if (header != null) header.DataContext = item;
            p.Header = header ?? item;
            p.PendingItem = item;
            p.HasPending = true;
        }

        internal override void InsertContainer(int index, UIElement container)
        {
            container.Visibility = Visibility.Collapsed;
            InsertVisual(index, container);
        }

        internal override void RemoveContainer(UIElement container) { RemoveVisual(container); }

        internal override void OnSelected(object oldItem, object newItem)
        {
            var selected = ItemContainerGenerator.ContainerFromIndex(SelectedIndex) as PivotItem;
            if (selected != null && IsLive) QueueLoaded(selected);
            ShowSelected();
        }

        /// <summary>Only the selected PivotItem is shown; its content is made when it is first shown.</summary>
        void ShowSelected()
        {
            var selected = ItemContainerGenerator.ContainerFromIndex(SelectedIndex) as PivotItem;
            foreach (var c in Containers) c.Visibility = c == selected ? Visibility.Visible : Visibility.Collapsed;
            if (selected != null && selected.HasPending)
            {
                selected.HasPending = false;
                selected.Content = ItemContent(selected.PendingItem);
            }
        }

        void QueueLoaded(PivotItem item)
        {
            _loadQueued = item;
            Dispatcher.BeginInvoke(() =>
            {
                if (IsLive && ItemContainerGenerator.ContainerFromIndex(SelectedIndex) == item && LoadedPivotItem != null) LoadedPivotItem(this, new PivotItemEventArgs(item));
            });
        }

        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (IsLive && SelectedIndex < 0 && Items.Count > 0) Select(0);
            ShowSelected();
        }

        internal override void OnLiveChanged(bool live)
        {
            if (!live) return;
            Dispatcher.BeginInvoke(() =>
            {
                if (!IsLive) return;
                if (SelectedIndex < 0 && Items.Count > 0) Select(0);
                else if (SelectedIndex >= 0 && _loadQueued != ItemContainerGenerator.ContainerFromIndex(SelectedIndex)) QueueLoaded((PivotItem)ItemContainerGenerator.ContainerFromIndex(SelectedIndex));
            });
        }
    }

    /// <summary>The toolkit's picker, shown closed: Header and the selected item (the first one unless chosen); its items make no elements.</summary>
    public class ListPicker : Selector
    {
        public static readonly DependencyProperty HeaderProperty = DP.R("Header", typeof(object), typeof(ListPicker));
        public object Header { get { return GetValue(HeaderProperty); } set { SetValue(HeaderProperty, value); } }

        /// <summary>
        /// Containers are kept in Containers but never added to the tree, and the picker never
        /// opens, unlike the toolkit's, which shows its items when expanded.
        /// </summary>
        internal override void InsertContainer(int index, UIElement container) { }
        internal override void RemoveContainer(UIElement container) { }

        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (SelectedIndex < 0 && Items.Count > 0) Select(0);
        }
    }

    public class PerformanceProgressBar : Control
    {
        public static readonly DependencyProperty IsIndeterminateProperty = DP.R("IsIndeterminate", typeof(bool), typeof(PerformanceProgressBar));
        public bool IsIndeterminate { get { return (bool)GetValue(IsIndeterminateProperty); } set { SetValue(IsIndeterminateProperty, value); } }
    }

    public class WrapPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty = DP.R("Orientation", typeof(Orientation), typeof(WrapPanel), Orientation.Horizontal);
        public Orientation Orientation { get { return (Orientation)GetValue(OrientationProperty); } set { SetValue(OrientationProperty, value); } }
    }

    /// <summary>The toolkit's tilt on touch: only its settings (nothing is drawn).</summary>
    public static class TiltEffect
    {
        /// <summary>
        /// Only the tiltable types are kept; the toolkit's TiltEffect also has the IsTiltEnabled
        /// and SuppressTilt attached properties, which this stub lacks.
        /// </summary>
        static readonly List<Type> _tiltableItems = new List<Type> { typeof(System.Windows.Controls.Primitives.ButtonBase), typeof(ListBoxItem) };
        public static List<Type> TiltableItems { get { return _tiltableItems; } }
    }
}
