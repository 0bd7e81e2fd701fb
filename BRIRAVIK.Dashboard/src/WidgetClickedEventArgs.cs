using System;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Raised when a widget's content is clicked; Widget is null when the click named no widget.
    /// </summary>
    public class WidgetClickedEventArgs : EventArgs
    {
        public WidgetClickedEventArgs(Widget widget)
        {
            Widget = widget;
        }

        public Widget Widget { get; }
    }
}
