// Stand-in of Silverlight's animation (System.Windows.Media.Animation: Storyboard, DoubleAnimation,
// Duration) and the VisualStateManager with its groups and states. Nothing moves on screen: Begin sets the animations' end values at once and raises Completed
// once the storyboard's duration has passed on the UI thread; Stop puts the values back.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media.Animation;

namespace System.Windows
{
    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this()
        {
            TimeSpan = timeSpan;
            HasTimeSpan = true;
        }
        public static Duration Automatic { get { return new Duration(); } }
        /// <summary>Taken as Automatic (nothing here repeats).</summary>
        public static Duration Forever { get { return new Duration(); } }
        public bool HasTimeSpan { get; private set; }
        public TimeSpan TimeSpan { get; private set; }
        public static implicit operator Duration(TimeSpan timeSpan) { return new Duration(timeSpan); }
    }

    /// <summary>A group of states; the states' storyboards run when the group goes to them.</summary>
    [ContentProperty("States")]
    public class VisualStateGroup : DependencyObject
    {
        public VisualStateGroup() { States = new List<VisualState>(); }
        public string Name { get; set; }
        public IList States { get; private set; }
        public VisualState CurrentState { get; private set; }
        public event EventHandler<VisualStateChangedEventArgs> CurrentStateChanged;

        internal bool GoTo(string stateName, Control control)
        {
            var state = States.OfType<VisualState>().FirstOrDefault(s => s.Name == stateName);
            if (state == null) return false;
            if (state == CurrentState) return true;
            var args = new VisualStateChangedEventArgs { OldState = CurrentState, NewState = state, Control = control };
            if (CurrentState != null && CurrentState.Storyboard != null) CurrentState.Storyboard.Stop();
            CurrentState = state;
            if (state.Storyboard != null) state.Storyboard.Begin(control);
            if (CurrentStateChanged != null) CurrentStateChanged(this, args);
            return true;
        }
    }

    [ContentProperty("Storyboard")]
    public class VisualState : DependencyObject
    {
        public string Name { get; set; }
        public Storyboard Storyboard { get; set; }
    }

    public sealed class VisualStateChangedEventArgs : EventArgs
    {
        public VisualState OldState { get; internal set; }
        public VisualState NewState { get; internal set; }
        public Control Control { get; internal set; }
    }

    public class VisualStateManager : DependencyObject
    {
        public static readonly DependencyProperty VisualStateGroupsProperty = DP.A("VisualStateGroups", typeof(IList), typeof(VisualStateManager));

        /// <summary>The element's groups (made empty on first use, so XAML can add to them).</summary>
        public static IList GetVisualStateGroups(FrameworkElement obj)
        {
            var list = obj.GetValue(VisualStateGroupsProperty) as IList;
            if (list == null) obj.SetValue(VisualStateGroupsProperty, list = new List<VisualStateGroup>());
            return list;
        }

        /// <summary>Goes to the state in the groups of the control's root element, or of the control itself.</summary>
        public static bool GoToState(Control control, string stateName, bool useTransitions)
        {
            var roots = new List<FrameworkElement>();
            if (control.VisualChildren.Count > 0 && control.VisualChildren[0] is FrameworkElement) roots.Add((FrameworkElement)control.VisualChildren[0]);
            roots.Add(control);
            foreach (var root in roots)
                foreach (VisualStateGroup g in GetVisualStateGroups(root))
                    if (g.GoTo(stateName, control)) return true;
            return false;
        }
    }
}

namespace System.Windows.Media.Animation
{
    public abstract class Timeline : DependencyObject
    {
        public static readonly DependencyProperty DurationProperty = DP.R("Duration", typeof(Duration), typeof(Timeline));
        public Duration Duration { get { return (Duration)GetValue(DurationProperty); } set { SetValue(DurationProperty, value); } }
        public event EventHandler Completed;

        internal DependencyObject Target;

        /// <summary>How long the timeline runs (Automatic: one second).</summary>
        internal virtual TimeSpan Length { get { return Duration.HasTimeSpan ? Duration.TimeSpan : TimeSpan.FromSeconds(1); } }

        /// <summary>The value the animation leaves, from the value it started on.</summary>
        internal virtual object EndValue(object baseValue) { return baseValue; }

