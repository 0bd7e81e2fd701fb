/*
 * Defines an attached boolean property Close, whose change callback closes the window that holds
 * the target element when the value becomes true.
 */
using System.Windows;

namespace BRIRAVIK.Common.Extensions
{
    public static class WindowCloseBehaviour
    {
        public static readonly DependencyProperty CloseProperty =
            DependencyProperty.RegisterAttached("Close", typeof(bool), typeof(WindowCloseBehaviour),
            new UIPropertyMetadata(false, OnClose));

        public static void SetClose(DependencyObject target, bool value)
        {
            target.SetValue(CloseProperty, value);
        }

        private static void OnClose(DependencyObject sender, DependencyPropertyChangedEventArgs e)
        {
            // Only a change to true acts. Because the callback runs only on a change, the value
            // must go back to false before a second true can close anything.
            if (e.NewValue is bool && (bool)e.NewValue)
            {
                Window window = GetWindow(sender);
                if (window != null) window.Close();
            }
        }

        private static Window GetWindow(DependencyObject sender)
        {
            Window window = null;

            if (sender is Window) window = (Window)sender;
            // Any other element is resolved to its containing window. If it has none, the result
            // stays null and nothing is closed.
            if (window == null) window = Window.GetWindow(sender);

            return window;
        }
    }
}
