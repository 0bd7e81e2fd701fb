using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace ALRATRA.WpfControls
{
    /// <summary>
    /// A Canvas whose children the user moves with the mouse. A click on a child selects it, and
    /// Ctrl+click adds it to or removes it from the selection; dragging moves every selected child
    /// by the same offset. DragCanvasToolbar aligns the selection.
    /// </summary>
    public class DragCanvas : Canvas
    {
        private Point? dragStart;

        /// <summary>
        /// The selected children, in the order they were selected.
        /// </summary>
        public ObservableCollection<UIElement> ElementsBeingDragged { get; } = new ObservableCollection<UIElement>();

        protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonDown(e);
            UIElement element = FindCanvasChild(e.OriginalSource as DependencyObject);
            bool addToSelection = (Keyboard.Modifiers & ModifierKeys.Control) != 0;

            if (element == null)
            {
                if (!addToSelection) ElementsBeingDragged.Clear();
                return;
            }

            if (addToSelection)
            {
                if (!ElementsBeingDragged.Remove(element)) ElementsBeingDragged.Add(element);
            }
            else if (!ElementsBeingDragged.Contains(element))
            {
                ElementsBeingDragged.Clear();
                ElementsBeingDragged.Add(element);
            }

            if (ElementsBeingDragged.Contains(element))
            {
                dragStart = e.GetPosition(this);
                CaptureMouse();
                e.Handled = true;
            }
        }

        protected override void OnPreviewMouseMove(MouseEventArgs e)
        {
            base.OnPreviewMouseMove(e);
            if (dragStart == null) return;

            Point position = e.GetPosition(this);
            Vector offset = position - dragStart.Value;
            foreach (UIElement element in ElementsBeingDragged)
            {
                // An element placed without Left or Top counts as being at 0.
                double left = GetLeft(element);
                double top = GetTop(element);
                SetLeft(element, (double.IsNaN(left) ? 0 : left) + offset.X);
                SetTop(element, (double.IsNaN(top) ? 0 : top) + offset.Y);
            }
            dragStart = position;
        }

        protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseLeftButtonUp(e);
            if (dragStart == null) return;

            dragStart = null;
            ReleaseMouseCapture();
        }

        /// <summary>
        /// The direct child of this canvas that holds the given element, or null.
        /// </summary>
        private UIElement FindCanvasChild(DependencyObject element)
        {
            while (element != null)
            {
                DependencyObject parent = element is Visual ? VisualTreeHelper.GetParent(element) : LogicalTreeHelper.GetParent(element);
                if (parent == this) return element as UIElement;
                element = parent;
            }
            return null;
        }
    }
}
