/*
 * Gathers every descendant of a visual that is of type T by walking the visual tree depth-first; a
 * child that is not a Visual is skipped together with everything beneath it.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace BRIRAVIK.Common.Extensions
{
    public static class VisualTreeHelperExtensions
    {
        public static List<T> GetVisualChildren<T>(this Visual referenceVisual) where T : Visual
        {
            List<T> children = new List<T>();

            int numChildren = VisualTreeHelper.GetChildrenCount(referenceVisual);
            for (int i = 0; i < numChildren; i++)
            {
                Visual child = VisualTreeHelper.GetChild(referenceVisual, i) as Visual;
                if (child != null)
                {
                    if (child is T)
                        children.Add((T)child);

                    // The search goes on below a matching child too, so nested matches follow
                    // their ancestor in pre-order.
                    children.AddRange(child.GetVisualChildren<T>());
                }
            }
            return children;
        }
    }
}
