/*
 * Extension methods for walking up the visual tree. GetVisualAncestors lazily yields successive
 * parents from GetVisualParent, and stops at the first parent that is null or not a
 * FrameworkElement.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NewsLive
{
    static class TreeHelpers
    {
        public static IEnumerable<FrameworkElement> GetVisualAncestors(
            this FrameworkElement node)
        {
            FrameworkElement parent = node.GetVisualParent();
            while (parent != null)
            {
                yield return parent;
                parent = parent.GetVisualParent();
            }
        }

        public static FrameworkElement GetVisualParent(this FrameworkElement node)
        {
            return VisualTreeHelper.GetParent(node) as FrameworkElement;
        }
    }
}