        internal void RaiseCompleted()
        {
            if (Completed != null) Completed(this, EventArgs.Empty);
        }
    }

    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }

        internal override object EndValue(object baseValue) { return To.HasValue ? To.Value : baseValue; }
    }

    /// <summary>
    /// Begin sets each child's end value on its target (Storyboard.SetTarget, or TargetName looked up in the
    /// namescope the storyboard was registered in, else in the shown page) and raises Completed after the
    /// longest child (or Duration); Stop cancels that and puts back the values Begin replaced.
    /// </summary>
    [ContentProperty("Children")]
    public sealed class Storyboard : Timeline
    {
        public static readonly DependencyProperty TargetNameProperty = DP.A("TargetName", typeof(string), typeof(Storyboard));
        public static readonly DependencyProperty TargetPropertyProperty = DP.A("TargetProperty", typeof(PropertyPath), typeof(Storyboard));

        internal FrameworkElement NameScope;
        List<Action> _restore;
        int _run;

        public Storyboard() { Children = new Collection<Timeline>(); }
        public Collection<Timeline> Children { get; private set; }

        public static string GetTargetName(Timeline element) { return (string)element.GetValue(TargetNameProperty); }
        public static void SetTargetName(Timeline element, string name) { element.SetValue(TargetNameProperty, name); }
        public static PropertyPath GetTargetProperty(Timeline element) { return (PropertyPath)element.GetValue(TargetPropertyProperty); }
        public static void SetTargetProperty(Timeline element, PropertyPath path) { element.SetValue(TargetPropertyProperty, path); }
        public static void SetTarget(Timeline timeline, DependencyObject target) { timeline.Target = target; }

        internal override TimeSpan Length
        {
            get
            {
                if (Duration.HasTimeSpan) return Duration.TimeSpan;
                return Children.Count == 0 ? TimeSpan.Zero : Children.Max(c => c.Length);
            }
        }

        public void Begin() { Begin(null); }

        internal void Begin(FrameworkElement scope)
        {
            int run = ++_run;
            bool first = _restore == null;
            if (first) _restore = new List<Action>();
            foreach (var child in Children)
            {
                var target = child.Target;
                var name = GetTargetName(child) ?? GetTargetName(this);
                if (target == null && name != null) target = FindTarget(scope, name);
                if (target == null) throw new InvalidOperationException("Cannot resolve TargetName " + name + ".");
                var path = GetTargetProperty(child) ?? GetTargetProperty(this);
                if (path == null) throw new InvalidOperationException("The animation has no TargetProperty.");
                Animate(target, path, child, first);
            }
            Dispatcher.Post(() =>
            {
                if (run == _run) RaiseCompleted();
            }, Length);
        }

        public void Stop()
        {
            _run++;
            if (_restore == null) return;
            for (int i = _restore.Count - 1; i >= 0; i--) _restore[i]();
            _restore = null;
        }

        DependencyObject FindTarget(FrameworkElement scope, string name)
        {
            foreach (var root in new[] { scope, NameScope, ShownPage() })
            {
                var found = root == null ? null : root.FindName(name) as DependencyObject;
                if (found != null) return found;
            }
            return null;
        }

        static FrameworkElement ShownPage()
        {
            var frame = Application.Current == null ? null : Application.Current.RootVisual as ContentControl;
            return frame == null ? null : frame.Content as FrameworkElement;
        }

        /// <summary>Follows "(UIElement.RenderTransform).(CompositeTransform.TranslateX)" or "Opacity" to the property and sets its end value.</summary>
        void Animate(DependencyObject target, PropertyPath path, Timeline animation, bool keepBase)
        {
            object owner = target;
            var dp = path.Property;
            string last = dp == null ? null : dp.Name;
            if (dp == null)
            {
                var parts = path.Path.Contains("(")
                    ? path.Path.Split(new[] { ")." }, StringSplitOptions.None).Select(p => p.Trim('(', ')')).Select(p => p.Substring(p.LastIndexOf('.') + 1)).ToArray()
                    : path.Path.Split('.');
                for (int i = 0; i < parts.Length - 1; i++) owner = owner.GetType().GetProperty(parts[i]).GetValue(owner);
                last = parts[parts.Length - 1];
                dp = DependencyProperty.Find(owner.GetType(), last);
            }
            var prop = dp == null ? owner.GetType().GetProperty(last) : null;
            if (dp == null && prop == null) throw new InvalidOperationException("Cannot resolve TargetProperty " + path.Path + ".");
            var d = owner as DependencyObject;
            Func<object> get = () => dp != null ? d.GetValue(dp) : prop.GetValue(owner);
            Action<object> set = v => { if (dp != null) d.SetValue(dp, v); else prop.SetValue(owner, v); };
            var baseValue = get();
            if (keepBase) _restore.Add(() => set(baseValue));
            set(animation.EndValue(baseValue));
        }
    }
}
