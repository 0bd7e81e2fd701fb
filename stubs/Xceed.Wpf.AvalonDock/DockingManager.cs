// Stand-in for Xceed AvalonDock's DockingManager and layout elements (outside code, not served
// here): the layout is shown without docking: a panel lays its panes side by side (or one above
// the other), a document pane shows its documents as tabs, and the active content is the selected
// tab. Panes cannot be dragged, floated or auto-hidden.
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Xceed.Wpf.AvalonDock.Layout;

[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock")]
[assembly: XmlnsDefinition("http://schemas.xceed.com/wpf/xaml/avalondock", "Xceed.Wpf.AvalonDock.Layout")]

namespace Xceed.Wpf.AvalonDock
{
    /// <summary>
    /// Hosts a layout; setting ActiveContent to a document selects its tab.
    /// </summary>
    [ContentProperty(nameof(Layout))]
    public class DockingManager : Decorator
    {
        public static readonly DependencyProperty ActiveContentProperty =
            DependencyProperty.Register(nameof(ActiveContent), typeof(object), typeof(DockingManager),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    (d, e) => (e.NewValue as LayoutDocument)?.Activate()));

        public LayoutRoot Layout
        {
            get { return Child as LayoutRoot; }
            set { Child = value; }
        }

        public object ActiveContent
        {
            get { return GetValue(ActiveContentProperty); }
            set { SetValue(ActiveContentProperty, value); }
        }
    }
}

namespace Xceed.Wpf.AvalonDock.Layout
{
    /// <summary>
    /// The root of a layout: one panel.
    /// </summary>
    [ContentProperty(nameof(RootPanel))]
    public class LayoutRoot : Decorator
    {
        public LayoutPanel RootPanel
        {
            get { return Child as LayoutPanel; }
            set { Child = value; }
        }
    }

    /// <summary>
    /// Lays its children out side by side (Horizontal) or one above the other (Vertical), sharing
    /// the space equally.
    /// </summary>
    public class LayoutPanel : Panel
    {
        public static readonly DependencyProperty OrientationProperty =
            DependencyProperty.Register(nameof(Orientation), typeof(Orientation), typeof(LayoutPanel),
                new FrameworkPropertyMetadata(Orientation.Horizontal, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public Orientation Orientation
        {
            get { return (Orientation)GetValue(OrientationProperty); }
            set { SetValue(OrientationProperty, value); }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            var count = Math.Max(1, InternalChildren.Count);
            var horizontal = Orientation == Orientation.Horizontal;
            var slot = horizontal
                ? new Size(availableSize.Width / count, availableSize.Height)
                : new Size(availableSize.Width, availableSize.Height / count);
            double along = 0, across = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(slot);
                along += horizontal ? child.DesiredSize.Width : child.DesiredSize.Height;
                across = Math.Max(across, horizontal ? child.DesiredSize.Height : child.DesiredSize.Width);
            }
            return horizontal ? new Size(along, across) : new Size(across, along);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            var count = InternalChildren.Count;
            if (count == 0) return finalSize;
            var horizontal = Orientation == Orientation.Horizontal;
            var share = (horizontal ? finalSize.Width : finalSize.Height) / count;
            for (var i = 0; i < count; i++)
            {
                var rect = horizontal
                    ? new Rect(i * share, 0, share, finalSize.Height)
                    : new Rect(0, i * share, finalSize.Width, share);
                InternalChildren[i].Arrange(rect);
            }
            return finalSize;
        }
    }

    /// <summary>
    /// Shows its documents as tabs.
    /// </summary>
    [ContentProperty(nameof(Children))]
    public class LayoutDocumentPane : TabControl
    {
        public ItemCollection Children => Items;
    }

    /// <summary>
    /// A document: a tab headed by its title.
    /// </summary>
    public class LayoutDocument : TabItem
    {
        public string Title
        {
            get { return Header as string; }
            set { Header = value; }
        }

        public bool CanClose { get; set; } = true;

        internal void Activate()
        {
            IsSelected = true;
        }
    }
}
