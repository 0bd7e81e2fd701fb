using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace ALRATRA.Windows.Forms
{
    /// <summary>
    /// Base of the pickers: a text box showing the value as its type converter writes it, a swatch
    /// painted by the value's UITypeEditor, and a button that opens that editor as a drop-down or a
    /// dialog. The editor is the one the value's type declares, unless Editor is set.
    /// </summary>
    public class PickerBase : UserControl, IServiceProvider, IWindowsFormsEditorService
    {
        public event EventHandler ValueChanged;

        /// <summary>
        /// Fixed once here; Value and CommitText convert through this converter.
        /// </summary>
        private readonly Type _valueType;
        private readonly TypeConverter _converter;
        private object _value;
        private UITypeEditor _editor;
        private bool _textEditable = true;
        private bool _readOnly = false;
        private bool _paintValueFrame = true;
        private int _paintValueWidth = 20;
        private ToolStripDropDown _dropDown;
        private TextBox textBox_Value;
        private Button button_Edit;

        public PickerBase(Type valueType)
        {
            _valueType = valueType;
            // The converter follows the type given here, even if Value later holds an object of
            // another type.
            _converter = TypeDescriptor.GetConverter(valueType);

            textBox_Value = new TextBox();
            textBox_Value.BorderStyle = BorderStyle.None;
            textBox_Value.Validated += (s, e) => CommitText();
            textBox_Value.KeyDown += textBox_Value_KeyDown;
            button_Edit = new Button();
            button_Edit.Text = "...";
            button_Edit.TabStop = false;
            button_Edit.Click += (s, e) => EditValue();
            this.Controls.Add(textBox_Value);
            this.Controls.Add(button_Edit);
            this.BackColor = SystemColors.Window;
            this.BorderStyle = BorderStyle.Fixed3D;
            this.Size = new Size(132, 20);

            // Runs last because the setter reads button_Edit and lays out the parts, which do not
            // exist earlier in the constructor.
            this.Editor = (UITypeEditor)TypeDescriptor.GetEditor(valueType, typeof(UITypeEditor));
        }

        #region Properties

        /// <summary>
        /// The value picked. Setting another value shows its text and raises ValueChanged.
        /// </summary>
        public object Value
        {
            get { return _value; }
            set
            {
                // Only the event depends on this. Text and repaint are refreshed even for an equal
                // value, and CommitText relies on that to restore the text.
                bool changed = !Equals(_value, value);
                _value = value;
                textBox_Value.Text = _converter.ConvertToString(Context, System.Globalization.CultureInfo.CurrentCulture, value);
                Invalidate();
                if (changed && ValueChanged != null)
                {
                    ValueChanged(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// Handed to the editor and the type converter.
        /// </summary>
        public ITypeDescriptorContext Context { get; set; }

        public UITypeEditor Editor
        {
            get { return _editor; }
            set
            {
                _editor = value;
                // The button is hidden when there is no editor or the editor offers no edit style;
                // LayoutParts then gives its width to the text box.
                button_Edit.Visible = _editor != null && _editor.GetEditStyle(Context) != UITypeEditorEditStyle.None;
                LayoutParts();
            }
        }

        /// <summary>
        /// Whether the value may be typed in as text; otherwise only the editor changes it.
        /// </summary>
        public bool TextEditable
        {
            get { return _textEditable; }
            set { _textEditable = value; UpdateReadOnly(); }
        }

        public bool ReadOnly
        {
            get { return _readOnly; }
            set { _readOnly = value; UpdateReadOnly(); }
        }

        /// <summary>
        /// Whether a frame is drawn around the swatch.
        /// </summary>
        public bool PaintValueFrame
        {
            get { return _paintValueFrame; }
            set { _paintValueFrame = value; Invalidate(); }
        }

        public int PaintValueWidth
        {
            get { return _paintValueWidth; }
            set { _paintValueWidth = value; LayoutParts(); }
        }

        /// <summary>
        /// Reads and writes the text box directly, so setting it leaves Value unchanged until the
        /// text is committed.
        /// </summary>
        [Browsable(true)]
        public override string Text
        {
            get { return textBox_Value.Text; }
            set { textBox_Value.Text = value; }
        }

        private bool PaintsValue
        {
            get { return _editor != null && _editor.GetPaintValueSupported(Context); }
        }

        #endregion Properties

        private void UpdateReadOnly()
        {
            // Turning off TextEditable still leaves the editor button usable; ReadOnly blocks
            // both.
            textBox_Value.ReadOnly = _readOnly || !_textEditable;
            button_Edit.Enabled = !_readOnly;
        }

        private void LayoutParts()
        {
            // The swatch gets a 4 px margin, and the button is square with the client height. With
            // a client area of 128 x 16 and a width of 20, the swatch takes 24, the button 16 at x
            // 112, and the text box starts at 26 with width 86.
            int swatch = PaintsValue ? _paintValueWidth + 4 : 0;
            int button = button_Edit.Visible ? ClientSize.Height : 0;
            button_Edit.SetBounds(ClientSize.Width - button, 0, button, ClientSize.Height);
            // Math.Max keeps the width at zero or more when the control is narrower than swatch
            // and button.
            textBox_Value.SetBounds(swatch + 2, (ClientSize.Height - textBox_Value.Height) / 2, Math.Max(0, ClientSize.Width - swatch - button - 2), textBox_Value.Height);
            Invalidate();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            LayoutParts();
        }

        protected override void OnFontChanged(EventArgs e)
        {
            base.OnFontChanged(e);
            LayoutParts();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            // Nothing is painted for a null value, even when the editor supports painting.
            if (PaintsValue && _value != null)
            {
                Rectangle bounds = new Rectangle(2, 2, _paintValueWidth, ClientSize.Height - 5);
                _editor.PaintValue(new PaintValueEventArgs(Context, _value, e.Graphics, bounds));
                if (_paintValueFrame)
                {
                    e.Graphics.DrawRectangle(SystemPens.WindowFrame, bounds);
                }
            }
        }

        private void textBox_Value_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.KeyCode == Keys.Enter)
            {
                CommitText();
            }
        }

        /// <summary>
        /// Takes the typed text as the new value; text the converter refuses gives way to the
        /// current value's text.
        /// </summary>
        private void CommitText()
        {
            // The text box is read-only when ReadOnly is set or TextEditable is off, so this one
            // check covers both.
            if (textBox_Value.ReadOnly) return;
            try
            {
                // Enter and Validated can both commit the same text. The second commit finds an
                // equal value and raises no event.
                Value = _converter.ConvertFromString(Context, System.Globalization.CultureInfo.CurrentCulture, textBox_Value.Text);
            }
            catch
            {
                Value = _value;
            }
        }

        private void EditValue()
        {
            if (_editor == null || _readOnly) return;
            // The editor's result goes through Value, so ValueChanged fires only if the editor
            // returned a different value.
            Value = _editor.EditValue(Context, this, _value);
        }

        #region Editor service

        object IServiceProvider.GetService(Type serviceType)
        {
            // Editors ask the provider for this service. Other requests go to the component's site
            // and yield null when the control is not sited.
            if (serviceType == typeof(IWindowsFormsEditorService)) return this;
            return GetService(serviceType);
        }

        void IWindowsFormsEditorService.CloseDropDown()
        {
            if (_dropDown != null) _dropDown.Close();
        }

        /// <summary>
        /// Shows the editor's control below the picker and returns once it closes, as the editor
        /// expects.
        /// </summary>
        void IWindowsFormsEditorService.DropDownControl(Control control)
        {
            using (_dropDown = new ToolStripDropDown())
            {
                ToolStripControlHost host = new ToolStripControlHost(control);
                host.Margin = Padding.Empty;
                _dropDown.Padding = Padding.Empty;
                _dropDown.Items.Add(host);
                _dropDown.Show(this, 0, Height);
                // Pumping messages keeps the editor working while this call blocks. The drop-down
                // closes on a click outside it or on CloseDropDown.
                while (_dropDown.Visible)
                {
                    Application.DoEvents();
                    System.Threading.Thread.Sleep(10);
                }
                // Removing the host first keeps the editor's control from being disposed with the
                // drop-down, since an editor may reuse it.
                _dropDown.Items.Clear();
            }
            // Cleared so that a later CloseDropDown does nothing.
            _dropDown = null;
        }

        DialogResult IWindowsFormsEditorService.ShowDialog(Form dialog)
        {
            // The picker owns the dialog, so the dialog stays above the picker's form.
            return dialog.ShowDialog(this);
        }

        #endregion Editor service
    }
}
