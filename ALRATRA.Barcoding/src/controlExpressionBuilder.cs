using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace ALRATRA.Barcoding
{
    /// <summary>
    /// Edits the regular expression of a barcode: the properties of its type are named groups of
    /// the expression, and the list shows what the expression reads from the barcode's sample text.
    /// </summary>
    [System.ComponentModel.ToolboxItem(false)]
    public class controlExpressionBuilder : UserControl
    {
        private readonly TextBox textBox_Sample = new TextBox { Location = new Point(150, 10), Width = 500 };
        private readonly TextBox textBox_Expression = new TextBox { Location = new Point(150, 40), Width = 500 };
        private readonly Label label_Properties = new Label { Location = new Point(10, 70), Size = new Size(640, 40) };
        private readonly ListView listView_Result = new ListView { Location = new Point(10, 115), Size = new Size(640, 200), View = View.Details };
        private Barcode _barcode;

        public controlExpressionBuilder()
        {
            Controls.Add(new Label { Text = "Sample barcode", Location = new Point(10, 13), AutoSize = true });
            Controls.Add(new Label { Text = "Regular expression", Location = new Point(10, 43), AutoSize = true });
            Controls.AddRange(new Control[] { textBox_Sample, textBox_Expression, label_Properties, listView_Result });
            listView_Result.Columns.Add("Property", 200);
            listView_Result.Columns.Add("Value", 400);
        }

        public Barcode Barcode
        {
            get { return _barcode; }
            set
            {
                // The handler is removed from the old barcode first, so a replaced barcode no
                // longer refreshes this control.
                if (_barcode != null)
                    _barcode.PropertyChanged -= Barcode_PropertyChanged;
                // Both bindings are cleared before binding the new barcode, because binding Text
                // twice on the same box throws.
                textBox_Sample.DataBindings.Clear();
                textBox_Expression.DataBindings.Clear();
                _barcode = value;
                if (_barcode != null)
                {
                    // With OnPropertyChanged, each keystroke is written into the barcode. Its
                    // PropertyChanged event then refreshes the result list.
                    textBox_Sample.DataBindings.Add("Text", _barcode, "Text", false, DataSourceUpdateMode.OnPropertyChanged, "");
                    textBox_Expression.DataBindings.Add("Text", _barcode, "Expression", false, DataSourceUpdateMode.OnPropertyChanged, "");
                    _barcode.PropertyChanged += Barcode_PropertyChanged;
                }
                ShowResult();
            }
        }

        private void Barcode_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            ShowResult();
        }

        private void ShowResult()
        {
            listView_Result.Items.Clear();
            // With no barcode, only the list is cleared and the label keeps its previous text.
            if (_barcode == null)
                return;
            label_Properties.Text = "Properties of " + _barcode.Type + ", as named groups (?<Name>...): " + string.Join(", ", TypeList.GetProperties(_barcode.Type));
            try
            {
                // An invalid pattern raises ArgumentException and is shown as a row instead of
                // being thrown. Other exceptions propagate out of the setter or the event handler.
                foreach (KeyValuePair<string, string> property in _barcode.Parse(_barcode.Text))
                    listView_Result.Items.Add(new ListViewItem(new[] { property.Key, property.Value }));
            }
            catch (ArgumentException ex)
            {
                listView_Result.Items.Add(new ListViewItem(new[] { "Invalid expression", ex.Message }));
            }
        }
    }

    /// <summary>
    /// Dialog around a controlExpressionBuilder for one barcode.
    /// </summary>
    public class ExpressionBuilder : Form
    {
        public ExpressionBuilder(Barcode barcode)
        {
            Text = "Barcode expression";
            ClientSize = new Size(680, 370);
            StartPosition = FormStartPosition.CenterParent;
            Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(580, 335) };
            // Docked to the top, the builder takes the first 325 pixels, and the OK button sits
            // below it at y 335.
            Controls.Add(new controlExpressionBuilder { Barcode = barcode, Dock = DockStyle.Top, Height = 325 });
            Controls.Add(ok);
            // The bindings write edits into the barcode as they are typed, so closing the dialog
            // in any way keeps them.
            AcceptButton = ok;
        }
    }
}
