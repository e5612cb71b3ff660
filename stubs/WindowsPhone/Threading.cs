// Stand-in of the phone's UI thread: System.Windows.Threading.Dispatcher, DispatcherTimer and
// Deployment.Current. One UI thread runs queued work and due timers in order, with a
// SynchronizationContext on it so that WebClient and BackgroundWorker events come back on it as on
// the phone. Invoke, WaitUntil and WaitIdle are the host's side (the start and the tests).
using System.Collections.Generic;
using System.Threading;

namespace System.Windows.Threading
{
    public class DispatcherOperation { }

    public sealed class Dispatcher
    {
        readonly object _lock = new object();
        readonly LinkedList<Tuple<DateTime, Action>> _queue = new LinkedList<Tuple<DateTime, Action>>();
        readonly Thread _thread;
        DateTime _lastWork = DateTime.Now;
        bool _busy;

        /// <summary>Exceptions that work on the UI thread left unhandled (the phone would close the app).</summary>
        public readonly List<Exception> UnhandledExceptions = new List<Exception>();

        internal Dispatcher()
        {
            _thread = new Thread(Loop) { IsBackground = true, Name = "UI thread" };
            _thread.Start();
        }

        public bool CheckAccess() { return Thread.CurrentThread == _thread; }

        public DispatcherOperation BeginInvoke(Action a) { Post(a, TimeSpan.Zero); return new DispatcherOperation(); }

        public DispatcherOperation BeginInvoke(Delegate d, params object[] args)
        {
            return BeginInvoke(() => d.DynamicInvoke(args));
        }

        /// <summary>Queues work to run on the UI thread once the delay has passed; equal times run in order.</summary>
        internal void Post(Action a, TimeSpan delay)
        {
            lock (_lock)
            {
                var due = DateTime.Now + delay;
                var node = _queue.Last;
                while (node != null && node.Value.Item1 > due) node = node.Previous;
                if (node == null) _queue.AddFirst(Tuple.Create(due, a)); else _queue.AddAfter(node, Tuple.Create(due, a));
                Monitor.PulseAll(_lock);
            }
        }

        void Loop()
        {
            SynchronizationContext.SetSynchronizationContext(new UISynchronizationContext(this));
            while (true)
            {
                Action work;
                lock (_lock)
                {
                    while (true)
                    {
                        var first = _queue.First;
                        var now = DateTime.Now;
                        if (first != null && first.Value.Item1 <= now) { _queue.RemoveFirst(); work = first.Value.Item2; _busy = true; break; }
                        _busy = false;
                        if (first == null) Monitor.Wait(_lock);
                        else Monitor.Wait(_lock, first.Value.Item1 - now);
                    }
                }
                try { work(); }
                catch (Exception e)
                {
                    if (e is System.Reflection.TargetInvocationException && e.InnerException != null) e = e.InnerException;
                    lock (UnhandledExceptions) UnhandledExceptions.Add(e);
                    Console.Error.WriteLine("Unhandled exception on the UI thread: " + e);
                }
                lock (_lock) { _lastWork = DateTime.Now; _busy = false; Monitor.PulseAll(_lock); }
            }
        }

        /// <summary>Runs the function on the UI thread and returns its result (host side).</summary>
        public T Invoke<T>(Func<T> f)
        {
            if (CheckAccess()) return f();
            T result = default(T);
            Exception error = null;
            using (var done = new ManualResetEventSlim())
            {
                Post(() => { try { result = f(); } catch (Exception e) { error = e; } finally { done.Set(); } }, TimeSpan.Zero);
                done.Wait();
            }
            if (error != null) throw new InvalidOperationException("Failed on the UI thread: " + error.Message, error);
            return result;
        }

        public void Invoke(Action a) { Invoke<object>(() => { a(); return null; }); }

        /// <summary>Waits until the condition, checked on the UI thread, holds (host side).</summary>
        public bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            var end = DateTime.Now + timeout;
            while (true)
            {
                if (Invoke(condition)) return true;
                if (DateTime.Now > end) return false;
                lock (_lock) Monitor.Wait(_lock, 20);
            }
        }

        /// <summary>
        /// Waits until the UI thread has had nothing to run for the quiet time and no work is due
        /// within it: the page's requests have answered and its timers have run (host side).
        /// </summary>
        public bool WaitIdle(TimeSpan quiet, TimeSpan timeout)
        {
            var end = DateTime.Now + timeout;
            lock (_lock)
            {
                while (true)
                {
                    var now = DateTime.Now;
                    var first = _queue.First;
                    bool pending = _busy || (first != null && first.Value.Item1 <= now + quiet);
                    if (!pending && now - _lastWork >= quiet) return true;
                    if (now > end) return false;
                    Monitor.Wait(_lock, 20);
                }
            }
        }
    }

    sealed class UISynchronizationContext : SynchronizationContext
    {
        readonly Dispatcher _dispatcher;
        public UISynchronizationContext(Dispatcher d) { _dispatcher = d; }
        public override void Post(SendOrPostCallback d, object state) { _dispatcher.Post(() => d(state), TimeSpan.Zero); }
        public override void Send(SendOrPostCallback d, object state) { _dispatcher.Invoke(() => d(state)); }
        public override SynchronizationContext CreateCopy() { return this; }
    }

    public class DispatcherTimer
    {
        int _generation;
        public TimeSpan Interval { get; set; }
        public bool IsEnabled { get; private set; }
        public event EventHandler Tick;

        public void Start()
        {
            IsEnabled = true;
            Schedule(++_generation);
        }

        public void Stop()
        {
            IsEnabled = false;
            _generation++;
        }

        void Schedule(int generation)
        {
            Deployment.Current.Dispatcher.Post(() =>
            {
                if (!IsEnabled || generation != _generation) return;
                Schedule(generation);
                if (Tick != null) Tick(this, EventArgs.Empty);
            }, Interval);
        }
    }
}

namespace System.Windows
{
    public class Deployment
    {
        static readonly Deployment _current = new Deployment();
        public static Deployment Current { get { return _current; } }
        public Threading.Dispatcher Dispatcher { get; private set; }
        Deployment() { Dispatcher = new Threading.Dispatcher(); }
    }
}
