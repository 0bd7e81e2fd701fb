using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Dashboard.Widgets.LocationMap
{
    /// <summary>
    /// Shows a location map's image unscaled, so the rectangle dragged over it is in the image's
    /// own coordinates, as the map widget lays its areas out.
    /// </summary>
    public partial class SelectLocationAreaPopup : Window
    {
        private Point? _start;

        public SelectLocationAreaPopup(ImageViewModel image, string borderColor)
        {
            InitializeComponent();
            DataContext = image;
            Area.Stroke = (Brush)new BrushConverter().ConvertFromString(borderColor ?? "#FFFFFFFF");
        }

        /// <summary>
        /// The dragged area; empty until one is dragged.
        /// </summary>
        public Rect SelectedBounds { get; private set; } = Rect.Empty;

        private void StartArea(object sender, MouseButtonEventArgs e)
        {
            _start = e.GetPosition(Surface);
            Surface.CaptureMouse();
            ShowArea(new Rect(_start.Value, _start.Value));
        }

        private void DragArea(object sender, MouseEventArgs e)
        {
            if (_start.HasValue) ShowArea(new Rect(_start.Value, e.GetPosition(Surface)));
        }

        private void EndArea(object sender, MouseButtonEventArgs e)
        {
            if (!_start.HasValue) return;
            ShowArea(new Rect(_start.Value, e.GetPosition(Surface)));
            _start = null;
            Surface.ReleaseMouseCapture();
        }

        private void ShowArea(Rect bounds)
        {
            SelectedBounds = bounds;
            Canvas.SetLeft(Area, bounds.X);
            Canvas.SetTop(Area, bounds.Y);
            Area.Width = bounds.Width;
            Area.Height = bounds.Height;
        }

        /// <summary>
        /// Confirms only when an area was dragged.
        /// </summary>
        private void OkClick(object sender, RoutedEventArgs e)
        {
            DialogResult = !SelectedBounds.IsEmpty;
        }
    }
}
