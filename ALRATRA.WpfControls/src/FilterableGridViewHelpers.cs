using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ALRATRA.WpfControls
{
    /// <summary>
    /// Tree searches used by FilterableGridView to reach the parts of its column header templates.
    /// Searches down follow the visual tree; searches up take the logical parent first, so they
    /// climb out of a popup to the header that holds it.
    /// </summary>
    public static class FilterableGridViewHelpers
    {
        /// <summary>
        /// Matches an element by its Name.
        /// </summary>
        public class FinderMatchName
        {
            private readonly string name;

            public FinderMatchName(string name)
            {
                this.name = name;
            }

            public bool DoesMatch(FrameworkElement element)
            {
                return element.Name == name;
            }
        }

        /// <summary>
        /// The first element below root, depth first, that the finder matches; null if none.
        /// </summary>
        public static FrameworkElement SingleFindDownInTree(DependencyObject root, FinderMatchName finder)
        {
            return Descendants(root).FirstOrDefault(finder.DoesMatch);
        }

        public static FrameworkElement FindVisualElement(DependencyObject root, string name)
        {
            return SingleFindDownInTree(root, new FinderMatchName(name));
        }

        public static FrameworkElement FindElementOfType(DependencyObject root, Type type)
        {
            return Descendants(root).FirstOrDefault(type.IsInstanceOfType);
        }

        public static List<FrameworkElement> FindElementsOfType(DependencyObject root, Type type)
        {
            return Descendants(root).Where(type.IsInstanceOfType).ToList();
        }

        /// <summary>
        /// The nearest ancestor of element of the given type; null if none.
        /// </summary>
        public static FrameworkElement FindElementOfTypeUp(DependencyObject element, Type type)
        {
            DependencyObject parent = element;
            do
            {
                DependencyObject current = parent;
                parent = LogicalTreeHelper.GetParent(current);
                if (parent == null && current is Visual)
                {
                    parent = VisualTreeHelper.GetParent(current);
                }
            }
            while (parent != null && !type.IsInstanceOfType(parent));

            return parent as FrameworkElement;
        }

        private static IEnumerable<FrameworkElement> Descendants(DependencyObject root)
        {
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                DependencyObject child = VisualTreeHelper.GetChild(root, i);
                FrameworkElement element = child as FrameworkElement;
                if (element != null)
                {
                    yield return element;
                }
                foreach (FrameworkElement descendant in Descendants(child))
                {
                    yield return descendant;
                }
            }
        }
    }
}
