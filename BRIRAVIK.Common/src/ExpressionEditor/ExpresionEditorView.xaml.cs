/*
 * Code-behind for a WPF expression editor that inserts text into the TextBoxExpression box at the
 * current selection start, then refocuses it and moves the caret. Text comes from a double-clicked
 * Label's TokenDescription or from a clicked button's caption, which is translated into a C#-style
 * operator. An "@" in a token value marks where the caret should land.
 */
#region

using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BRIRAVIK.Services.ViewModels;

#endregion

namespace BRIRAVIK.Common.ExpressionEditor
{
    /// <summary>
    ///     Interaktionslogik für ExpresionEditorView.xaml
    /// </summary>
    public partial class ExpresionEditorView
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="ExpresionEditorView" /> class.
        /// </summary>
        public ExpresionEditorView()
        {
            InitializeComponent();
        }

        /// <summary>
        ///     Controls the on mouse double click.
        /// </summary>
        /// <param name="sender">The sender.</param>
        /// <param name="e">The e.</param>
        private void Control_OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (!(sender is Label label)) return;
            var textBox = TextBoxExpression;
            var description = label.DataContext as TokenDescription;
            // markerIndex is null when the DataContext is not a TokenDescription or has no
            // ExpressionValue, and -1 when there is no "@".
            var markerIndex = description?.ExpressionValue?.IndexOf("@", StringComparison.Ordinal);
            var insertText = description?.ExpressionValue?.Replace("@", "");

            if (textBox == null) return;

            if (markerIndex != null && markerIndex != -1)
            {
                // The new position is taken from the selection start before Text is replaced. For
                // example, the token "Sum(@)" has its marker at 4 and inserts "Sum()". With the
                // selection starting at 10, the caret lands at 14, between the parentheses.
                var pos = textBox.SelectionStart + markerIndex;

                textBox.Text = textBox.Text.Insert(textBox.SelectionStart, insertText);
                textBox.Focus();
                textBox.SelectionStart = pos.GetValueOrDefault();
                textBox.SelectionLength = pos.GetValueOrDefault();
                textBox.CaretIndex = pos.GetValueOrDefault();
                return;
            }

            // Without a marker, the caret goes just past the inserted text. For example, inserting
            // "abc" at 3 puts the caret at 6.
            var pos2 = textBox.SelectionStart + insertText.Length;
            textBox.Text = textBox.Text.Insert(textBox.SelectionStart, insertText);
            textBox.Focus();
            textBox.SelectionStart = pos2;
            textBox.SelectionLength = pos2;
            textBox.CaretIndex = pos2;
        }

        /// <summary>
        ///     Handles the OnMouseUp event of the UIElement control.
        /// </summary>
        /// <param name="sender">The source of the event.</param>
        /// <param name="e">The <see cref="MouseButtonEventArgs" /> instance containing the event data.</param>
        private void UIElement_OnMouseUp(object sender, MouseButtonEventArgs e)
        {
            var textBox = TextBoxExpression;

            // Clicking the element returns keyboard focus to the expression box.
            textBox.Focus();
        }

        private void SendText(object sender, RoutedEventArgs e)
        {
            var textBox = TextBoxExpression;
            var text = ((Button) sender).Content.ToString();

            // Display captions map to operators, so "AND" inserts "&&". Captions not listed are
            // inserted unchanged.
            switch (text)
            {
                case ("="):
                    text = "==";
                    break;
                case ("≠"):
                    text = "!=";
                    break;
                case ("X"):
                    text = "*";
                    break;
                case ("AND"):
                    text = "&&";
                    break;
                case ("OR"):
                    text = "||";
                    break;
                case ("NOT"):
                    text = "!";
                    break;
                case ("NULL"):
                    text = "null";
                    break;
            }

            var pos = textBox.SelectionStart + text.Length;

            textBox.Text = textBox.Text.Insert(textBox.SelectionStart, text);
            textBox.Focus();
            textBox.SelectionStart = pos;
            textBox.SelectionLength = pos;
            textBox.CaretIndex = pos;
        }
    }

    /// <summary>
    /// Plain data holder for a value-only flag and a format string.
    /// </summary>
    public class PropertyInfoFormatString
    {
        public bool OnlyValue { get; set; }

        public string Format { get; set; }
    }
}
