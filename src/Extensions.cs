using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace NewsLive
{
    public static class Extensions
    {
        /// <summary>
        /// Queues the action on the UI thread; actions queued without a delay run in the order
        /// they were queued.
        /// </summary>
        public static void UIThreadInvoke(this Action action)
        {
            Deployment.Current.Dispatcher.BeginInvoke(action);
        }

        /// <summary>
        /// Runs the action once on the UI thread after the delay, through a one-shot
        /// DispatcherTimer started on the UI thread.
        /// </summary>
        public static void UIThreadInvoke(this Action action, TimeSpan delay)
        {
            Deployment.Current.Dispatcher.BeginInvoke(() =>
            {
                DispatcherTimer timer = new DispatcherTimer { Interval = delay };
                timer.Tick += (s, e) =>
                {
                    timer.Stop();
                    action();
                };
                timer.Start();
            });
        }

        /// <summary>
        /// Runs the action on a thread-pool thread; it must not touch UI objects.
        /// </summary>
        public static void ThreadInvoke(this Action action)
        {
            ThreadPool.QueueUserWorkItem(state => action());
        }

        public static void AddRange<T>(this ObservableCollection<T> collection, IEnumerable<T> items)
        {
            foreach (T item in items)
            {
                collection.Add(item);
            }
        }

        /// <summary>
        /// The first descendant of type T, breadth first (the nearest one), or null.
        /// </summary>
        public static T FindChildOfType<T>(this DependencyObject root) where T : DependencyObject
        {
            Queue<DependencyObject> queue = new Queue<DependencyObject>();
            queue.Enqueue(root);
            while (queue.Count > 0)
            {
                DependencyObject current = queue.Dequeue();
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(current, i);
                    if (child is T)
                    {
                        return (T)child;
                    }
                    queue.Enqueue(child);
                }
            }
            return null;
        }

        /// <summary>
        /// Every descendant of type T in document order (depth first, parent before its
        /// children), so the images of a template come in the order the template writes them.
        /// </summary>
        public static List<T> GetVisualChildCollection<T>(this DependencyObject parent) where T : DependencyObject
        {
            List<T> list = new List<T>();
            CollectVisualChildren(parent, list);
            return list;
        }

        private static void CollectVisualChildren<T>(DependencyObject parent, List<T> list) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(parent, i);
                if (child is T)
                {
                    list.Add((T)child);
                }
                CollectVisualChildren(child, list);
            }
        }

        /// <summary>
        /// A sortable local time the service parses, such as "2012-03-01 08:05:09".
        /// </summary>
        public static string ToXString(this DateTime time)
        {
            return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The picture as a JPEG file at full size and quality 100.
        /// </summary>
        public static byte[] GetImageFile(this BitmapImage bitmap)
        {
            WriteableBitmap wb = new WriteableBitmap(bitmap);
            using (MemoryStream ms = new MemoryStream())
            {
                wb.SaveJpeg(ms, wb.PixelWidth, wb.PixelHeight, 0, 100);
                return ms.ToArray();
            }
        }
    }
}
