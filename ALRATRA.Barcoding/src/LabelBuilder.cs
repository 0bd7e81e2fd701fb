using System;
using System.Collections.Generic;
using System.Windows.Forms;
using ALRATRA.Windows.Forms;
using System.Drawing;

namespace ALRATRA.Barcoding
{
    public class LabelBuilder : System.Windows.Forms.UserControl
    {
        #region MVC Model Properties

        private BarcodeLabel _label;
        public BarcodeLabel Label
        {
            get { return _label; }
            set {
                // The previous label's elements leave the panel and are no longer followed, so
                // only the new label's are shown and edited.
                foreach (Barcode barcode in _barcodes)
                    barcode.PropertyChanged -= barcodeChanged;
                foreach (StaticText staticText in _staticText)
                    staticText.PropertyChanged -= staticTextChange;
                foreach (PictureBox pictureBox in _barcodePictureBoxes)
                    sizeablePanel_Label.Controls.Remove(pictureBox);
                foreach (PictureBox pictureBox in _staticTextPictureBoxes)
                    sizeablePanel_Label.Controls.Remove(pictureBox);
                _barcodePictureBoxes.Clear();
                _staticTextPictureBoxes.Clear();
                _staticText.Clear();
                _label = value;
                if (_label != null)
                {
                    // A control property can carry only one binding, and adding a second throws,
                    // so each binding is cleared before it is added again. The last argument is
                    // the value shown when the source property is null.
                    textBox_LabelDescription.DataBindings.Clear();
                    textBox_LabelDescription.Enabled = true;
                    textBox_LabelDescription.DataBindings.Add("Text", _label, "Description", false, DataSourceUpdateMode.OnPropertyChanged, "");
                    colorPicker_BackgroundColor.DataBindings.Clear();
                    colorPicker_BackgroundColor.Enabled = true;
                    colorPicker_BackgroundColor.DataBindings.Add("Value", _label, "BackgroundColor", false, DataSourceUpdateMode.OnPropertyChanged, Color.White);

                    textBox_LabelWidth.DataBindings.Clear();
                    textBox_LabelWidth.Enabled = true;
                    textBox_LabelWidth.DataBindings.Add("Text", _label, "WidthInInches", false, DataSourceUpdateMode.OnPropertyChanged, 0);
                    textBox_LabelHeight.DataBindings.Clear();
                    textBox_LabelHeight.Enabled = true;
                    textBox_LabelHeight.DataBindings.Add("Text", _label, "HeightInInches", false, DataSourceUpdateMode.OnPropertyChanged, 0);

                    _label.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(_label_PropertyChanged);

                    // _barcodes now refers to the same list object the label returns, so barcodes
                    // added in the editor go into that list.
                    _barcodes = _label.Barcodes;
                    foreach (Barcode barcode in _barcodes)
                    {
                        AddBarcodePictureBox(barcode);
                    }

                    // Elements can be added only while a label is set. The null branch disables
                    // this group again.
                    groupBox_Add.Enabled = true;
                }
                else
                {
                    textBox_LabelDescription.DataBindings.Clear();
                    textBox_LabelDescription.Enabled = false;
                    colorPicker_BackgroundColor.DataBindings.Clear();
                    colorPicker_BackgroundColor.Enabled = false;
                    textBox_LabelWidth.DataBindings.Clear();
                    textBox_LabelWidth.Enabled = false;
                    textBox_LabelHeight.DataBindings.Clear();
                    textBox_LabelHeight.Enabled = false;
                    groupBox_Add.Enabled = false;
                }
            }
        }

        void _label_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
        }

        private List<Barcode> _barcodes = new List<Barcode>();
        private List<StaticText> _staticText = new List<StaticText>();
        private List<StaticImage> _images = new List<StaticImage>();

        private List<PictureBox> _barcodePictureBoxes = new List<PictureBox>();
        private List<PictureBox> _staticTextPictureBoxes = new List<PictureBox>();
        private List<PictureBox> _imagePictureBoxes = new List<PictureBox>();

        #endregion


        Barcode _selectedBarcode;
        public Barcode SelectedBarcode
        {
            get { return _selectedBarcode; }
            set
            {
                // Clear data bindings
                comboBox_BarcodeSymbology.DataBindings.Clear();
                comboBox_BarcodeType.DataBindings.Clear();
                textBox_BarcodeText.DataBindings.Clear();
                checkBox_BarcodeShowtext.DataBindings.Clear();
                textBox_BarcodeYPosition.DataBindings.Clear();
                textBox_BarcodeXPosition.DataBindings.Clear();
                textBox_BarcodeWidth.DataBindings.Clear();
                textBox_BarcodeHeight.DataBindings.Clear();
                colorPicker_BarcodeColor.DataBindings.Clear();
                numericUpDown_BarcodeOrientation.DataBindings.Clear();

                _selectedBarcode = value;
                if (_selectedBarcode != null)
                {
                    // The combo box holds enum names, so Format and Parse convert between the
                    // Symbology value and its name.
                    Binding symbologyBinding = new Binding("Text", _selectedBarcode, "Symbology");
                    symbologyBinding.Format += new ConvertEventHandler(SymbologyBinding_Format);
                    symbologyBinding.Parse += new ConvertEventHandler(SymbologyBinding_Parse);
                    comboBox_BarcodeSymbology.DataBindings.Add(symbologyBinding);

                    comboBox_BarcodeType.DataBindings.Add("SelectedItem", _selectedBarcode, "Type", false, DataSourceUpdateMode.OnPropertyChanged, "");

                    textBox_BarcodeText.DataBindings.Add("Text", _selectedBarcode, "Text", false, DataSourceUpdateMode.OnPropertyChanged, "");
                    // The placeholder is assigned after the binding exists, so the text box picks
                    // it up through the model's change notification.
                    if (_selectedBarcode.Text == "")
                        _selectedBarcode.Text = "ABCDE 12345";

                    textBox_BarcodeXPosition.DataBindings.Add("Text", _selectedBarcode, "Left", false, DataSourceUpdateMode.OnPropertyChanged, 0);
                    textBox_BarcodeYPosition.DataBindings.Add("Text", _selectedBarcode, "Top", false, DataSourceUpdateMode.OnPropertyChanged, 0);

                    textBox_BarcodeWidth.DataBindings.Add("Text", _selectedBarcode, "Width", false, DataSourceUpdateMode.OnPropertyChanged, 0);
                    textBox_BarcodeHeight.DataBindings.Add("Text", _selectedBarcode, "Height", false, DataSourceUpdateMode.OnPropertyChanged, 0);

                    checkBox_BarcodeShowtext.DataBindings.Add("Checked", _selectedBarcode, "ShowText", false, DataSourceUpdateMode.OnPropertyChanged, true);
                    colorPicker_BarcodeColor.DataBindings.Add("Value", _selectedBarcode, "Color", false, DataSourceUpdateMode.OnPropertyChanged, Color.Black);
                    // default(Color) is Color.Empty. An unset color is replaced by black.
                    if (_selectedBarcode.Color.IsEmpty)
                        _selectedBarcode.Color = Color.Black;

                    numericUpDown_BarcodeOrientation.DataBindings.Add("Value", _selectedBarcode, "Orientation", false, DataSourceUpdateMode.OnPropertyChanged, 0);
                }
            }
        }

        StaticText SelectedText { get; set; }

        #region Design properties

        private Control _selectedControl;
        private Control SelectedControl
        {
            get { return _selectedControl; }
            set
            {
                // The handler is detached from the old control before being attached to the new
                // one, so only one control draws the dashed border. The new delegate removes the
                // earlier one because delegates with the same target and method compare equal.
                if (_selectedControl != null)
                {
                    _selectedControl.Paint -= new PaintEventHandler(control_Paint);
                    // Repaints the old control so its border disappears now rather than at its
                    // next paint.
                    _selectedControl.Invalidate();
                }
                if (value != null)
                {
                    value.Paint += new PaintEventHandler(control_Paint);
                    value.Invalidate();
                }
                _selectedControl = value;
            }
        }

