// Stand-in of Silverlight's animation (System.Windows.Media.Animation: Storyboard, DoubleAnimation,
// Duration) and the VisualStateManager with its groups and states. Nothing moves on screen: Begin sets the animations' end values at once and raises Completed
// once the storyboard's duration has passed on the UI thread; Stop puts the values back.
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Markup;

namespace System.Windows
{
    public struct Duration
    {
        public Duration(TimeSpan timeSpan) : this() { TimeSpan = timeSpan; }
        public TimeSpan TimeSpan { get; private set; }
    }

    /// <summary>A group of states (the ScrollViewer's ScrollStates).</summary>
    public class VisualStateGroup : DependencyObject
    {
        public VisualStateGroup() { States = new List<VisualState>(); }
        public string Name { get; set; }
        public IList States { get; private set; }
        public VisualState CurrentState { get; private set; }
        public event EventHandler<VisualStateChangedEventArgs> CurrentStateChanged;

        internal void GoTo(string stateName)
        {
            var state = States.OfType<VisualState>().First(s => s.Name == stateName);
            if (state == CurrentState) return;
            CurrentState = state;
            if (CurrentStateChanged != null) CurrentStateChanged(this, new VisualStateChangedEventArgs { NewState = state });
        }
    }

    public class VisualState : DependencyObject
    {
        public string Name { get; set; }
    }

    public sealed class VisualStateChangedEventArgs : EventArgs
    {
        public VisualState NewState { get; internal set; }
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

        /// <summary>How long the timeline runs.</summary>
        internal virtual TimeSpan Length { get { return Duration.TimeSpan; } }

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
    /// namescope the storyboard was registered in) and raises Completed after the longest child; Stop cancels
    /// that and puts back the values Begin replaced.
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

        internal override TimeSpan Length { get { return Children.Count == 0 ? TimeSpan.Zero : Children.Max(c => c.Length); } }

        public void Begin()
        {
            int run = ++_run;
            bool first = _restore == null;
            if (first) _restore = new List<Action>();
            foreach (var child in Children)
            {
                var target = child.Target;
                var name = GetTargetName(child);
                if (target == null && name != null && NameScope != null) target = NameScope.FindName(name) as DependencyObject;
                if (target == null) throw new InvalidOperationException("Cannot resolve TargetName " + name + ".");
                var path = GetTargetProperty(child);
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

        /// <summary>Sets the end value of the property (a DependencyProperty, or one named like "Opacity").</summary>
        void Animate(DependencyObject target, PropertyPath path, Timeline animation, bool keepBase)
        {
            var dp = path.Property ?? DependencyProperty.Find(target.GetType(), path.Path);
            if (dp == null) throw new InvalidOperationException("Cannot resolve TargetProperty " + path.Path + ".");
            var baseValue = target.GetValue(dp);
            if (keepBase) _restore.Add(() => target.SetValue(dp, baseValue));
            target.SetValue(dp, animation.EndValue(baseValue));
        }
    }
}
