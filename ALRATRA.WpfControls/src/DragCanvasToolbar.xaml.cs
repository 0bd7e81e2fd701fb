using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace ALRATRA.WpfControls
{
    public partial class DragCanvasToolbar : UserControl
    {
        public DragCanvasToolbar()
        {
            InitializeComponent();
        }

        private void AlignLeftClick(object sender, RoutedEventArgs e)
        {
            // The buttons do nothing unless the DataContext is a DragCanvas.
            DragCanvas dragCanvas = this.DataContext as DragCanvas;
            if (dragCanvas == null) return;
            // Any exception is swallowed. Elements moved before the failure keep their new
            // positions.
            try
            {
                if (!dragCanvas.ElementsBeingDragged.Any()) return;
                // Here the reference is the first selected item of any type, because only its Left
                // is read. The Any check above keeps FirstOrDefault from returning null.
                var firstElementPositionX = Canvas.GetLeft(dragCanvas.ElementsBeingDragged.FirstOrDefault());
                foreach (UIElement element in dragCanvas.ElementsBeingDragged)
                {
                    Canvas.SetLeft(element, firstElementPositionX);
                }
            }
            catch { }
        }

        private void AlignCenterClick(object sender, RoutedEventArgs e)
        {
            DragCanvas dragCanvas = this.DataContext as DragCanvas;
            if (dragCanvas == null) return;
            try
            {
                if (!dragCanvas.ElementsBeingDragged.Any()) return;
                // Only FrameworkElements have ActualWidth, so the reference is the first
                // FrameworkElement in the selection, and other selected items are not moved.
                var firstElement = dragCanvas.ElementsBeingDragged.OfType<FrameworkElement>().FirstOrDefault();
                if (firstElement == null) return;
                var firstElementPositionX = Canvas.GetLeft(firstElement);
                // Example: a first element at Left 100 and 80 wide has its center at 140, so an
                // element 40 wide gets Left 120.
                var firstElementCenterX = firstElementPositionX + (firstElement.ActualWidth / 2);

                foreach (FrameworkElement element in dragCanvas.ElementsBeingDragged.OfType<FrameworkElement>())
                {
                    // ActualWidth comes from layout, so an element that has not been measured yet
                    // counts as 0 wide.
                    Canvas.SetLeft(element, firstElementCenterX - (element.ActualWidth / 2));
                }
            }
            catch { }
        }

        private void AlignRightClick(object sender, RoutedEventArgs e)
        {
            DragCanvas dragCanvas = this.DataContext as DragCanvas;
            if (dragCanvas == null) return;
            try
            {
                if (!dragCanvas.ElementsBeingDragged.Any()) return;
                var firstElement = dragCanvas.ElementsBeingDragged.OfType<FrameworkElement>().FirstOrDefault();
                if (firstElement == null) return;
                var firstElementPositionX = Canvas.GetLeft(firstElement);
                // Example: Left 100 and width 80 give a right edge of 180, so an element 50 wide
                // gets Left 130.
                var firstElementRightX = firstElementPositionX + firstElement.ActualWidth;

                foreach (FrameworkElement element in dragCanvas.ElementsBeingDragged.OfType<FrameworkElement>())
                {
                    Canvas.SetLeft(element, firstElementRightX - element.ActualWidth);
                }
            }
            catch { }
        }

        private void AlignTopClick(object sender, RoutedEventArgs e)
        {
            DragCanvas dragCanvas = this.DataContext as DragCanvas;
            if (dragCanvas == null) return;
            try
            {
                if (!dragCanvas.ElementsBeingDragged.Any()) return;
                var firstElementPositionY = Canvas.GetTop(dragCanvas.ElementsBeingDragged.FirstOrDefault());
                foreach (UIElement element in dragCanvas.ElementsBeingDragged)
                {
                    Canvas.SetTop(element, firstElementPositionY);
                }
            }
            catch { }
        }

        private void AlignMiddleClick(object sender, RoutedEventArgs e)
        {
            DragCanvas dragCanvas = this.DataContext as DragCanvas;
            if (dragCanvas == null) return;
            try
            {
                if (!dragCanvas.ElementsBeingDragged.Any()) return;
                var firstElement = dragCanvas.ElementsBeingDragged.OfType<FrameworkElement>().FirstOrDefault();
                if (firstElement == null) return;
                var firstElementPositionY = Canvas.GetTop(firstElement);
                var firstElementHeight = firstElement.ActualHeight;
                // Example: Top 20 and height 60 give a middle of 50, so an element 30 high gets
                // Top 35.
                var yCenter = firstElementPositionY + (firstElementHeight / 2);

                foreach (FrameworkElement element in dragCanvas.ElementsBeingDragged.OfType<FrameworkElement>())
                {
                    Canvas.SetTop(element, yCenter - (element.ActualHeight / 2));
                }
            }
            catch { }
        }

        private void AlignBottomClick(object sender, RoutedEventArgs e)
        {
            DragCanvas dragCanvas = this.DataContext as DragCanvas;
            if (dragCanvas == null) return;
            try
            {
                if (!dragCanvas.ElementsBeingDragged.Any()) return;
                var firstElement = dragCanvas.ElementsBeingDragged.OfType<FrameworkElement>().FirstOrDefault();
                if (firstElement == null) return;
                var firstElementPositionY = Canvas.GetTop(firstElement);
                // Example: Top 20 and height 60 give a bottom of 80, so an element 30 high gets
                // Top 50.
                var firstElementBottomY = firstElementPositionY + firstElement.ActualHeight;

                foreach (FrameworkElement element in dragCanvas.ElementsBeingDragged.OfType<FrameworkElement>())
                {
                    Canvas.SetTop(element, firstElementBottomY - element.ActualHeight);
                }
            }
            catch { }
        }
    }
}