        Point LastMousePosition { get; set; }

        #endregion

        private ColorPicker colorPicker_BackgroundColor;
        private TextBox textBox_LabelDescription;
        private GroupBox groupBox_BarcodeProperties;
        private Label label4;
        private TextBox textBox_BarcodeWidth;
        private Panel panel1;
        private Label label2;
        private Label label1;

        private System.ComponentModel.IContainer components = null;

        public LabelBuilder()
        {
            // Initialization
            InitializeComponent();

            // Populate symbology list
            this.comboBox_BarcodeSymbology.Items.Clear();
            // The items come from Enum.GetNames, so they match the names SymbologyBinding_Format
            // produces.
            this.comboBox_BarcodeSymbology.Items.AddRange(System.Enum.GetNames(typeof(Symbology)));

            this.comboBox_BarcodeType.Items.Clear();
            this.comboBox_BarcodeType.Items.AddRange(TypeList.GetTypes());
        }

        

        #region Static Text

        private void button_AddText_Click(object sender, EventArgs e)
        {
            StaticText staticText = new StaticText();
            staticText.Text = "Static Text";
            staticText.Width = 100;
            staticText.Height = 30;
            staticText.ForeColor = Color.Black;
            staticText.BackColor = Color.Transparent;

            _staticText.Add(staticText);

            PictureBox pictureBox = AddStaticTextPictureBox(staticText);
            SelectStaticText(pictureBox);
        }

        

        /// <summary>
        /// Adds a new PictureBox that contains the StaticText given. Also registers the PictureBox to handle MVC. Must update the label with _label.AddStaticText() to add the model object.
        /// </summary>
        /// <param name="staticText">A StaticText to add in the PictureBox</param>
        /// <returns>The new PictureBox</returns>
        private PictureBox AddStaticTextPictureBox(StaticText staticText)
        {
            // Register PropertyChanged event for static text editing
            staticText.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(staticTextChange);

            // Add a PictureBox in the sizeablePanel_Label for the new static text
            PictureBox pictureBox = new PictureBox();
            pictureBox.DataBindings.Clear();
            pictureBox.BorderStyle = BorderStyle.FixedSingle;
            // AutoSize makes the box take the size of the rendered text bitmap.
            pictureBox.SizeMode = PictureBoxSizeMode.AutoSize;
            // The Tag is the element's index in _staticText, so the model must already be appended
            // before this call. Every list here is append-only, so Tag values and the parallel
            // _staticText/_staticTextPictureBoxes positions stay in step.
            pictureBox.Tag = _staticText.Count - 1;
            pictureBox.MouseDown += new MouseEventHandler(statictext_MouseDown);
            pictureBox.MouseMove += new MouseEventHandler(control_MouseMove);
            pictureBox.MouseUp += new MouseEventHandler(control_MouseUp);
            pictureBox.Image = staticText.ToBitmap();
            _staticTextPictureBoxes.Add(pictureBox); // Add a reference to this picture box in the picture boxes collection
            sizeablePanel_Label.Controls.Add(pictureBox);

            // Databind the PictureBox to the model object
            pictureBox.DataBindings.Clear();
            pictureBox.DataBindings.Add("Left", staticText, "Left", false, DataSourceUpdateMode.OnPropertyChanged, 0);
            pictureBox.DataBindings.Add("Top", staticText, "Top", false, DataSourceUpdateMode.OnPropertyChanged, 0);
            pictureBox.DataBindings.Add("Width", staticText, "Width", false, DataSourceUpdateMode.OnPropertyChanged, 0);
            pictureBox.DataBindings.Add("Height", staticText, "Height", false, DataSourceUpdateMode.OnPropertyChanged, 0);

            return pictureBox;
        }

        /// <summary>
        /// Updates a picturebox if the static text object is changed.
        /// </summary>
        /// <param name="sender">The sender of the event should be a StaticText</param>
        /// <param name="e">If sender is a StaticText, then the picture box is updated.</param>
        private void staticTextChange(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            StaticText staticText = sender as StaticText;
            int index = _staticText.IndexOf(staticText);
            // This lookup relies on _staticText and _staticTextPictureBoxes holding matching
            // entries at the same index.
            PictureBox pictureBox = _staticTextPictureBoxes[index];
            pictureBox.Image = staticText.ToBitmap();
        }

        private void statictext_MouseDown(object sender, MouseEventArgs e)
        {
            // Selection comes before control_MouseDown so the panels are rebound before the drag
            // state is recorded.
            SelectStaticText(sender);
            
            control_MouseDown(sender, e);
        }

        private void SelectStaticText(object sender)
        {
            // Clears the barcode panel's bindings before it is hidden, so those controls no longer
            // edit a barcode.
            SelectedBarcode = null;
            PictureBox pictureBox = sender as PictureBox;
            pictureBox.BringToFront();
            groupBox_BarcodeProperties.Visible = false;
            groupBox_TextProperties.Visible = true;

            int i = (int)pictureBox.Tag;
            SelectedText = _staticText[i];

            textBox_StaticTextValue.DataBindings.Clear();
            textBox_StaticTextValue.DataBindings.Add("Text", SelectedText, "Text", false, DataSourceUpdateMode.OnPropertyChanged, "");

            textBox_StaticTextXPosition.DataBindings.Clear();
            textBox_StaticTextXPosition.DataBindings.Add("Text", SelectedText, "Left", false, DataSourceUpdateMode.OnPropertyChanged, 0);
            textBox_StaticTextYPosition.DataBindings.Clear();
            textBox_StaticTextYPosition.DataBindings.Add("Text", SelectedText, "Top", false, DataSourceUpdateMode.OnPropertyChanged, 0);

            fontPicker_StaticTextFont.DataBindings.Clear();
            fontPicker_StaticTextFont.DataBindings.Add("Value", SelectedText, "Font", false, DataSourceUpdateMode.OnPropertyChanged);
            colorPicker_StaticTextForeColor.DataBindings.Clear();
            colorPicker_StaticTextForeColor.DataBindings.Add("Value", SelectedText, "ForeColor", false, DataSourceUpdateMode.OnPropertyChanged, Color.Black);
            colorPicker_StaticTextBackColor.DataBindings.Clear();
            colorPicker_StaticTextBackColor.DataBindings.Add("Value", SelectedText, "BackColor", false, DataSourceUpdateMode.OnPropertyChanged, Color.Transparent);

            numericUpDown_TextOrientation.DataBindings.Clear();
            numericUpDown_TextOrientation.DataBindings.Add("Value", SelectedText, "Orientation", false, DataSourceUpdateMode.OnPropertyChanged, 0);
        }
        #endregion

        #region Barcode
        private void button_AddBarcode_Click(object sender, EventArgs e)
        {
            try
            {
                Barcode barcode = new Barcode();
                barcode.Text = "ABCDE 12345";

                _barcodes.Add(barcode);

                PictureBox pictureBox = AddBarcodePictureBox(barcode);

                SelectBarcode(pictureBox);
            }
            catch
            {
            }
        }

        
        /// <summary>
        /// Adds a new PictureBox that contains the barcode given. Also registers the PictureBox to handle MVC. Must update the label with _label.AddBarcode() to add the model object.
        /// </summary>
        /// <param name="barcode">Barcode to add to this form</param>
        /// <returns>The new PictureBox</returns>
        private PictureBox AddBarcodePictureBox(Barcode barcode)
        {
            // Register PropertyChanged event for barcode editing
            barcode.PropertyChanged += new System.ComponentModel.PropertyChangedEventHandler(barcodeChanged);


            // Add a PictureBox in the sizeablePanel_Label for the new Barcode
            PictureBox pictureBox = new PictureBox();
            pictureBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            // StretchImage scales the rendered bitmap to the box's bound Width and Height.
            pictureBox.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            // The Tag is the barcode's index in _barcodes, and this box is appended to
            // _barcodePictureBoxes at the same position. The barcode must be in _barcodes before
            // this call, or IndexOf returns -1.
            pictureBox.Tag = _barcodes.IndexOf(barcode);
            pictureBox.MouseDown += new MouseEventHandler(barcode_MouseDown);
            pictureBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.control_MouseMove);
            pictureBox.MouseUp += new MouseEventHandler(control_MouseUp);
            pictureBox.Image = barcode.ToBitmap();
            _barcodePictureBoxes.Add(pictureBox); // Add a reference to this picture box in the picture boxes collection
            sizeablePanel_Label.Controls.Add(pictureBox);

