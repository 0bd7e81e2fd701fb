/*
 * Pairs two buttons that step a target control up or down. A ComboBox moves to the previous or
 * next item, a TextBox integer gains or loses one, and a DateTimePicker is sent an arrow key.
 * Clicks and the Up and Down keys both go through ControlUp and ControlDown, which act on whatever
 * control was assigned to Control. SizeAndPositionButtons splits the spinner's area between the
 * buttons according to ButtonLayout and reruns whenever the spinner or either button is resized.
 */
using System;
using System.Drawing.Design;
using System.Drawing;
using System.Windows.Forms;
using System.Media;

namespace ALRATRA.Windows.Forms
{
    [ToolboxBitmap(typeof(ResFinder), "ALRATRA.UpDownSpinner.UpDownSpinner.bmp")]
    public partial class UpDownSpinner : UserControl
    {
        public UpDownSpinner()
        {
            InitializeComponent();
        }

        private int _buttonHeight;
        private int _buttonWidth;
        /// <summary>
        /// Target control; null makes both step methods do nothing.
        /// </summary>
        private Control _control;
        private ButtonLayouts _layout = ButtonLayouts.Vertical;

        public Control Control
        {
            get { return _control; }
            set { _control = value; }
        }

        public ButtonLayouts ButtonLayout
        {
            get { return _layout; }
            set
            {
                _layout = value;
                SizeAndPositionButtons();
                // Resizes the spinner to wrap the buttons plus one pixel; at the default 36 by 80
                // vertical size the down button ends at right 36 and bottom 80, giving 37 by 81,
                // and that resize lays the buttons out again.
                this.Width = button_Down.Right + 1;
                this.Height = button_Down.Bottom + 1;
            }
        }

        public enum ButtonLayouts
        {
            Vertical,
            Horizontal
        };

        private void button_Up_Click(object sender, EventArgs e)
        {
            ControlUp();
        }

        private void ControlUp()
        {
            if (_control != null)
            {
                // Exact type match, so a class derived from ComboBox, TextBox or DateTimePicker is
                // not stepped.
                if (_control.GetType() == typeof(ComboBox))
                {
                    ComboBox c = (ComboBox)_control;

                    // Up moves toward the first item and stops at index 0; with no selection (-1)
                    // nothing changes.
                    if (c.SelectedIndex > 0)
                    {
                        c.SelectedIndex--;
                    }
                }
                else if (_control.GetType() == typeof(TextBox))
                {
                    TextBox t = (TextBox)_control;

                    try
                    {
                        t.Text = (Convert.ToInt32(t.Text) + 1).ToString();
                    }
                    catch
                    {
                        // Text that is not an integer, including empty text, is replaced with 1
                        // rather than stepped.
                        t.Text = "1";
                    }
                }
                else if (_control.GetType() == typeof(DateTimePicker))
                {
                    DateTimePicker d = (DateTimePicker)_control;

                    try
                    {
                        // Focus comes first because SendKeys delivers the key to the focused
                        // control, letting the picker step the date part it has selected.
                        d.Focus();
                        SendKeys.Send("{UP}");
                    }
                    catch { }
                }
            }
        }

        private void button_Down_Click(object sender, EventArgs e)
        {
            ControlDown();
        }

        private void ControlDown()
        {
            if (_control != null)
            {
                if (_control.GetType() == typeof(ComboBox))
                {
                    ComboBox c = (ComboBox)_control;

                    // Down moves toward the last item and stops there; with an empty list Count -
                    // 1 is -1, so nothing changes.
                    if (c.SelectedIndex < c.Items.Count - 1)
                    {
                        c.SelectedIndex++;
                    }
                }
                else if (_control.GetType() == typeof(TextBox))
                {
                    TextBox t = (TextBox)_control;

                    try
                    {
                        t.Text = (Convert.ToInt32(t.Text) - 1).ToString();
                    }
                    catch
                    {
                        // Non-integer text falls back to 0 here but to 1 when stepping up.
                        t.Text = "0";
                    }
                }
                else if (_control.GetType() == typeof(DateTimePicker))
                {
                    DateTimePicker d = (DateTimePicker)_control;

                    try
                    {
                        d.Focus();
                        SendKeys.Send("{DOWN}");
                    }
                    catch { }
                }
            }
        }

        private void UpDownSpinner_SizeChanged(object sender, EventArgs e)
        {
            SizeAndPositionButtons();
        }

        private void SizeAndPositionButtons()
        {
            switch (ButtonLayout)
            {
                case ButtonLayouts.Vertical:
                    // Integer halving drops an odd pixel: a height of 81 gives two 40-pixel
                    // buttons.
                    _buttonHeight = this.Height / 2;
                    _buttonWidth = this.Width;
                    // Setting a button's size raises its Resize event, which calls back into this
                    // method; each nested call computes the same sizes from the unchanged spinner,
                    // so the recursion ends once no size changes.
                    button_Up.Width = _buttonWidth;
                    button_Down.Width = _buttonWidth;
                    button_Up.Height = _buttonHeight;
                    button_Down.Height = _buttonHeight;
                    // The up button keeps its own position; only the down button is placed after
                    // it, below here and to the right in the horizontal case.
                    button_Down.Top = button_Up.Bottom;
                    button_Down.Left = 0;
                    break;

                case ButtonLayouts.Horizontal:
                    _buttonHeight = this.Height;
                    _buttonWidth = this.Width / 2;
                    button_Up.Width = _buttonWidth;
                    button_Down.Width = _buttonWidth;
                    button_Up.Height = _buttonHeight;
                    button_Down.Height = _buttonHeight;
                    button_Down.Top = 0;
                    button_Down.Left = button_Up.Right;
                    break;
            }
        }

        private void UpDownSpinner_KeyDown(object sender, KeyEventArgs e)
        {
            // Arrow keys reaching the spinner step the target the same way as the buttons.
            if (e.KeyCode == Keys.Up)
            {
                ControlUp();
            }
            else if (e.KeyCode == Keys.Down)
            {
                ControlDown();
            }
        }

        private void button_SizeChanged(object sender, EventArgs e)
        {
            SizeAndPositionButtons();
        }

        private void button_LocationChanged(object sender, EventArgs e)
        {
            SizeAndPositionButtons();
        }
    }
}
