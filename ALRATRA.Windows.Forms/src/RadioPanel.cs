/*
 * Groups RadioPanelButton children into one selection whose value is the integer parsed from each
 * button's Tag. Buttons get their handlers when added to the panel. Checking a button recolors it,
 * moves the old value into PreviousValue, stores the new one and raises SelectedChanged. Setting
 * Selected checks the matching button, which then runs through the same CheckedChanged handler.
 * Clicking an already checked button sets Selected to -1, so a button tagged "-1" acts as the
 * cleared state.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows.Forms;

namespace ALRATRA.Windows.Forms
{
	public class RadioPanel : Panel
	{

		#region Events

		/// <summary>
		/// Starts with an empty handler so it can be raised without a null check when nobody has
		/// subscribed.
		/// </summary>
		public event EventHandler SelectedChanged = (c, e) =>
		{
		};

		#endregion

        #region Private Variables

        /// <summary>
        /// Parsed Tag of the checked button, or null before any selection or after a button tagged
        /// -1 is checked.
        /// </summary>
        private int? _selected = null;
        /// <summary>
        /// Only decides the colors for tags "0" and "1", and only when a button becomes checked;
        /// changing it later does not recolor a button already checked.
        /// </summary>
        private RadioPanelValueType _valueType = RadioPanelValueType.PassFail;
        private IContainer components = null;

		#endregion

		#region Public Properties

		public RadioPanelValueType ValueType
		{
			get { return _valueType; }
			set { _valueType = value; }
		}

		public int? Selected
		{
			get
			{
				return _selected;
			}
			set
			{
				// The query reuses this variable as its TryParse output, so after a match it holds
				// that button's tag, equal to value. If no tag parses to value, including when
				// value is null, nothing changes.
				var tempValue = -1;
				var radio = (from r in Controls.OfType<RadioPanelButton>() 
							 where r.Tag != null && int.TryParse(r.Tag.ToString(), out tempValue) && tempValue == value
							 select r).FirstOrDefault();
				if (radio != null)
				{
					// Taken before checking: when the button was unchecked, this raises CheckedChanged,
					// which updates both fields and raises SelectedChanged.
					PreviousValue = _selected;
					radio.Checked = true;
					_selected = tempValue == -1 ? (int?)null : tempValue;
				}
			}
        }

        /// <summary>
        /// Selected value just before the latest change, set both by this setter and by the
        /// CheckedChanged handler.
        /// </summary>
        public int? PreviousValue { get; private set; }

        #endregion

        #region Event Methods

        /// <summary>
        /// Only RadioPanelButton children get the handlers; other controls added to the panel stay
        /// unwired.
        /// </summary>
        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);

            //If this component is added on the designer form, pressing ctrl-c and then ctrl-v produces an error. This preventes the error.
            var rb = e.Control as RadioPanelButton;
            if(rb != null)
            {
                rb.CheckedChanged += new EventHandler(radioButton_CheckedChanged);
                rb.Click += new EventHandler(radioButton_Click);
            }
        }

        #endregion

        #region Helper Functions

        /// <summary>
        /// Returns the first ancestor whose runtime type is exactly type, so derived types such as
        /// RadioPanel are skipped; returns null when no ancestor matches.
        /// </summary>
        private static Control FindControlParent(Control control, Type type)
        {
            var current = control;
            while ((current = current.Parent) != null)
            {
                if (current.GetType() == type)
                {
                    return current;
                }
            }
            return null;
        }

        #endregion



        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            var checkedRadio = (RadioPanelButton) sender;
            if (checkedRadio != null)
            {
                if (checkedRadio.Checked && checkedRadio.Tag != null)
                {
                    // Tag "2" is red in either mode; any tag other than "0", "1" or "2" falls back
                    // to ControlLight.
                    switch (checkedRadio.Tag.ToString())
                    {
                        case "0":
                            if (ValueType == RadioPanelValueType.PassFail)
                            {
                                checkedRadio.BackColor = System.Drawing.Color.Lime;
                            }
                            else if (ValueType == RadioPanelValueType.TrueFalse)
                            {
                                checkedRadio.BackColor = System.Drawing.SystemColors.ControlDark;
                            }
                            break;
                        case "1":
                            if (ValueType == RadioPanelValueType.PassFail)
                            {
                                checkedRadio.BackColor = System.Drawing.Color.Yellow;
                            }
                            else if (ValueType == RadioPanelValueType.TrueFalse)
                            {
                                checkedRadio.BackColor = System.Drawing.SystemColors.ControlDark;
                            }
                            break;
                        case "2":
                            checkedRadio.BackColor = System.Drawing.Color.Red;
                            break;
                        default:
                            checkedRadio.BackColor = System.Drawing.SystemColors.ControlLight;
                            break;
                    }
                }
                else
                {
                    if (checkedRadio.Tag != null)
                    {
                        checkedRadio.BackColor = System.Drawing.SystemColors.ControlLight;
                    }
                }

                var tempValue = -1;
                // A Tag that does not parse is still colored above but leaves Selected unchanged
                // and raises no event. For example Tag "1" sets Selected to 1, while Tag "-1" sets
                // it to null.
                if (checkedRadio.Checked && checkedRadio.Tag != null && int.TryParse(checkedRadio.Tag.ToString(), out tempValue))
                {
                    PreviousValue = _selected;
                    _selected = tempValue == -1 ? (int?)null : tempValue;

					// Flags the button so the next Click on it consumes the flag instead of
					// clearing the selection.
					checkedRadio.InitialClick = true;
					SelectedChanged(this, new EventArgs());
                }
            }
        }

        private void radioButton_Click(object sender, EventArgs e)
        {
            RadioPanelButton radio = (RadioPanelButton)sender;
            if (radio != null)
            {
                Panel p = FindControlParent(radio, typeof(Panel)) as Panel;
                // Clicks are ignored while the nearest enclosing plain Panel is hidden.
                if (p != null && !p.Visible) { return; }

                // With the flag unset the button was already checked, so a repeat click clears the
                // panel by selecting -1.
                if (radio.InitialClick)
                {
                    radio.InitialClick = false;
                }
                else
                {
                    RadioPanel radioPanel = radio.Parent as RadioPanel;
                    if (radioPanel != null)
                    {
                        radioPanel.Selected = -1;
                    }
                }
            }
        }

        #region Component Designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
        }

        #endregion
	}
}
