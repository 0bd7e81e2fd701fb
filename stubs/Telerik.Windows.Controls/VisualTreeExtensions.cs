// Stand-in for Telerik's ParentOfType and ChildrenOfType visual-tree extensions (outside code, not
// served here): the nearest ancestor of a type, and every descendant of a type, found by walking
// the WPF visual tree.
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace Telerik.Windows.Controls
{
    public static partial class ParentOfTypeExtensions
    {
        /// <summary>
        /// The nearest visual ancestor of type T, or null.
        /// </summary>
        public static T ParentOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var parent = element == null ? null : VisualTreeHelper.GetParent(element);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }
    }

    public static class ChildrenOfTypeExtensions
    {
        /// <summary>
        /// Every visual descendant of type T, parents before their children.
        /// </summary>
        public static IEnumerable<T> ChildrenOfType<T>(this DependencyObject element) where T : DependencyObject
        {
            var found = new List<T>();
            Collect(element, found);
            return found;
        }

        private static void Collect<T>(DependencyObject element, List<T> found) where T : DependencyObject
        {
            var count = element is Visual || element is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetChildrenCount(element) : 0;
            for (var i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(element, i);
                if (child is T match)
                {
                    found.Add(match);
                }
                Collect(child, found);
            }
        }
    }
}
