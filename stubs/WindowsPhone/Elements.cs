// Stand-in of Silverlight's element model: UIElement, FrameworkElement (one plain element tree with
// DataContext inherited down it, Loaded/Unloaded queued when a subtree joins or leaves the shown page,
// names, resources, styles), VisualTreeHelper, the value types (Thickness, Size, Point, GridLength),
// the enums, routed and gesture event args, ContentPropertyAttribute, ResourceDictionary,
// Style/Setter, DesignerProperties, and the namespaces System.Windows.Documents and System.Windows.Ink.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Markup
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true)]
    public sealed class ContentPropertyAttribute : Attribute
    {
        public ContentPropertyAttribute(string name) { Name = name; }
        public string Name { get; private set; }
    }
}

namespace System.ComponentModel
{
    public static class DesignerProperties
    {
        public static bool IsInDesignTool { get { return false; } }
    }
}

namespace System.Windows.Documents
{
    /// <summary>
    /// Run has no members in this stub, unlike Silverlight's Run, which carries its Text.
    /// </summary>
    public class Run { }
}

namespace System.Windows.Ink
{
    /// <summary>
    /// Stroke is empty here, while Silverlight's Stroke holds its stylus points and drawing
    /// attributes.
    /// </summary>
    public class Stroke { }
}

namespace System.Windows.Input
{
    /// <summary>
    /// No Handled property here, so SimulateTap raises Tap on every ancestor that has a handler;
    /// the platform's GestureEventArgs has Handled to stop the bubbling.
    /// </summary>
    public class GestureEventArgs : RoutedEventArgs { }

    public sealed class ManipulationDelta
    {
        public Point Scale { get; internal set; }
    }

    public sealed class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        public ManipulationDelta DeltaManipulation { get; internal set; }
    }
}

namespace System.Windows
{
    public enum Visibility { Visible = 0, Collapsed = 1 }
    /// <summary>
    /// Left is missing, so the numeric values differ from Silverlight's, where Left is 0, Center 1,
    /// Right 2 and Stretch 3.
    /// </summary>
    public enum HorizontalAlignment { Center, Right, Stretch }
    /// <summary>
    /// Center is missing, unlike Silverlight's VerticalAlignment (Top, Center, Bottom, Stretch), so
    /// Bottom and Stretch have other numeric values.
    /// </summary>
    public enum VerticalAlignment { Top, Bottom, Stretch }
    public enum TextWrapping { NoWrap, Wrap }
    public enum TextAlignment { Center, Left, Right }
    public enum GridUnitType { Auto, Pixel, Star }

    public struct Thickness
    {
        public Thickness(double uniform) : this(uniform, uniform, uniform, uniform) { }
        public Thickness(double left, double top, double right, double bottom) : this()
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
        public double Left { get; set; }
        public double Top { get; set; }
        public double Right { get; set; }
        public double Bottom { get; set; }
    }

    public struct Size
    {
        /// <summary>
        /// The sizes are not checked here, while Silverlight's Size throws for a negative width or
        /// height.
        /// </summary>
        public Size(double width, double height) : this()
        {
            Width = width;
            Height = height;
        }
        public double Width { get; set; }
        public double Height { get; set; }
    }

    public struct Point
    {
        public Point(double x, double y) : this()
        {
            X = x;
            Y = y;
        }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct GridLength
    {
        public GridLength(double value, GridUnitType type) : this()
        {
            Value = value;
            GridUnitType = type;
        }
        public static GridLength Auto { get { return new GridLength(1, GridUnitType.Auto); } }
        public double Value { get; private set; }
        public GridUnitType GridUnitType { get; private set; }
    }

