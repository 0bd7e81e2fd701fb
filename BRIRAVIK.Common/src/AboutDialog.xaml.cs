/*
 * Lets the user move the about window by dragging it with the left mouse button, and closes the
 * window from a button click handler.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace BRIRAVIK.Common
{
    /// <summary>
    /// Interaction logic for AboutDialog.xaml
    /// </summary>
    public partial class AboutDialog : Window
    {
        public AboutDialog()
        {
            this.InitializeComponent();
        }

        private void UIElement_OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs the left button to be held down and throws otherwise, so presses of
            // other buttons are ignored.
            if (e.ChangedButton == MouseButton.Left)
            {
                this.DragMove();
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