            // Databind the PictureBox to the model object
            pictureBox.DataBindings.Clear();
            pictureBox.DataBindings.Add("Left", barcode, "Left", false, DataSourceUpdateMode.OnPropertyChanged, 0);
            pictureBox.DataBindings.Add("Top", barcode, "Top", false, DataSourceUpdateMode.OnPropertyChanged, 0);
            pictureBox.DataBindings.Add("Width", barcode, "Width", false, DataSourceUpdateMode.OnPropertyChanged, 0);
            pictureBox.DataBindings.Add("Height", barcode, "Height", false, DataSourceUpdateMode.OnPropertyChanged, 0);

            // Selects the barcode
            SelectBarcode(pictureBox);

            return pictureBox;
        }

        /// <summary>
        /// Updates a picturebox if the barcode object is changed.
        /// </summary>
        /// <param name="sender">The sender of the event should be a Barcode</param>
        /// <param name="e">If sender is a Barcode, then the picture box is updated.</param>
        private void barcodeChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            Barcode barcode = sender as Barcode;
            int index = _barcodes.IndexOf(barcode);
            // This lookup relies on _barcodes and _barcodePictureBoxes being parallel lists. The
            // barcode at index 2 is drawn by the box at index 2.
            PictureBox pictureBox = _barcodePictureBoxes[index];
            pictureBox.Image = barcode.ToBitmap();
            // Refresh repaints at once instead of waiting for the next paint message.
            pictureBox.Refresh();
        }

        private void SelectBarcode(object sender)
        {
            SelectedText = null;
            try
            {
                PictureBox pictureBox = sender as PictureBox;
                pictureBox.BringToFront();

                groupBox_TextProperties.Visible = false;
                groupBox_BarcodeProperties.Visible = true;


                int i = (int)pictureBox.Tag;
                SelectedBarcode = _barcodes[i];

                SelectedControl = sender as Control;
            }
            catch
            {
            }
        }

        private void textBox_BarcodeExpression_Click(object sender, EventArgs e)
        {
            if (SelectedBarcode != null)
            {
                // A form shown with ShowDialog is not disposed when it closes, so the using block
                // disposes it.
                using (ExpressionBuilder exprBuild = new ExpressionBuilder(SelectedBarcode))
                {
                    exprBuild.ShowDialog();
                }
            }
        }

        void barcode_MouseDown(object sender, MouseEventArgs e)
        {
            // SelectBarcode also sets SelectedControl, so the dashed border moves to this box
            // before the drag starts.
            SelectBarcode(sender);

            control_MouseDown(sender, e);
        }


        private void SymbologyBinding_Parse(object sender, ConvertEventArgs e)
        {
            if (e.DesiredType != typeof(Symbology)) return;
            if (e.Value.GetType() != typeof(string)) return;
            string symbology = (string)e.Value;
            try
            {
                // Enum.Parse with this overload is case-sensitive. On a name that is not a member
                // it throws, and e.Value stays the original string.
                e.Value = (Symbology)Enum.Parse(typeof(Symbology), symbology);
            }
            catch
            {
            }
        }

        private void SymbologyBinding_Format(object sender, ConvertEventArgs e)
        {
            // Only a Symbology going to a string is converted. Any other pair passes through
            // unchanged.
            if (e.Value.GetType() != typeof(Symbology)) return;
            if (e.DesiredType != typeof(string)) return;
            e.Value = Enum.GetName(typeof(Symbology), e.Value);

        }

        #endregion

        #region Static Image
        /// <summary>
        /// Adds a new PictureBox that contains the image given. Also registers the PictureBox to handle MVC. Must update the label with _label.AddImage() to add the model object.
        /// </summary>
        /// <param name="image">Image to be added to the label</param>
        /// <returns>The new PictureBox</returns>
        private PictureBox AddStaticImagePictureBox(StaticImage image)
        {
            // Add a PictureBox in the sizeablePanel_Label for the new Image
            PictureBox pictureBox = new PictureBox();
            pictureBox.DataBindings.Clear();
            // Only position is bound. With AutoSize, the box takes its size from the image.
            pictureBox.DataBindings.Add("Left", image, "Left", false, DataSourceUpdateMode.OnPropertyChanged, 0);
            pictureBox.DataBindings.Add("Top", image, "Top", false, DataSourceUpdateMode.OnPropertyChanged, 0);
            pictureBox.BorderStyle = BorderStyle.FixedSingle;
            pictureBox.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox.MouseDown += new MouseEventHandler(image_MouseDown);
            pictureBox.MouseMove += new MouseEventHandler(this.control_MouseMove);
            pictureBox.MouseUp += new MouseEventHandler(control_MouseUp);
            pictureBox.Tag = _staticText.Count - 1;
            pictureBox.Image = image.ToBitmap();
            _staticTextPictureBoxes.Add(pictureBox);
            sizeablePanel_Label.Controls.Add(pictureBox);

            return pictureBox;
        }

        void image_MouseDown(object sender, MouseEventArgs e)
        {
            control_MouseDown(sender, e);
        }
        #endregion

        #region Barcode Control

        void control_MouseUp(object sender, MouseEventArgs e)
        {
        }

        void control_MouseMove(object sender, MouseEventArgs e)
        {
            Control control = sender as Control;
            if (control == null) return;
            if (control == SelectedControl)
            {
                // The grip zone is the last 4 pixels at the right and bottom edges. The corner is
                // tested first so it wins over a single edge. With Width 100, e.X = 97 gives 3 <=
                // 4, which is the right edge.
                if (control.Width - e.X <= 4 && control.Height - e.Y <= 4)
                {
                    control.Cursor = Cursors.SizeNWSE;
                }
                else if (control.Width - e.X <= 4 && e.Y < control.Height)
                {
                    control.Cursor = Cursors.SizeWE;
                }
                else if (control.Height - e.Y <= 4 && e.X < (control.Width))
                {
                    control.Cursor = Cursors.SizeNS;
                }
                else
                {
                    control.Cursor = Cursors.Hand;
                }

                // The action follows the cursor chosen just above, so the zone under the pointer
                // at this moment decides between resizing and moving.
                if (e.Button == MouseButtons.Left)
                {
                    if (control.Cursor == Cursors.SizeNWSE)
                    {
                        // Mouse coordinates are relative to the control's top-left, so the
                        // pointer's X and Y are directly the new width and height.
                        control.Width = e.X;
                        control.Height = e.Y;
                    }
                    else if (control.Cursor == Cursors.SizeWE)
                    {
                        control.Width = e.X;
                    }
                    else if (control.Cursor == Cursors.SizeNS)
                    {
                        control.Height = e.Y;
                    }
                    else if (control.Cursor == Cursors.Hand)
                    {
                        // e.Location is relative to the control, which moves during the drag, so
                        // it is mapped through screen coordinates into the parent's client space
                        // first.
                        Point screenPos = control.PointToScreen(e.Location);
                        Point parentPos = control.Parent.PointToClient(screenPos);
                        // LastMousePosition is the grab point inside the control, recorded on
                        // mouse down. Subtracting it keeps that point under the cursor. Grabbed at
                        // (10, 5) with the pointer at (110, 55) in parent coordinates, the control
                        // moves to (100, 50).
                        control.Location = new Point(parentPos.X - LastMousePosition.X, parentPos.Y - LastMousePosition.Y);
                    }
                    // Repaints so the dashed selection border is drawn at the new bounds.
                    control.Invalidate();
                }
            }
            else
            {
                if (control != null)
                {
                    // Controls that are not selected get the default cursor, so the resize and
                    // move cursors appear only on the selected element.
                    control.Cursor = Cursors.Default;
                }
            }
        }

        void control_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                try
                {
                    SelectedControl = sender as Control;
                    // Stores the grab offset inside the control that the move branch of
                    // control_MouseMove subtracts.
                    LastMousePosition = e.Location;
                }
                catch
                {
                    SelectedControl = null;
                }
            }
        }

        void control_Paint(object sender, PaintEventArgs e)
        {
            try
            {
                // The setter invalidates the whole control, so the clip rectangle normally covers
                // the full client area and the border follows the box edges.
                ControlPaint.DrawBorder(e.Graphics, e.ClipRectangle, Color.Black, ButtonBorderStyle.Dashed);
            }
            catch
            {
            }
        }
        #endregion

        #region Scanner
        private void scanner_OnBarcodeScanned(object sender, BarcodeScannedEventArgs e)
        {
            // Scans are ignored while no barcode is selected. Setting Text and Symbology each
            // raise the barcode's change event, which re-renders its picture box.
            if (SelectedBarcode == null) return;
            SelectedBarcode.Text = e.Data;
            SelectedBarcode.Symbology = e.Symbology;
        }
        private void LabelBuilder_Leave(object sender, EventArgs e)
        {
            // Remove event handler for reading barcodes
            foreach (BarcodeScanner scanner in ScannerList.Items)
            {
                // Scanners are attached on Enter and detached on Leave, so scans reach only the
                // editor that has focus. -= with a new delegate removes the one added in
                // LabelBuilder_Enter.
                scanner.OnBarcodeScanned -= new EventHandler<BarcodeScannedEventArgs>(scanner_OnBarcodeScanned);
            }
        }

        private void LabelBuilder_Enter(object sender, EventArgs e)
        {
            // Add event handler for reading barcodes
            foreach (BarcodeScanner scanner in ScannerList.Items)
            {
                // Each Enter adds one handler per scanner, and the matching Leave removes it.
                scanner.OnBarcodeScanned += new EventHandler<BarcodeScannedEventArgs>(scanner_OnBarcodeScanned);
            }
        }
        #endregion

        #region Designer Generated Code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        void InitializeComponent()
        {
            this.textBox_LabelDescription = new System.Windows.Forms.TextBox();
            this.groupBox_BarcodeProperties = new System.Windows.Forms.GroupBox();
            this.label27 = new System.Windows.Forms.Label();
            this.comboBox_BarcodeType = new System.Windows.Forms.ComboBox();
            this.label26 = new System.Windows.Forms.Label();
            this.textBox_BarcodeText = new System.Windows.Forms.TextBox();
            this.numericUpDown_BarcodeOrientation = new System.Windows.Forms.NumericUpDown();
            this.label3 = new System.Windows.Forms.Label();
            this.checkBox_BarcodeShowtext = new System.Windows.Forms.CheckBox();
            this.label20 = new System.Windows.Forms.Label();
            this.label15 = new System.Windows.Forms.Label();
            this.label14 = new System.Windows.Forms.Label();
            this.label12 = new System.Windows.Forms.Label();
            this.textBox_BarcodeYPosition = new System.Windows.Forms.TextBox();
            this.label13 = new System.Windows.Forms.Label();
            this.textBox_BarcodeXPosition = new System.Windows.Forms.TextBox();
            this.label8 = new System.Windows.Forms.Label();
            this.textBox_BarcodeHeight = new System.Windows.Forms.TextBox();
            this.label7 = new System.Windows.Forms.Label();
            this.label6 = new System.Windows.Forms.Label();
            this.colorPicker_BarcodeColor = new ALRATRA.Windows.Forms.ColorPicker();
            this.label5 = new System.Windows.Forms.Label();
            this.comboBox_BarcodeSymbology = new System.Windows.Forms.ComboBox();
            this.label4 = new System.Windows.Forms.Label();
            this.textBox_BarcodeWidth = new System.Windows.Forms.TextBox();
            this.textBox_BarcodeExpression = new System.Windows.Forms.TextBox();
            this.groupBox_TextProperties = new System.Windows.Forms.GroupBox();
            this.numericUpDown_TextOrientation = new System.Windows.Forms.NumericUpDown();
            this.label21 = new System.Windows.Forms.Label();
            this.label25 = new System.Windows.Forms.Label();
            this.label24 = new System.Windows.Forms.Label();
            this.colorPicker_StaticTextBackColor = new ALRATRA.Windows.Forms.ColorPicker();
            this.label16 = new System.Windows.Forms.Label();
            this.fontPicker_StaticTextFont = new ALRATRA.Windows.Forms.FontPicker();
            this.label23 = new System.Windows.Forms.Label();
            this.textBox_StaticTextValue = new System.Windows.Forms.TextBox();
            this.label17 = new System.Windows.Forms.Label();
            this.label18 = new System.Windows.Forms.Label();
            this.textBox_StaticTextYPosition = new System.Windows.Forms.TextBox();
            this.label19 = new System.Windows.Forms.Label();
            this.textBox_StaticTextXPosition = new System.Windows.Forms.TextBox();
            this.label22 = new System.Windows.Forms.Label();
            this.colorPicker_StaticTextForeColor = new ALRATRA.Windows.Forms.ColorPicker();
            this.panel1 = new System.Windows.Forms.Panel();
            this.label11 = new System.Windows.Forms.Label();
            this.label9 = new System.Windows.Forms.Label();
            this.textBox_LabelHeight = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.textBox_LabelWidth = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.label1 = new System.Windows.Forms.Label();
            this.colorPicker_BackgroundColor = new ALRATRA.Windows.Forms.ColorPicker();
            this.groupBox_Add = new System.Windows.Forms.GroupBox();
            this.button_AddBarcode = new System.Windows.Forms.Button();
            this.button_AddText = new System.Windows.Forms.Button();
            this.button_AddImage = new System.Windows.Forms.Button();
            this.sizeablePanel_Label = new ALRATRA.Windows.Forms.SizeablePanel();
            this.groupBox_BarcodeProperties.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown_BarcodeOrientation)).BeginInit();
            this.groupBox_TextProperties.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown_TextOrientation)).BeginInit();
            this.panel1.SuspendLayout();
            this.groupBox_Add.SuspendLayout();
            this.SuspendLayout();
            // 
            // textBox_LabelDescription
            // 
            this.textBox_LabelDescription.Location = new System.Drawing.Point( 6, 19 );
            this.textBox_LabelDescription.Name = "textBox_LabelDescription";
            this.textBox_LabelDescription.Size = new System.Drawing.Size( 201, 20 );
            this.textBox_LabelDescription.TabIndex = 6;
            // 
            // groupBox_BarcodeProperties
            // 
            this.groupBox_BarcodeProperties.BackColor = System.Drawing.SystemColors.Control;
            this.groupBox_BarcodeProperties.Controls.Add( this.label27 );
            this.groupBox_BarcodeProperties.Controls.Add( this.comboBox_BarcodeType );
            this.groupBox_BarcodeProperties.Controls.Add( this.label26 );
            this.groupBox_BarcodeProperties.Controls.Add( this.textBox_BarcodeText );
            this.groupBox_BarcodeProperties.Controls.Add( this.numericUpDown_BarcodeOrientation );
            this.groupBox_BarcodeProperties.Controls.Add( this.label3 );
            this.groupBox_BarcodeProperties.Controls.Add( this.checkBox_BarcodeShowtext );
            this.groupBox_BarcodeProperties.Controls.Add( this.label20 );
            this.groupBox_BarcodeProperties.Controls.Add( this.label15 );
            this.groupBox_BarcodeProperties.Controls.Add( this.label14 );
            this.groupBox_BarcodeProperties.Controls.Add( this.label12 );
            this.groupBox_BarcodeProperties.Controls.Add( this.textBox_BarcodeYPosition );
            this.groupBox_BarcodeProperties.Controls.Add( this.label13 );
            this.groupBox_BarcodeProperties.Controls.Add( this.textBox_BarcodeXPosition );
            this.groupBox_BarcodeProperties.Controls.Add( this.label8 );
            this.groupBox_BarcodeProperties.Controls.Add( this.textBox_BarcodeHeight );
            this.groupBox_BarcodeProperties.Controls.Add( this.label7 );
            this.groupBox_BarcodeProperties.Controls.Add( this.label6 );
            this.groupBox_BarcodeProperties.Controls.Add( this.colorPicker_BarcodeColor );
            this.groupBox_BarcodeProperties.Controls.Add( this.label5 );
            this.groupBox_BarcodeProperties.Controls.Add( this.comboBox_BarcodeSymbology );
            this.groupBox_BarcodeProperties.Controls.Add( this.label4 );
            this.groupBox_BarcodeProperties.Controls.Add( this.textBox_BarcodeWidth );
            this.groupBox_BarcodeProperties.Controls.Add( this.textBox_BarcodeExpression );
            this.groupBox_BarcodeProperties.Location = new System.Drawing.Point( 6, 231 );
            this.groupBox_BarcodeProperties.Name = "groupBox_BarcodeProperties";
            this.groupBox_BarcodeProperties.Size = new System.Drawing.Size( 210, 266 );
            this.groupBox_BarcodeProperties.TabIndex = 11;
            this.groupBox_BarcodeProperties.TabStop = false;
            this.groupBox_BarcodeProperties.Text = "Properties";
            this.groupBox_BarcodeProperties.Visible = false;
            // 
            // label27
            // 
            this.label27.AutoSize = true;
            this.label27.Location = new System.Drawing.Point( 4, 70 );
            this.label27.Name = "label27";
            this.label27.Size = new System.Drawing.Size( 31, 13 );
            this.label27.TabIndex = 43;
            this.label27.Text = "Type";
            // 
            // comboBox_BarcodeType
            // 
            this.comboBox_BarcodeType.FormattingEnabled = true;
            this.comboBox_BarcodeType.Location = new System.Drawing.Point( 67, 66 );
            this.comboBox_BarcodeType.Name = "comboBox_BarcodeType";
            this.comboBox_BarcodeType.Size = new System.Drawing.Size( 132, 21 );
            this.comboBox_BarcodeType.TabIndex = 42;
            // 
            // label26
            // 
            this.label26.AutoSize = true;
            this.label26.Location = new System.Drawing.Point( 3, 17 );
            this.label26.Name = "label26";
            this.label26.Size = new System.Drawing.Size( 28, 13 );
            this.label26.TabIndex = 41;
            this.label26.Text = "Text";
            // 
            // textBox_BarcodeText
            // 
            this.textBox_BarcodeText.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.textBox_BarcodeText.Location = new System.Drawing.Point( 66, 13 );
            this.textBox_BarcodeText.Name = "textBox_BarcodeText";
            this.textBox_BarcodeText.Size = new System.Drawing.Size( 132, 20 );
            this.textBox_BarcodeText.TabIndex = 40;
            // 
            // numericUpDown_BarcodeOrientation
            // 
            this.numericUpDown_BarcodeOrientation.Location = new System.Drawing.Point( 67, 197 );
            this.numericUpDown_BarcodeOrientation.Maximum = new decimal( new int[] {
            360,
            0,
            0,
            0} );
            this.numericUpDown_BarcodeOrientation.Name = "numericUpDown_BarcodeOrientation";
            this.numericUpDown_BarcodeOrientation.Size = new System.Drawing.Size( 60, 20 );
            this.numericUpDown_BarcodeOrientation.TabIndex = 39;
            this.numericUpDown_BarcodeOrientation.Value = new decimal( new int[] {
            90,
            0,
            0,
            0} );
            this.numericUpDown_BarcodeOrientation.Visible = false;
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Location = new System.Drawing.Point( 135, 199 );
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size( 45, 13 );
            this.label3.TabIndex = 38;
            this.label3.Text = "degrees";
            this.label3.Visible = false;
            // 
            // checkBox_BarcodeShowtext
            // 
            this.checkBox_BarcodeShowtext.AutoSize = true;
            this.checkBox_BarcodeShowtext.Location = new System.Drawing.Point( 6, 224 );
            this.checkBox_BarcodeShowtext.Name = "checkBox_BarcodeShowtext";
            this.checkBox_BarcodeShowtext.Size = new System.Drawing.Size( 159, 17 );
            this.checkBox_BarcodeShowtext.TabIndex = 36;
            this.checkBox_BarcodeShowtext.Text = "Display Text Below Barcode";
            this.checkBox_BarcodeShowtext.UseVisualStyleBackColor = true;
            this.checkBox_BarcodeShowtext.Visible = false;
            // 
            // label20
            // 
            this.label20.AutoSize = true;
            this.label20.Location = new System.Drawing.Point( 2, 96 );
            this.label20.Name = "label20";
            this.label20.Size = new System.Drawing.Size( 58, 13 );
            this.label20.TabIndex = 35;
            this.label20.Text = "Expression";
            this.label20.Visible = false;
            // 
            // label15
            // 
            this.label15.AutoSize = true;
            this.label15.Location = new System.Drawing.Point( 63, 123 );
            this.label15.Name = "label15";
            this.label15.Size = new System.Drawing.Size( 15, 13 );
            this.label15.TabIndex = 31;
            this.label15.Text = "w";
            this.label15.Visible = false;
            // 
            // label14
            // 
            this.label14.AutoSize = true;
            this.label14.Location = new System.Drawing.Point( 135, 149 );
            this.label14.Name = "label14";
            this.label14.Size = new System.Drawing.Size( 12, 13 );
            this.label14.TabIndex = 30;
            this.label14.Text = "y";
            this.label14.Visible = false;
            // 
            // label12
            // 
            this.label12.AutoSize = true;
            this.label12.Location = new System.Drawing.Point( 63, 149 );
            this.label12.Name = "label12";
            this.label12.Size = new System.Drawing.Size( 12, 13 );
            this.label12.TabIndex = 29;
            this.label12.Text = "x";
            this.label12.Visible = false;
            // 
            // textBox_BarcodeYPosition
            // 
            this.textBox_BarcodeYPosition.Location = new System.Drawing.Point( 150, 145 );
            this.textBox_BarcodeYPosition.Name = "textBox_BarcodeYPosition";
            this.textBox_BarcodeYPosition.Size = new System.Drawing.Size( 48, 20 );
            this.textBox_BarcodeYPosition.TabIndex = 28;
            this.textBox_BarcodeYPosition.Visible = false;
            // 
            // label13
            // 
            this.label13.AutoSize = true;
            this.label13.Location = new System.Drawing.Point( 3, 149 );
            this.label13.Name = "label13";
            this.label13.Size = new System.Drawing.Size( 44, 13 );
            this.label13.TabIndex = 27;
            this.label13.Text = "Position";
            this.label13.Visible = false;
            // 
            // textBox_BarcodeXPosition
            // 
            this.textBox_BarcodeXPosition.Location = new System.Drawing.Point( 79, 145 );
            this.textBox_BarcodeXPosition.Name = "textBox_BarcodeXPosition";
            this.textBox_BarcodeXPosition.Size = new System.Drawing.Size( 48, 20 );
            this.textBox_BarcodeXPosition.TabIndex = 26;
            this.textBox_BarcodeXPosition.Visible = false;
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.Location = new System.Drawing.Point( 135, 123 );
            this.label8.Name = "label8";
            this.label8.Size = new System.Drawing.Size( 13, 13 );
            this.label8.TabIndex = 25;
            this.label8.Text = "h";
            this.label8.Visible = false;
            // 
            // textBox_BarcodeHeight
            // 
            this.textBox_BarcodeHeight.Location = new System.Drawing.Point( 150, 119 );
            this.textBox_BarcodeHeight.Name = "textBox_BarcodeHeight";
            this.textBox_BarcodeHeight.Size = new System.Drawing.Size( 48, 20 );
            this.textBox_BarcodeHeight.TabIndex = 24;
            this.textBox_BarcodeHeight.Visible = false;
            // 
            // label7
            // 
            this.label7.AutoSize = true;
            this.label7.Location = new System.Drawing.Point( 3, 200 );
            this.label7.Name = "label7";
            this.label7.Size = new System.Drawing.Size( 58, 13 );
            this.label7.TabIndex = 23;
            this.label7.Text = "Orientation";
            this.label7.Visible = false;
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Location = new System.Drawing.Point( 3, 175 );
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size( 31, 13 );
            this.label6.TabIndex = 21;
            this.label6.Text = "Color";
            this.label6.Visible = false;
            // 
            // colorPicker_BarcodeColor
            // 
            this.colorPicker_BarcodeColor.BackColor = System.Drawing.SystemColors.Window;
            this.colorPicker_BarcodeColor.Context = null;
            this.colorPicker_BarcodeColor.ForeColor = System.Drawing.SystemColors.WindowText;
            this.colorPicker_BarcodeColor.Location = new System.Drawing.Point( 66, 171 );
            this.colorPicker_BarcodeColor.Name = "colorPicker_BarcodeColor";
            this.colorPicker_BarcodeColor.ReadOnly = false;
            this.colorPicker_BarcodeColor.Size = new System.Drawing.Size( 132, 20 );
            this.colorPicker_BarcodeColor.TabIndex = 20;
            this.colorPicker_BarcodeColor.Text = "Black";
            this.colorPicker_BarcodeColor.Value = System.Drawing.Color.Black;
            this.colorPicker_BarcodeColor.Visible = false;
            // 
            // label5
            // 
            this.label5.AutoSize = true;
            this.label5.Location = new System.Drawing.Point( 3, 43 );
            this.label5.Name = "label5";
            this.label5.Size = new System.Drawing.Size( 58, 13 );
            this.label5.TabIndex = 19;
            this.label5.Text = "Symbology";
            // 
            // comboBox_BarcodeSymbology
            // 
            this.comboBox_BarcodeSymbology.FormattingEnabled = true;
            this.comboBox_BarcodeSymbology.Location = new System.Drawing.Point( 66, 39 );
            this.comboBox_BarcodeSymbology.Name = "comboBox_BarcodeSymbology";
            this.comboBox_BarcodeSymbology.Size = new System.Drawing.Size( 132, 21 );
            this.comboBox_BarcodeSymbology.TabIndex = 18;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.Location = new System.Drawing.Point( 2, 122 );
            this.label4.Name = "label4";
            this.label4.Size = new System.Drawing.Size( 27, 13 );
            this.label4.TabIndex = 6;
            this.label4.Text = "Size";
            this.label4.Visible = false;
            // 
            // textBox_BarcodeWidth
            // 
            this.textBox_BarcodeWidth.Location = new System.Drawing.Point( 79, 119 );
            this.textBox_BarcodeWidth.Name = "textBox_BarcodeWidth";
            this.textBox_BarcodeWidth.Size = new System.Drawing.Size( 48, 20 );
            this.textBox_BarcodeWidth.TabIndex = 0;
            this.textBox_BarcodeWidth.Visible = false;
            // 
            // textBox_BarcodeExpression
            // 
            this.textBox_BarcodeExpression.Location = new System.Drawing.Point( 66, 93 );
            this.textBox_BarcodeExpression.Name = "textBox_BarcodeExpression";
            this.textBox_BarcodeExpression.ReadOnly = true;
            this.textBox_BarcodeExpression.Size = new System.Drawing.Size( 132, 20 );
            this.textBox_BarcodeExpression.TabIndex = 34;
            this.textBox_BarcodeExpression.Text = "Click to Edit";
            this.textBox_BarcodeExpression.TextAlign = System.Windows.Forms.HorizontalAlignment.Center;
            this.textBox_BarcodeExpression.Visible = false;
            this.textBox_BarcodeExpression.Click += new System.EventHandler( this.textBox_BarcodeExpression_Click );
            // 
            // groupBox_TextProperties
            // 
            this.groupBox_TextProperties.BackColor = System.Drawing.SystemColors.Control;
            this.groupBox_TextProperties.Controls.Add( this.numericUpDown_TextOrientation );
            this.groupBox_TextProperties.Controls.Add( this.label21 );
            this.groupBox_TextProperties.Controls.Add( this.label25 );
            this.groupBox_TextProperties.Controls.Add( this.label24 );
            this.groupBox_TextProperties.Controls.Add( this.colorPicker_StaticTextBackColor );
            this.groupBox_TextProperties.Controls.Add( this.label16 );
            this.groupBox_TextProperties.Controls.Add( this.fontPicker_StaticTextFont );
            this.groupBox_TextProperties.Controls.Add( this.label23 );
            this.groupBox_TextProperties.Controls.Add( this.textBox_StaticTextValue );
            this.groupBox_TextProperties.Controls.Add( this.label17 );
            this.groupBox_TextProperties.Controls.Add( this.label18 );
            this.groupBox_TextProperties.Controls.Add( this.textBox_StaticTextYPosition );
            this.groupBox_TextProperties.Controls.Add( this.label19 );
            this.groupBox_TextProperties.Controls.Add( this.textBox_StaticTextXPosition );
            this.groupBox_TextProperties.Controls.Add( this.label22 );
            this.groupBox_TextProperties.Controls.Add( this.colorPicker_StaticTextForeColor );
            this.groupBox_TextProperties.Location = new System.Drawing.Point( 3, 231 );
            this.groupBox_TextProperties.Name = "groupBox_TextProperties";
            this.groupBox_TextProperties.Size = new System.Drawing.Size( 210, 229 );
            this.groupBox_TextProperties.TabIndex = 31;
            this.groupBox_TextProperties.TabStop = false;
            this.groupBox_TextProperties.Text = "Properties";
            this.groupBox_TextProperties.Visible = false;
            // 
            // numericUpDown_TextOrientation
            // 
            this.numericUpDown_TextOrientation.Location = new System.Drawing.Point( 69, 147 );
            this.numericUpDown_TextOrientation.Maximum = new decimal( new int[] {
            360,
            0,
            0,
            0} );
            this.numericUpDown_TextOrientation.Name = "numericUpDown_TextOrientation";
            this.numericUpDown_TextOrientation.Size = new System.Drawing.Size( 60, 20 );
            this.numericUpDown_TextOrientation.TabIndex = 42;
            this.numericUpDown_TextOrientation.Value = new decimal( new int[] {
            90,
            0,
            0,
            0} );
            // 
            // label21
            // 
            this.label21.AutoSize = true;
            this.label21.Location = new System.Drawing.Point( 137, 149 );
            this.label21.Name = "label21";
            this.label21.Size = new System.Drawing.Size( 45, 13 );
            this.label21.TabIndex = 41;
            this.label21.Text = "degrees";
            // 
            // label25
            // 
            this.label25.AutoSize = true;
            this.label25.Location = new System.Drawing.Point( 5, 150 );
            this.label25.Name = "label25";
            this.label25.Size = new System.Drawing.Size( 58, 13 );
            this.label25.TabIndex = 40;
            this.label25.Text = "Orientation";
            // 
            // label24
            // 
            this.label24.AutoSize = true;
            this.label24.Location = new System.Drawing.Point( 6, 121 );
            this.label24.Name = "label24";
            this.label24.Size = new System.Drawing.Size( 56, 13 );
            this.label24.TabIndex = 37;
            this.label24.Text = "BackColor";
            // 
            // colorPicker_StaticTextBackColor
            // 
            this.colorPicker_StaticTextBackColor.BackColor = System.Drawing.SystemColors.Window;
            this.colorPicker_StaticTextBackColor.Context = null;
            this.colorPicker_StaticTextBackColor.ForeColor = System.Drawing.SystemColors.WindowText;
            this.colorPicker_StaticTextBackColor.Location = new System.Drawing.Point( 69, 121 );
            this.colorPicker_StaticTextBackColor.Name = "colorPicker_StaticTextBackColor";
            this.colorPicker_StaticTextBackColor.ReadOnly = false;
            this.colorPicker_StaticTextBackColor.Size = new System.Drawing.Size( 132, 20 );
            this.colorPicker_StaticTextBackColor.TabIndex = 36;
            this.colorPicker_StaticTextBackColor.Text = "White";
            this.colorPicker_StaticTextBackColor.Value = System.Drawing.Color.White;
            // 
            // label16
            // 
            this.label16.AutoSize = true;
            this.label16.Location = new System.Drawing.Point( 6, 43 );
            this.label16.Name = "label16";
            this.label16.Size = new System.Drawing.Size( 28, 13 );
            this.label16.TabIndex = 35;
            this.label16.Text = "Font";
            // 
            // fontPicker_StaticTextFont
            // 
            this.fontPicker_StaticTextFont.BackColor = System.Drawing.SystemColors.Window;
            this.fontPicker_StaticTextFont.Context = null;
            this.fontPicker_StaticTextFont.ForeColor = System.Drawing.SystemColors.WindowText;
            this.fontPicker_StaticTextFont.Location = new System.Drawing.Point( 69, 43 );
            this.fontPicker_StaticTextFont.Name = "fontPicker_StaticTextFont";
            this.fontPicker_StaticTextFont.ReadOnly = false;
            this.fontPicker_StaticTextFont.Size = new System.Drawing.Size( 132, 20 );
            this.fontPicker_StaticTextFont.TabIndex = 34;
            this.fontPicker_StaticTextFont.Text = "Microsoft Sans Serif, 8.25pt";
            this.fontPicker_StaticTextFont.Value = new System.Drawing.Font( "Microsoft Sans Serif", 8.25F );
            // 
            // label23
            // 
            this.label23.AutoSize = true;
            this.label23.Location = new System.Drawing.Point( 6, 17 );
            this.label23.Name = "label23";
            this.label23.Size = new System.Drawing.Size( 28, 13 );
            this.label23.TabIndex = 33;
            this.label23.Text = "Text";
            // 
            // textBox_StaticTextValue
            // 
            this.textBox_StaticTextValue.Location = new System.Drawing.Point( 69, 17 );
            this.textBox_StaticTextValue.Name = "textBox_StaticTextValue";
            this.textBox_StaticTextValue.Size = new System.Drawing.Size( 132, 20 );
            this.textBox_StaticTextValue.TabIndex = 32;
            // 
            // label17
            // 
            this.label17.AutoSize = true;
            this.label17.Location = new System.Drawing.Point( 138, 72 );
            this.label17.Name = "label17";
            this.label17.Size = new System.Drawing.Size( 12, 13 );
            this.label17.TabIndex = 30;
            this.label17.Text = "y";
            // 
            // label18
            // 
            this.label18.AutoSize = true;
            this.label18.Location = new System.Drawing.Point( 66, 72 );
            this.label18.Name = "label18";
            this.label18.Size = new System.Drawing.Size( 12, 13 );
            this.label18.TabIndex = 29;
            this.label18.Text = "x";
            // 
            // textBox_StaticTextYPosition
            // 
            this.textBox_StaticTextYPosition.Location = new System.Drawing.Point( 153, 69 );
            this.textBox_StaticTextYPosition.Name = "textBox_StaticTextYPosition";
            this.textBox_StaticTextYPosition.Size = new System.Drawing.Size( 48, 20 );
            this.textBox_StaticTextYPosition.TabIndex = 28;
            // 
            // label19
            // 
            this.label19.AutoSize = true;
            this.label19.Location = new System.Drawing.Point( 6, 69 );
            this.label19.Name = "label19";
            this.label19.Size = new System.Drawing.Size( 44, 13 );
            this.label19.TabIndex = 27;
            this.label19.Text = "Position";
            // 
            // textBox_StaticTextXPosition
            // 
            this.textBox_StaticTextXPosition.Location = new System.Drawing.Point( 82, 69 );
            this.textBox_StaticTextXPosition.Name = "textBox_StaticTextXPosition";
            this.textBox_StaticTextXPosition.Size = new System.Drawing.Size( 48, 20 );
            this.textBox_StaticTextXPosition.TabIndex = 26;
            // 
            // label22
            // 
            this.label22.AutoSize = true;
            this.label22.Location = new System.Drawing.Point( 6, 95 );
            this.label22.Name = "label22";
            this.label22.Size = new System.Drawing.Size( 52, 13 );
            this.label22.TabIndex = 21;
            this.label22.Text = "ForeColor";
            // 
            // colorPicker_StaticTextForeColor
            // 
            this.colorPicker_StaticTextForeColor.BackColor = System.Drawing.SystemColors.Window;
            this.colorPicker_StaticTextForeColor.Context = null;
            this.colorPicker_StaticTextForeColor.ForeColor = System.Drawing.SystemColors.WindowText;
            this.colorPicker_StaticTextForeColor.Location = new System.Drawing.Point( 69, 95 );
            this.colorPicker_StaticTextForeColor.Name = "colorPicker_StaticTextForeColor";
            this.colorPicker_StaticTextForeColor.ReadOnly = false;
            this.colorPicker_StaticTextForeColor.Size = new System.Drawing.Size( 132, 20 );
            this.colorPicker_StaticTextForeColor.TabIndex = 20;
            this.colorPicker_StaticTextForeColor.Text = "White";
            this.colorPicker_StaticTextForeColor.Value = System.Drawing.Color.White;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.Control;
            this.panel1.Controls.Add( this.label11 );
            this.panel1.Controls.Add( this.label9 );
            this.panel1.Controls.Add( this.textBox_LabelHeight );
            this.panel1.Controls.Add( this.label10 );
            this.panel1.Controls.Add( this.textBox_LabelWidth );
            this.panel1.Controls.Add( this.label2 );
            this.panel1.Controls.Add( this.label1 );
            this.panel1.Controls.Add( this.textBox_LabelDescription );
            this.panel1.Controls.Add( this.colorPicker_BackgroundColor );
            this.panel1.Controls.Add( this.groupBox_Add );
            this.panel1.Controls.Add( this.groupBox_BarcodeProperties );
            this.panel1.Controls.Add( this.groupBox_TextProperties );
            this.panel1.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel1.Location = new System.Drawing.Point( 553, 0 );
            this.panel1.Name = "panel1";
            this.panel1.Size = new System.Drawing.Size( 215, 500 );
            this.panel1.TabIndex = 12;
            // 
            // label11
            // 
            this.label11.AutoSize = true;
            this.label11.Location = new System.Drawing.Point( 172, 89 );
            this.label11.Name = "label11";
            this.label11.Size = new System.Drawing.Size( 38, 13 );
            this.label11.TabIndex = 30;
            this.label11.Text = "inches";
            this.label11.Visible = false;
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Location = new System.Drawing.Point( 101, 89 );
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size( 14, 13 );
            this.label9.TabIndex = 29;
            this.label9.Text = "X";
            this.label9.Visible = false;
            // 
            // textBox_LabelHeight
            // 
            this.textBox_LabelHeight.Location = new System.Drawing.Point( 121, 86 );
            this.textBox_LabelHeight.Name = "textBox_LabelHeight";
            this.textBox_LabelHeight.Size = new System.Drawing.Size( 45, 20 );
            this.textBox_LabelHeight.TabIndex = 28;
            this.textBox_LabelHeight.Text = "2.5";
            this.textBox_LabelHeight.Visible = false;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.Location = new System.Drawing.Point( 3, 86 );
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size( 27, 13 );
            this.label10.TabIndex = 27;
            this.label10.Text = "Size";
            this.label10.Visible = false;
            // 
            // textBox_LabelWidth
            // 
            this.textBox_LabelWidth.Location = new System.Drawing.Point( 50, 86 );
            this.textBox_LabelWidth.Name = "textBox_LabelWidth";
            this.textBox_LabelWidth.Size = new System.Drawing.Size( 45, 20 );
            this.textBox_LabelWidth.TabIndex = 26;
            this.textBox_LabelWidth.Text = "4";
            this.textBox_LabelWidth.Visible = false;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point( 3, 3 );
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size( 60, 13 );
            this.label2.TabIndex = 16;
            this.label2.Text = "Description";
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point( 3, 57 );
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size( 92, 13 );
            this.label1.TabIndex = 15;
            this.label1.Text = "Background Color";
            this.label1.Visible = false;
            // 
            // colorPicker_BackgroundColor
            // 
            this.colorPicker_BackgroundColor.BackColor = System.Drawing.SystemColors.Window;
            this.colorPicker_BackgroundColor.Context = null;
            this.colorPicker_BackgroundColor.ForeColor = System.Drawing.SystemColors.WindowText;
            this.colorPicker_BackgroundColor.Location = new System.Drawing.Point( 101, 57 );
            this.colorPicker_BackgroundColor.Name = "colorPicker_BackgroundColor";
            this.colorPicker_BackgroundColor.ReadOnly = false;
            this.colorPicker_BackgroundColor.Size = new System.Drawing.Size( 106, 20 );
            this.colorPicker_BackgroundColor.TabIndex = 4;
            this.colorPicker_BackgroundColor.Text = "White";
            this.colorPicker_BackgroundColor.Value = System.Drawing.Color.White;
            this.colorPicker_BackgroundColor.Visible = false;
            // 
            // groupBox_Add
            // 
            this.groupBox_Add.Controls.Add( this.button_AddBarcode );
            this.groupBox_Add.Controls.Add( this.button_AddText );
            this.groupBox_Add.Controls.Add( this.button_AddImage );
            this.groupBox_Add.Enabled = false;
            this.groupBox_Add.Location = new System.Drawing.Point( 6, 124 );
            this.groupBox_Add.Name = "groupBox_Add";
            this.groupBox_Add.Size = new System.Drawing.Size( 200, 84 );
            this.groupBox_Add.TabIndex = 32;
            this.groupBox_Add.TabStop = false;
            this.groupBox_Add.Text = "Add New";
            this.groupBox_Add.Visible = false;
            // 
            // button_AddBarcode
            // 
            this.button_AddBarcode.Location = new System.Drawing.Point( 11, 19 );
            this.button_AddBarcode.Name = "button_AddBarcode";
            this.button_AddBarcode.Size = new System.Drawing.Size( 78, 23 );
            this.button_AddBarcode.TabIndex = 12;
            this.button_AddBarcode.Text = "Barcode";
            this.button_AddBarcode.UseVisualStyleBackColor = true;
            this.button_AddBarcode.Click += new System.EventHandler( this.button_AddBarcode_Click );
            // 
            // button_AddText
            // 
            this.button_AddText.Location = new System.Drawing.Point( 95, 19 );
            this.button_AddText.Name = "button_AddText";
            this.button_AddText.Size = new System.Drawing.Size( 78, 23 );
            this.button_AddText.TabIndex = 13;
            this.button_AddText.Text = "Static Text";
            this.button_AddText.UseVisualStyleBackColor = true;
            this.button_AddText.Click += new System.EventHandler( this.button_AddText_Click );
            // 
            // button_AddImage
            // 
            this.button_AddImage.Location = new System.Drawing.Point( 11, 48 );
            this.button_AddImage.Name = "button_AddImage";
            this.button_AddImage.Size = new System.Drawing.Size( 78, 23 );
            this.button_AddImage.TabIndex = 14;
            this.button_AddImage.Text = "Image";
            this.button_AddImage.UseVisualStyleBackColor = true;
            this.button_AddImage.Visible = false;
            // 
            // sizeablePanel_Label
            // 
            this.sizeablePanel_Label.BackColor = System.Drawing.Color.White;
            this.sizeablePanel_Label.Location = new System.Drawing.Point( 3, 3 );
            this.sizeablePanel_Label.Name = "sizeablePanel_Label";
            this.sizeablePanel_Label.Size = new System.Drawing.Size( 458, 265 );
            this.sizeablePanel_Label.TabIndex = 10;
            // 
            // LabelBuilder
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF( 6F, 13F );
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add( this.sizeablePanel_Label );
            this.Controls.Add( this.panel1 );
            this.Name = "LabelBuilder";
            this.Size = new System.Drawing.Size( 768, 500 );
            this.Enter += new System.EventHandler( this.LabelBuilder_Enter );
            this.Leave += new System.EventHandler( this.LabelBuilder_Leave );
            this.groupBox_BarcodeProperties.ResumeLayout( false );
            this.groupBox_BarcodeProperties.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown_BarcodeOrientation)).EndInit();
            this.groupBox_TextProperties.ResumeLayout( false );
            this.groupBox_TextProperties.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.numericUpDown_TextOrientation)).EndInit();
            this.panel1.ResumeLayout( false );
            this.panel1.PerformLayout();
            this.groupBox_Add.ResumeLayout( false );
            this.ResumeLayout( false );

        }
        #endregion

        private System.Windows.Forms.Button button_AddImage;
        private System.Windows.Forms.Button button_AddText;
        private System.Windows.Forms.Button button_AddBarcode;
        private System.Windows.Forms.GroupBox groupBox_TextProperties;
        private System.Windows.Forms.Label label17;
        private System.Windows.Forms.Label label18;
        private System.Windows.Forms.TextBox textBox_StaticTextYPosition;
        private System.Windows.Forms.Label label19;
        private System.Windows.Forms.TextBox textBox_StaticTextXPosition;
        private System.Windows.Forms.Label label22;
        private ALRATRA.Windows.Forms.ColorPicker colorPicker_StaticTextForeColor;
        private System.Windows.Forms.Label label15;
        private System.Windows.Forms.Label label14;
        private System.Windows.Forms.Label label12;
        private System.Windows.Forms.TextBox textBox_BarcodeYPosition;
        private System.Windows.Forms.Label label13;
        private System.Windows.Forms.TextBox textBox_BarcodeXPosition;
        private System.Windows.Forms.Label label8;
        private System.Windows.Forms.TextBox textBox_BarcodeHeight;
        private System.Windows.Forms.Label label7;
        private System.Windows.Forms.Label label6;
        private ALRATRA.Windows.Forms.ColorPicker colorPicker_BarcodeColor;
        private System.Windows.Forms.Label label5;
        private System.Windows.Forms.ComboBox comboBox_BarcodeSymbology;
        private System.Windows.Forms.Label label11;
        private System.Windows.Forms.Label label9;
        private System.Windows.Forms.TextBox textBox_LabelHeight;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.TextBox textBox_LabelWidth;
        private System.Windows.Forms.Label label23;
        private System.Windows.Forms.TextBox textBox_StaticTextValue;
        private System.Windows.Forms.Label label16;
        private ALRATRA.Windows.Forms.FontPicker fontPicker_StaticTextFont;
        private System.Windows.Forms.GroupBox groupBox_Add;
        private System.Windows.Forms.Label label20;
        private System.Windows.Forms.TextBox textBox_BarcodeExpression;
        private System.Windows.Forms.CheckBox checkBox_BarcodeShowtext;
        private System.Windows.Forms.NumericUpDown numericUpDown_BarcodeOrientation;
        private System.Windows.Forms.Label label3;
        private System.Windows.Forms.Label label24;
        private ALRATRA.Windows.Forms.ColorPicker colorPicker_StaticTextBackColor;
        private ALRATRA.Windows.Forms.SizeablePanel sizeablePanel_Label;
        private System.Windows.Forms.NumericUpDown numericUpDown_TextOrientation;
        private System.Windows.Forms.Label label21;
        private System.Windows.Forms.Label label25;
        private System.Windows.Forms.Label label26;
        private System.Windows.Forms.TextBox textBox_BarcodeText;
        private System.Windows.Forms.Label label27;
        private System.Windows.Forms.ComboBox comboBox_BarcodeType;

        #endregion
    }
}
