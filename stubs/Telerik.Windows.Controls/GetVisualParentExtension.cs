// Stand-in for Telerik's GetVisualParent extension (outside code, not served here): the nearest
// ancestor of a type, found by walking the WPF visual tree and climbing out of a popup (whose
// content's visual tree ends at the popup's root) by the logical parent.
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Telerik.Windows.Controls
{
    public static partial class ParentOfTypeExtensions
    {
        /// <summary>
        /// The nearest ancestor of type T, or null.
        /// </summary>
        public static T GetVisualParent<T>(this DependencyObject element) where T : DependencyObject
        {
            var parent = Parent(element);
            while (parent != null && !(parent is T))
            {
                parent = Parent(parent);
            }
            return parent as T;
        }

        private static DependencyObject Parent(DependencyObject element)
        {
            if (element == null) return null;
            var logical = LogicalTreeHelper.GetParent(element);
            if (logical is Popup || !(element is Visual || element is Visual3D)) return logical;
            return VisualTreeHelper.GetParent(element) ?? logical;
        }
    }
}
