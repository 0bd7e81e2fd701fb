using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace ALRATRA.OnScreenKeyboard
{
    /// <summary>
    /// The keys a keyboard shows.
    /// </summary>
    public enum KeyboardStyle
    {
        Alphanumeric,
        Numeric
    }

    /// <summary>
    /// An on-screen keyboard for touch screens: a window of keys that types into a text box at its
    /// caret, replacing the selection. Enter closes it. A text box chooses its keys with the
    /// attached KeyboardStyle.
    /// </summary>
    public class KeyboardDialog : Window
    {
        public static readonly DependencyProperty KeyboardStyleProperty = DependencyProperty.RegisterAttached(
            "KeyboardStyle", typeof(KeyboardStyle), typeof(KeyboardDialog), new PropertyMetadata(KeyboardStyle.Alphanumeric));

        private static readonly string[] AlphanumericRows = { "1234567890", "QWERTYUIOP", "ASDFGHJKL", "ZXCVBNM-./" };
        private static readonly string[] NumericRows = { "789", "456", "123", "0.-" };

        private readonly TextBox _target;

        public static KeyboardStyle GetKeyboardStyle(DependencyObject element)
        {
            return (KeyboardStyle)element.GetValue(KeyboardStyleProperty);
        }

        public static void SetKeyboardStyle(DependencyObject element, KeyboardStyle value)
        {
            element.SetValue(KeyboardStyleProperty, value);
        }

        /// <summary>
        /// Shows the keyboard for the text box until Enter is pressed or the window is closed.
        /// </summary>
        public static void ShowKeyboard(TextBox target, KeyboardStyle style)
        {
            var dialog = new KeyboardDialog(target, style) { Owner = GetWindow(target) };
            dialog.ShowDialog();
        }

        private KeyboardDialog(TextBox target, KeyboardStyle style)
        {
            _target = target;
            Title = "Keyboard";
            SizeToContent = SizeToContent.WidthAndHeight;
            ResizeMode = ResizeMode.NoResize;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            ShowInTaskbar = false;
            Topmost = true;

            var rows = new StackPanel();
            foreach (var keys in style == KeyboardStyle.Numeric ? NumericRows : AlphanumericRows)
            {
                // Left alignment sizes each row to its keys, so a shorter row doesn't stretch its
                // keys wider than a ten-key row; the last row fills the width.
                var row = new UniformGrid { Rows = 1, HorizontalAlignment = HorizontalAlignment.Left };
                foreach (var key in keys)
                    row.Children.Add(Key(key.ToString(), () => Type(key.ToString())));
                rows.Children.Add(row);
            }
            var last = new UniformGrid { Rows = 1 };
            if (style == KeyboardStyle.Alphanumeric)
                last.Children.Add(Key("Space", () => Type(" ")));
            last.Children.Add(Key("Back", Backspace));
            // Setting DialogResult closes the modal window and returns from ShowDialog.
            last.Children.Add(Key("Enter", () => DialogResult = true));
            rows.Children.Add(last);
            Content = rows;
        }

        private static Button Key(string text, System.Action press)
        {
            // Not focusable, so a press doesn't take keyboard focus onto the button.
            var button = new Button { Content = text, MinWidth = 48, MinHeight = 48, Margin = new Thickness(2), Focusable = false };
            button.Click += (s, e) => press();
            return button;
        }

        private void Type(string text)
        {
            var caret = _target.SelectionStart;
            // Setting Text drops the caret, so it is put back after the insert: "abc" with "b"
            // selected and X typed gives "aXc", caret 2.
            _target.Text = _target.Text.Remove(caret, _target.SelectionLength).Insert(caret, text);
            _target.Select(caret + text.Length, 0);
        }

        private void Backspace()
        {
            var caret = _target.SelectionStart;
            var length = _target.SelectionLength;
            // With no selection the character before the caret goes; at the start with no
            // selection Remove(0, 0) changes nothing.
            if (length == 0 && caret > 0)
            {
                caret--;
                length = 1;
            }
            _target.Text = _target.Text.Remove(caret, length);
            _target.Select(caret, 0);
        }
    }
}