    public class RoutedEventArgs : EventArgs { }

    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }
        public T OldValue { get; private set; }
        public T NewValue { get; private set; }
    }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    /// <summary>Registers dependency properties in one line (stand-in helper).</summary>
    internal static class DP
    {
        public static DependencyProperty R(string name, Type type, Type owner, object def = null, PropertyChangedCallback changed = null)
        {
            return DependencyProperty.Register(name, type, owner, new PropertyMetadata(def, changed));
        }

        public static DependencyProperty A(string name, Type type, Type owner, object def = null, PropertyChangedCallback changed = null)
        {
            return DependencyProperty.RegisterAttached(name, type, owner, new PropertyMetadata(def, changed));
        }
    }

    public class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty = DP.R("Visibility", typeof(Visibility), typeof(UIElement), Visibility.Visible);
        public static readonly DependencyProperty OpacityProperty = DP.R("Opacity", typeof(double), typeof(UIElement), 1.0);
        public static readonly DependencyProperty IsHitTestVisibleProperty = DP.R("IsHitTestVisible", typeof(bool), typeof(UIElement), true);
        public static readonly DependencyProperty RenderTransformProperty = DP.R("RenderTransform", typeof(Transform), typeof(UIElement));

        internal UIElement VisualParent;
        internal readonly List<UIElement> VisualChildren = new List<UIElement>();
        /// <summary>In the tree of the page a frame shows (or the frame itself).</summary>
        internal bool IsLive;

        public Visibility Visibility { get { return (Visibility)GetValue(VisibilityProperty); } set { SetValue(VisibilityProperty, value); } }
        public double Opacity { get { return (double)GetValue(OpacityProperty); } set { SetValue(OpacityProperty, value); } }
        public bool IsHitTestVisible { get { return (bool)GetValue(IsHitTestVisibleProperty); } set { SetValue(IsHitTestVisibleProperty, value); } }
        public Transform RenderTransform { get { return (Transform)GetValue(RenderTransformProperty); } set { SetValue(RenderTransformProperty, value); } }

        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;
        public event RoutedEventHandler LostFocus;

        /// <summary>No layout engine: refreshes the scroll ranges of the ScrollViewers around this element.</summary>
        public void UpdateLayout()
        {
            for (var e = this; e != null; e = e.VisualParent)
            {
                var sv = e as Controls.ScrollViewer;
                if (sv != null) sv.UpdateBars();
            }
        }

        internal void InsertVisual(int index, UIElement child)
        {
            if (child.VisualParent != null) throw new InvalidOperationException("Element is already the child of another element.");
            var old = child.GetValue(FrameworkElement.DataContextProperty);
            child.VisualParent = this;
            VisualChildren.Insert(index, child);
            child.AfterParentChanged(old);
            if (IsLive) SetLive(child, true);
        }

        internal void RemoveVisual(UIElement child)
        {
            if (!VisualChildren.Remove(child)) return;
            var old = child.GetValue(FrameworkElement.DataContextProperty);
            child.VisualParent = null;
            child.AfterParentChanged(old);
            if (child.IsLive) SetLive(child, false);
        }

        internal virtual void AfterParentChanged(object oldDataContext) { }

        /// <summary>Swaps the element child for a content property's new value (a value that is no element makes none).</summary>
        internal virtual void ReplaceContent(object oldContent, object newContent)
        {
            if (oldContent is UIElement) RemoveVisual((UIElement)oldContent);
            if (newContent is UIElement) InsertVisual(0, (UIElement)newContent);
        }

        /// <summary>Marks the subtree as joining or leaving the shown page and queues its Loaded or Unloaded, parent first.</summary>
        internal static void SetLive(UIElement root, bool live)
        {
            var list = new List<UIElement>();
            Collect(root, list);
            foreach (var e in list) e.IsLive = live;
            root.Dispatcher.BeginInvoke(() =>
            {
                foreach (var e in list)
                {
                    var fe = e as FrameworkElement;
                    if (fe != null && e.IsLive == live) fe.RaiseLoaded(live);
                }
            });
            foreach (var e in list) e.OnLiveChanged(live);
        }

        static void Collect(UIElement e, List<UIElement> list)
        {
            list.Add(e);
            foreach (var c in e.VisualChildren) Collect(c, list);
        }

        internal virtual void OnLiveChanged(bool live) { }

        internal void RaiseLostFocus()
        {
            if (LostFocus != null) LostFocus(this, new RoutedEventArgs());
        }

        /// <summary>What a tap does before the Tap gesture bubbles (a button clicks); true stops it reaching outer elements.</summary>
        internal virtual bool OnTapped() { return false; }

        /// <summary>Host side: taps the element as a finger would (it must be shown, hit-testable and enabled): the
        /// control's own action (a button's Click), then Tap on the element and its ancestors until handled.</summary>
        public void SimulateTap()
        {
            for (var e = this; e != null; e = e.VisualParent)
            {
                var c = e as Controls.Control;
                if (e.Visibility != Visibility.Visible || !e.IsHitTestVisible || (c != null && !c.IsEnabled))
                    throw new InvalidOperationException("The element can't be tapped: " + e.GetType().Name + " " + (e is FrameworkElement ? ((FrameworkElement)e).Name : "") + " is hidden, not hit-testable or disabled.");
            }
            for (var e = this; e != null; e = e.VisualParent)
                if (e.OnTapped()) break;
            var args = new GestureEventArgs();
            for (var e = this; e != null; e = e.VisualParent)
                if (e.Tap != null) e.Tap(e, args);
        }

        /// <summary>Host side: one step of a pinch on the element (its scale in x and y).</summary>
        public void SimulateManipulationDelta(Point scale)
        {
            var args = new ManipulationDeltaEventArgs { DeltaManipulation = new ManipulationDelta { Scale = scale } };
            for (var e = this; e != null; e = e.VisualParent)
                if (e.ManipulationDelta != null) e.ManipulationDelta(e, args);
        }
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty = DP.R("DataContext", typeof(object), typeof(FrameworkElement));
        public static readonly DependencyProperty NameProperty = DP.R("Name", typeof(string), typeof(FrameworkElement), "");
        public static readonly DependencyProperty TagProperty = DP.R("Tag", typeof(object), typeof(FrameworkElement));
        public static readonly DependencyProperty WidthProperty = DP.R("Width", typeof(double), typeof(FrameworkElement), double.NaN);
        public static readonly DependencyProperty HeightProperty = DP.R("Height", typeof(double), typeof(FrameworkElement), double.NaN);
        public static readonly DependencyProperty MarginProperty = DP.R("Margin", typeof(Thickness), typeof(FrameworkElement));
        public static readonly DependencyProperty HorizontalAlignmentProperty = DP.R("HorizontalAlignment", typeof(HorizontalAlignment), typeof(FrameworkElement), HorizontalAlignment.Stretch);
        public static readonly DependencyProperty VerticalAlignmentProperty = DP.R("VerticalAlignment", typeof(VerticalAlignment), typeof(FrameworkElement), VerticalAlignment.Stretch);
        public static readonly DependencyProperty StyleProperty = DP.R("Style", typeof(Style), typeof(FrameworkElement), null, (d, e) => ((FrameworkElement)d).ApplyStyle((Style)e.NewValue));

        Dictionary<string, object> _names;
        ResourceDictionary _resources;

        public object DataContext { get { return GetValue(DataContextProperty); } set { SetValue(DataContextProperty, value); } }
        public string Name { get { return (string)GetValue(NameProperty); } set { SetValue(NameProperty, value); } }
        public object Tag { get { return GetValue(TagProperty); } set { SetValue(TagProperty, value); } }
        public double Width { get { return (double)GetValue(WidthProperty); } set { SetValue(WidthProperty, value); } }
        public double Height { get { return (double)GetValue(HeightProperty); } set { SetValue(HeightProperty, value); } }
        public Thickness Margin { get { return (Thickness)GetValue(MarginProperty); } set { SetValue(MarginProperty, value); } }
        public HorizontalAlignment HorizontalAlignment { get { return (HorizontalAlignment)GetValue(HorizontalAlignmentProperty); } set { SetValue(HorizontalAlignmentProperty, value); } }
        public VerticalAlignment VerticalAlignment { get { return (VerticalAlignment)GetValue(VerticalAlignmentProperty); } set { SetValue(VerticalAlignmentProperty, value); } }
        public Style Style { get { return (Style)GetValue(StyleProperty); } set { SetValue(StyleProperty, value); } }

        /// <summary>
        /// Gives the visual parent, while Silverlight's Parent is the logical one; the two differ
        /// when an element sits inside a template or a presenter.
        /// </summary>
        public DependencyObject Parent { get { return VisualParent; } }

        /// <summary>No layout engine: Width when set, else the parent's (the frame is 480 x 800).</summary>
        public double ActualWidth { get { return double.IsNaN(Width) ? ParentSize(true) : Width; } }
        public double ActualHeight { get { return double.IsNaN(Height) ? ParentSize(false) : Height; } }

        internal virtual double ParentSize(bool width)
        {
            var p = VisualParent as FrameworkElement;
            return p == null ? 0 : width ? p.ActualWidth : p.ActualHeight;
        }

        public ResourceDictionary Resources
        {
            get { return _resources ?? (_resources = new ResourceDictionary()); }
            set { _resources = value; }
        }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        /// <summary>Stand-in extra: raised whenever the effective DataContext changes.</summary>
        public event EventHandler DataContextChanged;

        internal void RaiseLoaded(bool loaded)
        {
            var h = loaded ? Loaded : Unloaded;
            if (h != null) h(this, new RoutedEventArgs());
        }

        protected override object GetDefaultValue(DependencyProperty dp)
        {
            if (dp == DataContextProperty && VisualParent != null) return VisualParent.GetValue(dp);
            return base.GetDefaultValue(dp);
        }

        protected override void OnPropertyChanged(DependencyPropertyChangedEventArgs e)
        {
            base.OnPropertyChanged(e);
            if (e.Property == DataContextProperty) RaiseDataContextChanged();
        }

        internal override void AfterParentChanged(object oldDataContext)
        {
            if (!Equals(oldDataContext, DataContext)) RaiseDataContextChanged();
        }

        void RaiseDataContextChanged()
        {
            if (DataContextChanged != null) DataContextChanged(this, EventArgs.Empty);
            foreach (var c in VisualChildren.ToArray())
            {
                var fe = c as FrameworkElement;
                if (fe != null && fe.ReadLocalValue(DataContextProperty) == DependencyProperty.UnsetValue) fe.RaiseDataContextChanged();
            }
        }

        /// <summary>Stand-in extra: the XAML loader registers the names of a file on its root.</summary>
        public void RegisterName(string name, object scopedElement)
        {
            if (_names == null) _names = new Dictionary<string, object>();
            _names[name] = scopedElement;
            var sb = scopedElement as Media.Animation.Storyboard;
            if (sb != null) sb.NameScope = this;
        }

        /// <summary>The name in the nearest namescope around this element.</summary>
        public object FindName(string name)
        {
            for (UIElement e = this; e != null; e = e.VisualParent)
            {
                var fe = e as FrameworkElement;
                object o;
                if (fe != null && fe._names != null) return fe._names.TryGetValue(name, out o) ? o : null;
            }
            return null;
        }

        /// <summary>Sets the style's values by property name, except those the element set itself.</summary>
        void ApplyStyle(Style style)
        {
            if (style == null) return;
            foreach (Setter s in style.Setters)
            {
                var dp = DependencyProperty.Find(GetType(), s.Property);
                if (dp != null)
                {
                    // Style values become local values here, so ReadLocalValue returns them and
                    // ClearValue removes them; Silverlight keeps style values below local values
                    // and reports them as unset in ReadLocalValue.
                    if (ReadLocalValue(dp) == DependencyProperty.UnsetValue) SetValue(dp, s.Value);
                    continue;
                }
                var p = GetType().GetProperty(s.Property);
                if (p != null && p.CanWrite) p.SetValue(this, s.Value);
            }
        }
    }

    /// <summary>Resources by key (x:Key or x:Name).</summary>
    public class ResourceDictionary : Dictionary<object, object>
    {
        public bool Contains(object key) { return ContainsKey(key); }
    }

    public class Style
    {
        public Style() { Setters = new Collection<Setter>(); }
        public Collection<Setter> Setters { get; private set; }
    }

    public class Setter
    {
        /// <summary>
        /// Takes the property as a string name, where Silverlight's Setter takes a
        /// DependencyProperty, so ApplyStyle resolves it by name through DependencyProperty.Find or
        /// reflection.
        /// </summary>
        public Setter(string property, object value)
        {
            Property = property;
            Value = value;
        }
        /// <summary>The property's name.</summary>
        public string Property { get; set; }
        public object Value { get; set; }
    }
}

namespace System.Windows.Media
{
    public static class VisualTreeHelper
    {
        public static DependencyObject GetParent(DependencyObject reference)
        {
            var e = reference as UIElement;
            return e == null ? null : e.VisualParent;
        }

        public static int GetChildrenCount(DependencyObject reference)
        {
            var e = reference as UIElement;
            return e == null ? 0 : e.VisualChildren.Count;
        }

        public static DependencyObject GetChild(DependencyObject reference, int childIndex)
        {
            return ((UIElement)reference).VisualChildren[childIndex];
        }
    }
}
