using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using DevExpress.DXCore.Controls.XtraWizard;
using ALRATRA.Logging;

namespace ALRATRA.Barcoding
{
    public class DefineBarcodePattern : Form
    {
        /// <summary>
        /// This is null on the test-only path. The definition and properties pages refuse forward
        /// navigation while it is null.
        /// </summary>
        public BarcodeLabel _currentDefinition;
        /// <summary>
        /// These invocation lists are taken from each scanner at load and reattached to it when the
        /// form closes.
        /// </summary>
        Dictionary<BarcodeScanner, Delegate[]> KnownBarcodeScannedDelegates = new Dictionary<BarcodeScanner, Delegate[]>();
        Dictionary<BarcodeScanner, Delegate[]> UnknownBarcodeScannedDelegates = new Dictionary<BarcodeScanner, Delegate[]>();
        Dictionary<BarcodeScanner, Delegate[]> NewDataAvailableDelegates = new Dictionary<BarcodeScanner, Delegate[]>();
        BarcodeLabelList _definitions;
        private WizardControl wizardControl1;
        private WelcomeWizardPage welcomeWizardPage1;
        private WizardPage wizardPage_SelectLabelProperties;
        private CompletionWizardPage completionWizardPage1;
        private WizardPage wizardPage_SelectDefinition;
        private Button button_AddDefinition;
        private ListBox listBox_Definitions;
        private WizardPage wizardPage_TestDefinition;
        private Label label_TestBarcode3Prompt;
        private TextBox textBox_TestBarcode3;
        private Label label_TestBarcode2Prompt;
        private TextBox textBox_TestBarcode2;
        private Label label4;
        private TextBox textBox_TestBarcode1;
        private Label label_DefinitionDescription;
        private Button button_DeleteDefinition;
        private Button button_EditDefinition;
        private ListView listView1;
        private ColumnHeader columnHeader_Property;
        private ColumnHeader columnHeader_Value;
        private Label label9;
        private Label label8;
        private Label label_TestBarcode3Symbology;
        private Label label_TestBarcode2Symbology;
        private Label label_TestBarcode1Symbology;
        private Button button_TestBarcodes;
        private Button button_Import;
        private Button button_Export;
        private Button button_CopyDefinition;
        private Label label10;
        private controlExpressionBuilder controlExpressionBuilder1;
        private WizardPage wizardPage_Definition;
        private LabelBuilder labelBuilder1;
        private IContainer components = null;

        public DefineBarcodePattern()
        {
            InitializeComponent();
            wizardControl1.SelectedPage = this.welcomeWizardPage1;
        }

        private void DefineBarcodePattern_Load(object sender, EventArgs e)
        {
            // Live scanner handlers are detached first, so scans made while the wizard is open
            // reach only the test page.
            RemoveScannerDelegates();
            // Cancel restores LabelList.Items from this snapshot.
            _definitions = BarcodeLabelList.FromXml(LabelList.Items.ToXml());
            RefreshDefinitionList();
        }

        void RefreshDefinitionList()
        {
            listBox_Definitions.Items.Clear();

            if (LabelList.Items.Count > 0)
            {
                foreach (var label in LabelList.Items)
                {
                    listBox_Definitions.Items.Add(label.Description);
                }
                if (listBox_Definitions.Items.Count > 0)
                {
                    // Selecting an entry raises SelectedIndexChanged, which makes that item the
                    // current definition.
                    listBox_Definitions.SelectedIndex = 0;
                    SetDefinitionButtons(true);
                }
                else
                    SetDefinitionButtons(false);
            }
            else
                SetDefinitionButtons(false);
        }

        void SetDefinitionButtons(bool value)
        {
            button_CopyDefinition.Enabled = value;
            button_EditDefinition.Enabled = value;
            button_DeleteDefinition.Enabled = value;
        }

        void RemoveScannerDelegates()
        {
            foreach (BarcodeScanner scanner in ScannerList.Items)
            {
                KnownBarcodeScannedDelegates[scanner] = scanner.OnRegularExpressionDetectedInvocationList;
                if (scanner.OnRegularExpressionDetectedInvocationList != null)
                    foreach (Delegate @delegate in scanner.OnRegularExpressionDetectedInvocationList)
                        scanner.OnRegularExpressionDetected -= (EventHandler<RegularExpressionScannedEventArgs>)@delegate;
                UnknownBarcodeScannedDelegates[scanner] = scanner.OnUnknownBarcodeScannedInvocationList;
                if (scanner.OnUnknownBarcodeScannedInvocationList != null)
                    foreach (Delegate @delegate in scanner.OnUnknownBarcodeScannedInvocationList)
                        scanner.OnUnknownBarcodeScanned -= (EventHandler<BarcodeScannedEventArgs>)@delegate;
                NewDataAvailableDelegates[scanner] = scanner.OnBarcodeScannedInvocationList;
                if (scanner.OnBarcodeScannedInvocationList != null)
                    foreach (Delegate @delegate in scanner.OnBarcodeScannedInvocationList)
                        scanner.OnBarcodeScanned -= (EventHandler<BarcodeScannedEventArgs>)@delegate;
            }
        }

        void RestoreScannerDelegates()
        {
            foreach (BarcodeScanner scanner in ScannerList.Items)
            {
                // Whatever is attached now is stripped first, including the test page handlers.
                // Only then are the saved lists reattached, because stripping after reattaching
                // would remove the restored handlers again.
                if (scanner.OnRegularExpressionDetectedInvocationList != null)
                    foreach (Delegate @delegate in scanner.OnRegularExpressionDetectedInvocationList)
                        scanner.OnRegularExpressionDetected -= (EventHandler<RegularExpressionScannedEventArgs>)@delegate;
                if (scanner.OnUnknownBarcodeScannedInvocationList != null)
                    foreach (Delegate @delegate in scanner.OnUnknownBarcodeScannedInvocationList)
                        scanner.OnUnknownBarcodeScanned -= (EventHandler<BarcodeScannedEventArgs>)@delegate;
                if (scanner.OnBarcodeScannedInvocationList != null)
                    foreach (Delegate @delegate in scanner.OnBarcodeScannedInvocationList)
                        scanner.OnBarcodeScanned -= (EventHandler<BarcodeScannedEventArgs>)@delegate;

                // Each scanner gets back the lists saved from it.
                if (KnownBarcodeScannedDelegates.TryGetValue(scanner, out Delegate[] known) && known != null)
                    foreach (Delegate @delegate in known)
                        scanner.OnRegularExpressionDetected += (EventHandler<RegularExpressionScannedEventArgs>)@delegate;
                if (UnknownBarcodeScannedDelegates.TryGetValue(scanner, out Delegate[] unknown) && unknown != null)
                    foreach (Delegate @delegate in unknown)
                        scanner.OnUnknownBarcodeScanned += (EventHandler<BarcodeScannedEventArgs>)@delegate;
                if (NewDataAvailableDelegates.TryGetValue(scanner, out Delegate[] newData) && newData != null)
                    foreach (Delegate @delegate in newData)
                        scanner.OnBarcodeScanned += (EventHandler<BarcodeScannedEventArgs>)@delegate;
            }
        }

        private void DefineBarcodePattern_FormClosing(object sender, FormClosingEventArgs e)
        {
            RestoreScannerDelegates();
        }

        private void wizardControl1_SelectedPageChanging(object sender, WizardPageChangingEventArgs e)
        {
            switch (e.Direction)
            {
                case Direction.Forward:
                    switch (e.Page.Name)
                    {
                        case "wizardPage_Definition":
                            // e.Page is the target page, and cancelling keeps the wizard on the
                            // page it is leaving.
                            if (_currentDefinition == null)
                                e.Cancel = true;
                            else
                            {
                                labelBuilder1.Label = _currentDefinition;
                            }
                            break;
                        case "wizardPage_SelectLabelProperties":
                            if (_currentDefinition == null)
                                e.Cancel = true;
                            else
                            {
                                // The definition needs at least one barcode here, and Add seeds
                                // one for this.
                                controlExpressionBuilder1.Barcode = _currentDefinition.Barcodes[0];
                            }
                            break;
                        case "wizardPage_TestDefinition":
                            if (_currentDefinition != null)
                            {
                                wizardPage_TestDefinition.AllowBack = true;
                            }
                            else
                            {
                                wizardPage_TestDefinition.AllowBack = false;
                            }

                            // These handlers are added on each forward entry to this page. They
                            // are removed on reaching the completion page, and
                            // RestoreScannerDelegates strips them on close.
                            foreach (BarcodeScanner scanner in ScannerList.Items)
                            {
                                scanner.OnBarcodeScanned += new EventHandler<BarcodeScannedEventArgs>(PageTestDefinition_OnRawDataAvailable);
                                scanner.OnRegularExpressionDetected += new EventHandler<RegularExpressionScannedEventArgs>(PageTestDefinition_OnBarcodeScanned);
                                scanner.OnUnknownBarcodeScanned += new EventHandler<BarcodeScannedEventArgs>(PageTestDefinition_OnNoBarcodeMatchFound);
                            }
                            break;
                        case "completionWizardPage1":
                            try
                            {
                                // Cancel is turned off once the definition is saved here, because
                                // the Cancel snapshot already includes the change.
                                completionWizardPage1.AllowCancel = false;
                                SaveCurrentDefinition();

                                // The Previous button becomes "Start Over", and going back from
                                // here is sent to the list page.
                                wizardControl1.PreviousText = "Start Over";
                                ClearTestBarcodes();
                                RefreshDefinitionList();

                                foreach (BarcodeScanner scanner in ScannerList.Items)
                                {
                                    scanner.OnBarcodeScanned -= new EventHandler<BarcodeScannedEventArgs>(PageTestDefinition_OnRawDataAvailable);
                                    scanner.OnRegularExpressionDetected -= new EventHandler<RegularExpressionScannedEventArgs>(PageTestDefinition_OnBarcodeScanned);
                                    scanner.OnUnknownBarcodeScanned -= new EventHandler<BarcodeScannedEventArgs>(PageTestDefinition_OnNoBarcodeMatchFound);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogException(ex);
                            }
                            break;
                    }
                    break;
                case Direction.Backward:
                    switch (e.Page.Name)
                    {
                        // Moving back onto the test page comes from the completion page, whose
                        // Previous button reads "Start Over". The move is sent to the list page
                        // instead, and the caption is reset.
                        case "wizardPage_TestDefinition":
                            wizardControl1.PreviousText = "Back";
                            e.Page = wizardPage_SelectDefinition;
                            break;
                    }
                    break;
            }
        }

        private void WizardPage_SelectDefinitionOnPageCommit(object sender, EventArgs e)
        {
            SaveCurrentDefinition();
        }

        private void ClearTestBarcodes()
        {
            textBox_TestBarcode1.Clear();
            label_TestBarcode1Symbology.Text = "";
            textBox_TestBarcode2.Clear();
            label_TestBarcode2Symbology.Text = "";
            textBox_TestBarcode3.Clear();
            label_TestBarcode3Symbology.Text = "";
        }

        void SaveCurrentDefinition()
        {
            if (LabelList.Items.Contains(_currentDefinition))
            {
                LabelList.Items.DefinitionModified(_currentDefinition);
            }
            else if (_currentDefinition != null)
            {
                //adding new definition.
                int countIdentical = LabelList.Items.Count(d => d.Description == _currentDefinition?.Description);

                if (countIdentical > 0)
                {
                    _currentDefinition.Description += "(Copy #" + countIdentical + ")";
                }
                // Counting happens before the add, so the new definition is not yet among the
                // matches. No match adds it unchanged, and any match renames it first: one
                // existing "Pallet" entry turns it into "Pallet(Copy #1)", two into
                // "Pallet(Copy #2)".
                LabelList.Items.Add(_currentDefinition);
            }
            // Cancel restores this snapshot, so Cancel discards only the changes made since the
            // last save, delete or import.
            _definitions = BarcodeLabelList.FromXml(LabelList.Items.ToXml());
        }

        void PageTestDefinition_OnNoBarcodeMatchFound(object sender, EventArgs e)
        {
            // Scanner events can arrive off the UI thread, so the call is re-posted through Invoke
            // before any control is touched.
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler(PageTestDefinition_OnNoBarcodeMatchFound), sender, e);
                return;
            }

            var scanner = sender as BarcodeScanner;
            if (scanner != null)
            {
                // An unknown barcode is also checked against the definition being edited. A match
                // then shows its type and parsed fields instead of the no-match message.
                if (_currentDefinition != null && _currentDefinition.IsMatch(scanner.Symbology, scanner.Data))
                {
                    foreach (var barcode in _currentDefinition.Barcodes)
                    {
                        if (barcode.IsMatch(scanner.Symbology, scanner.Data))
                        {
                            PageTestDefinition_OnBarcodeScanned(scanner, new RegularExpressionScannedEventArgs(barcode.Type, scanner.Data, barcode.Parse(scanner.Data)));
                            return;
                        }
                    }
                }
            }
            label_DefinitionDescription.Text = "No matching definition.";
            label_DefinitionDescription.Visible = true;
        }

        void PageTestDefinition_OnBarcodeScanned(object sender, RegularExpressionScannedEventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke((MethodInvoker)(() => PageTestDefinition_OnBarcodeScanned(sender, e)));
                return;
            }

            label_DefinitionDescription.Text = e.Type;
            label_DefinitionDescription.Visible = true;

            listView1.Items.Clear();
            foreach (KeyValuePair<string, string> kvp in e.Properties)
            {
                try
                {
                    listView1.Items.Add(new ListViewItem(new string[] { kvp.Key, kvp.Value }));
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            }
        }

        void PageTestDefinition_OnRawDataAvailable(object sender, EventArgs e)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler(PageTestDefinition_OnRawDataAvailable), sender, e);
                return;
            }

            // Fields from the previous match are cleared before the new raw data is shown.
            listView1.Items.Clear();

            var scanner = sender as BarcodeScanner;
            textBox_TestBarcode1.Text = scanner.Data;
            label_TestBarcode1Symbology.Text = scanner.Symbology.ToString();
        }

        #region wizardPage_SelectDefinition events
        private void button_Add_Click(object sender, EventArgs e)
        {
            // With three definitions, the placeholder is named "New Barcode 4". The seeded Code128
            // barcode gives the properties page a Barcodes[0] to open.
            _currentDefinition = new BarcodeLabel("New Barcode " + (LabelList.Items.Count + 1));
            _currentDefinition.Barcodes.Add(new Barcode(Symbology.Code128, "ABCDEFG 123456"));
            // This moves from the list page to the definition page, where forward navigation is
            // refused while _currentDefinition is null.
            wizardControl1.SelectedPageIndex++;
        }

        private void button_Edit_Click(object sender, EventArgs e)
        {
            // This edits the item selected in the list, which SelectedIndexChanged has already
            // placed in _currentDefinition.
            wizardControl1.SelectedPageIndex++;
        }

        private void button_DeleteDefinition_Click(object sender, EventArgs e)
        {
            if (listBox_Definitions.SelectedIndex >= 0)
            {
                // RefreshDefinitionList fills the list box in LabelList order, so the selected
                // index points to the same item in both.
                LabelList.Items.RemoveAt(listBox_Definitions.SelectedIndex);
                _definitions = BarcodeLabelList.FromXml(LabelList.Items.ToXml());
            }
            RefreshDefinitionList();
        }

        private void listBox_Definitions_SelectedIndexChanged(object sender, EventArgs e)
        {
            try
            {
                if (listBox_Definitions.SelectedIndex >= 0)
                    _currentDefinition = LabelList.Items[listBox_Definitions.SelectedIndex];
            }
            catch { }
        }
        #endregion

        private void wizardControl1_CancelClick(object sender, CancelEventArgs e)
        {
            DialogResult = DialogResult.Cancel;
            // LabelList.Items is replaced with a list rebuilt from the snapshot taken at load or
            // at the last save.
            LabelList.Items = BarcodeLabelList.FromXml(_definitions.ToXml());

            Close();
        }

        public Bitmap GetPicture(string picturename)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // The name must be the full manifest resource name, and the caller owns the returned
            // bitmap.
            Stream stream = asm.GetManifestResourceStream(picturename);
            return new Bitmap(stream);
        }

        #region wizardPage_SelectDefinition events
        private void button_TestBarcodes_Click(object sender, EventArgs e)
        {
            // Null marks test-only mode: the test page disables Back, and matches come from the
            // scanners alone.
            _currentDefinition = null;
            wizardControl1.SelectedPage = wizardPage_TestDefinition;
        }

        private void button_Export_Click(object sender, EventArgs e)
        {
            formImportExportBarcodeLabels.Export();
        }

        private void button_Import_Click(object sender, EventArgs e)
        {
            formImportExportBarcodeLabels.Import();
            // The selected definition belongs to the list the import replaced, so it is dropped
            // rather than saved back in; the save then only refreshes the Cancel snapshot to
            // include the imported list.
            _currentDefinition = null;
            SaveCurrentDefinition();
            RefreshDefinitionList();
        }

        private void button_CopyDefinition_Click(object sender, EventArgs e)
        {
            string baseDescription = _currentDefinition.Description;
            // This counts every description that contains the base text, the original included.
            // With "Pallet" and "Pallet(Copy #1)" present, the new name is "Pallet(Copy #2)".
            int countIdentical = LabelList.Items.Count(d => d.Description.Contains(_currentDefinition.Description));
            string newDescription = baseDescription + "(Copy #" + countIdentical + ")";

            var clone = new BarcodeLabel(newDescription);
            foreach (var barcode in _currentDefinition.Barcodes)
            {
                // Each barcode is rebuilt from its string form for the clone. The clone enters
                // LabelList only when SaveCurrentDefinition runs on reaching the completion page.
                clone.Barcodes.Add(Barcode.FromString(barcode.ToString()));
            }
            _currentDefinition = clone;
            wizardControl1.SelectedPageIndex++;
        }
        #endregion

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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(DefineBarcodePattern));
            this.wizardControl1 = new WizardControl();
            this.welcomeWizardPage1 = new WelcomeWizardPage();
            this.label10 = new Label();
            this.wizardPage_SelectLabelProperties = new WizardPage();
            this.controlExpressionBuilder1 = new controlExpressionBuilder();
            this.wizardPage_SelectDefinition = new WizardPage();
            this.button_Import = new Button();
            this.button_Export = new Button();
            this.button_TestBarcodes = new Button();
            this.button_EditDefinition = new Button();
            this.button_DeleteDefinition = new Button();
            this.button_AddDefinition = new Button();
            this.listBox_Definitions = new ListBox();
            this.button_CopyDefinition = new Button();
            this.wizardPage_TestDefinition = new WizardPage();
            this.label9 = new Label();
            this.label8 = new Label();
            this.label_TestBarcode3Symbology = new Label();
            this.label_TestBarcode2Symbology = new Label();
            this.label_TestBarcode1Symbology = new Label();
            this.listView1 = new ListView();
            this.columnHeader_Property = new ColumnHeader();
            this.columnHeader_Value = new ColumnHeader();
            this.label_DefinitionDescription = new Label();
            this.label_TestBarcode3Prompt = new Label();
            this.textBox_TestBarcode3 = new TextBox();
            this.label_TestBarcode2Prompt = new Label();
            this.textBox_TestBarcode2 = new TextBox();
            this.label4 = new Label();
            this.textBox_TestBarcode1 = new TextBox();
            this.completionWizardPage1 = new CompletionWizardPage();
            this.wizardPage_Definition = new WizardPage();
            this.labelBuilder1 = new LabelBuilder();
            ((ISupportInitialize)this.wizardControl1).BeginInit();
            this.wizardControl1.SuspendLayout();
            this.welcomeWizardPage1.SuspendLayout();
            this.wizardPage_SelectLabelProperties.SuspendLayout();
            this.wizardPage_SelectDefinition.SuspendLayout();
            this.wizardPage_TestDefinition.SuspendLayout();
            this.wizardPage_Definition.SuspendLayout();
            this.SuspendLayout();
            // 
            // wizardControl1
            // 
            this.wizardControl1.Controls.Add(this.welcomeWizardPage1);
            this.wizardControl1.Controls.Add(this.wizardPage_SelectLabelProperties);
            this.wizardControl1.Controls.Add(this.wizardPage_SelectDefinition);
            this.wizardControl1.Controls.Add(this.wizardPage_TestDefinition);
            this.wizardControl1.Controls.Add(this.completionWizardPage1);
            this.wizardControl1.Controls.Add(this.wizardPage_Definition);
            this.wizardControl1.Margin = new Padding(4, 4, 4, 4);
            this.wizardControl1.Name = "wizardControl1";
            this.wizardControl1.Pages.AddRange(new BaseWizardPage[] {
                this.welcomeWizardPage1,
                this.wizardPage_SelectDefinition,
                this.wizardPage_Definition,
                this.wizardPage_SelectLabelProperties,
                this.wizardPage_TestDefinition,
                this.completionWizardPage1});
            this.wizardControl1.Text = "Define Barcode Label Patern";
            this.wizardControl1.SelectedPageChanging += new WizardPageChangingEventHandler(this.wizardControl1_SelectedPageChanging);
            this.wizardControl1.CancelClick += new CancelEventHandler(this.wizardControl1_CancelClick);
            // 
            // welcomeWizardPage1
            // 
            this.welcomeWizardPage1.AllowBack = false;
            this.welcomeWizardPage1.Controls.Add(this.label10);
            this.welcomeWizardPage1.IntroductionText = "";
            this.welcomeWizardPage1.Margin = new Padding(4, 4, 4, 4);
            this.welcomeWizardPage1.Name = "welcomeWizardPage1";
            this.welcomeWizardPage1.Text = "Barcode Label Definition Builder";
            // 
            // label10
            // 
            this.label10.BackColor = Color.Transparent;
            this.label10.Dock = DockStyle.Top;
            this.label10.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label10.Location = new Point(0, 0);
            this.label10.Margin = new Padding(4, 0, 4, 0);
            this.label10.Name = "label10";
            this.label10.Size = new Size(839, 452);
            this.label10.TabIndex = 0;
            this.label10.Text = resources.GetString("label10.Text");
            // 
            // wizardPage_SelectLabelProperties
            // 
            this.wizardPage_SelectLabelProperties.Controls.Add(this.controlExpressionBuilder1);
            this.wizardPage_SelectLabelProperties.DescriptionText = "Configure the label by adding barcodes, static text, and/or images.";
            this.wizardPage_SelectLabelProperties.Margin = new Padding(4, 4, 4, 4);
            this.wizardPage_SelectLabelProperties.Name = "wizardPage_SelectLabelProperties";
            this.wizardPage_SelectLabelProperties.Text = "Configure Barcode Label";
            // 
            // controlExpressionBuilder1
            // 
            this.controlExpressionBuilder1.BackColor = Color.Transparent;
            this.controlExpressionBuilder1.Dock = DockStyle.Fill;
            this.controlExpressionBuilder1.Location = new Point(0, 0);
            this.controlExpressionBuilder1.Margin = new Padding(5, 5, 5, 5);
            this.controlExpressionBuilder1.Name = "controlExpressionBuilder1";
            this.controlExpressionBuilder1.Size = new Size(1024, 560);
            this.controlExpressionBuilder1.TabIndex = 0;
            // 
            // wizardPage_SelectDefinition
            // 
            this.wizardPage_SelectDefinition.AllowBack = false;
            this.wizardPage_SelectDefinition.AllowNext = false;
            this.wizardPage_SelectDefinition.Controls.Add(this.button_Import);
            this.wizardPage_SelectDefinition.Controls.Add(this.button_Export);
            this.wizardPage_SelectDefinition.Controls.Add(this.button_TestBarcodes);
            this.wizardPage_SelectDefinition.Controls.Add(this.button_EditDefinition);
            this.wizardPage_SelectDefinition.Controls.Add(this.button_DeleteDefinition);
            this.wizardPage_SelectDefinition.Controls.Add(this.button_AddDefinition);
            this.wizardPage_SelectDefinition.Controls.Add(this.listBox_Definitions);
            this.wizardPage_SelectDefinition.Controls.Add(this.button_CopyDefinition);
            this.wizardPage_SelectDefinition.DescriptionText = "Add a new definiton, or Select a Barcode Label Definition from the list to edit/remove.";
            this.wizardPage_SelectDefinition.Margin = new Padding(4, 4, 4, 4);
            this.wizardPage_SelectDefinition.Name = "wizardPage_SelectDefinition";
            this.wizardPage_SelectDefinition.Text = "Select Barcode Label Definition";
            // 
            // button_Import
            // 
            this.button_Import.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button_Import.ImageKey = "(none)";
            this.button_Import.Location = new Point(637, 342);
            this.button_Import.Margin = new Padding(4, 4, 4, 4);
            this.button_Import.Name = "button_Import";
            this.button_Import.Size = new Size(136, 37);
            this.button_Import.TabIndex = 6;
            this.button_Import.Text = "Import";
            this.button_Import.TextImageRelation = TextImageRelation.TextBeforeImage;
            this.button_Import.UseVisualStyleBackColor = true;
            this.button_Import.Click += new EventHandler(this.button_Import_Click);
            // 
            // button_Export
            // 
            this.button_Export.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button_Export.Location = new Point(637, 298);
            this.button_Export.Margin = new Padding(4, 4, 4, 4);
            this.button_Export.Name = "button_Export";
            this.button_Export.Size = new Size(136, 37);
            this.button_Export.TabIndex = 5;
            this.button_Export.Text = "Export";
            this.button_Export.TextImageRelation = TextImageRelation.TextBeforeImage;
            this.button_Export.UseVisualStyleBackColor = true;
            this.button_Export.Click += new EventHandler(this.button_Export_Click);
            // 
            // button_TestBarcodes
            // 
            this.button_TestBarcodes.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button_TestBarcodes.Location = new Point(197, 442);
            this.button_TestBarcodes.Margin = new Padding(4, 4, 4, 4);
            this.button_TestBarcodes.Name = "button_TestBarcodes";
            this.button_TestBarcodes.Size = new Size(243, 43);
            this.button_TestBarcodes.TabIndex = 4;
            this.button_TestBarcodes.Text = "Test Barcode Definitions";
            this.button_TestBarcodes.UseVisualStyleBackColor = true;
            this.button_TestBarcodes.Click += new EventHandler(this.button_TestBarcodes_Click);
            // 
            // button_EditDefinition
            // 
            this.button_EditDefinition.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button_EditDefinition.Location = new Point(637, 108);
            this.button_EditDefinition.Margin = new Padding(4, 4, 4, 4);
            this.button_EditDefinition.Name = "button_EditDefinition";
            this.button_EditDefinition.Size = new Size(136, 37);
            this.button_EditDefinition.TabIndex = 3;
            this.button_EditDefinition.Text = "Edit";
            this.button_EditDefinition.UseVisualStyleBackColor = true;
            this.button_EditDefinition.Click += new EventHandler(this.button_Edit_Click);
            // 
            // button_DeleteDefinition
            // 
            this.button_DeleteDefinition.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button_DeleteDefinition.Location = new Point(637, 153);
            this.button_DeleteDefinition.Margin = new Padding(4, 4, 4, 4);
            this.button_DeleteDefinition.Name = "button_DeleteDefinition";
            this.button_DeleteDefinition.Size = new Size(136, 37);
            this.button_DeleteDefinition.TabIndex = 2;
            this.button_DeleteDefinition.Text = "Remove";
            this.button_DeleteDefinition.UseVisualStyleBackColor = true;
            this.button_DeleteDefinition.Click += new EventHandler(this.button_DeleteDefinition_Click);
            // 
            // button_AddDefinition
            // 
            this.button_AddDefinition.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button_AddDefinition.Location = new Point(637, 20);
            this.button_AddDefinition.Margin = new Padding(4, 4, 4, 4);
            this.button_AddDefinition.Name = "button_AddDefinition";
            this.button_AddDefinition.Size = new Size(136, 37);
            this.button_AddDefinition.TabIndex = 1;
            this.button_AddDefinition.Text = "Add";
            this.button_AddDefinition.UseVisualStyleBackColor = true;
            this.button_AddDefinition.Click += new EventHandler(this.button_Add_Click);
            // 
            // listBox_Definitions
            // 
            this.listBox_Definitions.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.listBox_Definitions.FormattingEnabled = true;
            this.listBox_Definitions.ItemHeight = 20;
            this.listBox_Definitions.Location = new Point(31, 20);
            this.listBox_Definitions.Margin = new Padding(4, 4, 4, 4);
            this.listBox_Definitions.Name = "listBox_Definitions";
            this.listBox_Definitions.Size = new Size(576, 344);
            this.listBox_Definitions.TabIndex = 0;
            this.listBox_Definitions.SelectedIndexChanged += new EventHandler(this.listBox_Definitions_SelectedIndexChanged);
            // 
            // button_CopyDefinition
            // 
            this.button_CopyDefinition.Font = new Font("Microsoft Sans Serif", 9.75F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.button_CopyDefinition.Location = new Point(637, 64);
            this.button_CopyDefinition.Margin = new Padding(4, 4, 4, 4);
            this.button_CopyDefinition.Name = "button_CopyDefinition";
            this.button_CopyDefinition.Size = new Size(136, 37);
            this.button_CopyDefinition.TabIndex = 7;
            this.button_CopyDefinition.Text = "Copy";
            this.button_CopyDefinition.UseVisualStyleBackColor = true;
            this.button_CopyDefinition.Click += new EventHandler(this.button_CopyDefinition_Click);
            // 
            // wizardPage_TestDefinition
            // 
            this.wizardPage_TestDefinition.Controls.Add(this.label9);
            this.wizardPage_TestDefinition.Controls.Add(this.label8);
            this.wizardPage_TestDefinition.Controls.Add(this.label_TestBarcode3Symbology);
            this.wizardPage_TestDefinition.Controls.Add(this.label_TestBarcode2Symbology);
            this.wizardPage_TestDefinition.Controls.Add(this.label_TestBarcode1Symbology);
            this.wizardPage_TestDefinition.Controls.Add(this.listView1);
            this.wizardPage_TestDefinition.Controls.Add(this.label_DefinitionDescription);
            this.wizardPage_TestDefinition.Controls.Add(this.label_TestBarcode3Prompt);
            this.wizardPage_TestDefinition.Controls.Add(this.textBox_TestBarcode3);
            this.wizardPage_TestDefinition.Controls.Add(this.label_TestBarcode2Prompt);
            this.wizardPage_TestDefinition.Controls.Add(this.textBox_TestBarcode2);
            this.wizardPage_TestDefinition.Controls.Add(this.label4);
            this.wizardPage_TestDefinition.Controls.Add(this.textBox_TestBarcode1);
            this.wizardPage_TestDefinition.DescriptionText = resources.GetString("wizardPage_TestDefinition.DescriptionText");
            this.wizardPage_TestDefinition.Margin = new Padding(4, 4, 4, 4);
            this.wizardPage_TestDefinition.Name = "wizardPage_TestDefinition";
            this.wizardPage_TestDefinition.Text = "Test Barcode Label";
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.BackColor = Color.Transparent;
            this.label9.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label9.Location = new Point(763, 22);
            this.label9.Margin = new Padding(4, 0, 4, 0);
            this.label9.Name = "label9";
            this.label9.Size = new Size(110, 25);
            this.label9.TabIndex = 36;
            this.label9.Text = "Symbology";
            // 
            // label8
            // 
            this.label8.AutoSize = true;
            this.label8.BackColor = Color.Transparent;
            this.label8.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label8.Location = new Point(173, 22);
            this.label8.Margin = new Padding(4, 0, 4, 0);
            this.label8.Name = "label8";
            this.label8.Size = new Size(128, 25);
            this.label8.TabIndex = 35;
            this.label8.Text = "Barcode data";
            // 
            // label_TestBarcode3Symbology
            // 
            this.label_TestBarcode3Symbology.AutoSize = true;
            this.label_TestBarcode3Symbology.BackColor = Color.Transparent;
            this.label_TestBarcode3Symbology.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label_TestBarcode3Symbology.Location = new Point(763, 143);
            this.label_TestBarcode3Symbology.Margin = new Padding(4, 0, 4, 0);
            this.label_TestBarcode3Symbology.Name = "label_TestBarcode3Symbology";
            this.label_TestBarcode3Symbology.Size = new Size(101, 25);
            this.label_TestBarcode3Symbology.TabIndex = 34;
            this.label_TestBarcode3Symbology.Text = "Barcode 3";
            this.label_TestBarcode3Symbology.Visible = false;
            // 
            // label_TestBarcode2Symbology
            // 
            this.label_TestBarcode2Symbology.AutoSize = true;
            this.label_TestBarcode2Symbology.BackColor = Color.Transparent;
            this.label_TestBarcode2Symbology.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label_TestBarcode2Symbology.Location = new Point(763, 101);
            this.label_TestBarcode2Symbology.Margin = new Padding(4, 0, 4, 0);
            this.label_TestBarcode2Symbology.Name = "label_TestBarcode2Symbology";
            this.label_TestBarcode2Symbology.Size = new Size(101, 25);
            this.label_TestBarcode2Symbology.TabIndex = 33;
            this.label_TestBarcode2Symbology.Text = "Barcode 2";
            this.label_TestBarcode2Symbology.Visible = false;
            // 
            // label_TestBarcode1Symbology
            // 
            this.label_TestBarcode1Symbology.AutoSize = true;
            this.label_TestBarcode1Symbology.BackColor = Color.Transparent;
            this.label_TestBarcode1Symbology.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label_TestBarcode1Symbology.Location = new Point(763, 59);
            this.label_TestBarcode1Symbology.Margin = new Padding(4, 0, 4, 0);
            this.label_TestBarcode1Symbology.Name = "label_TestBarcode1Symbology";
            this.label_TestBarcode1Symbology.Size = new Size(101, 25);
            this.label_TestBarcode1Symbology.TabIndex = 32;
            this.label_TestBarcode1Symbology.Text = "Barcode 1";
            // 
            // listView1
            // 
            this.listView1.Columns.AddRange(new ColumnHeader[] {
                this.columnHeader_Property,
                this.columnHeader_Value});
            this.listView1.HideSelection = false;
            this.listView1.Location = new Point(141, 235);
            this.listView1.Margin = new Padding(4, 4, 4, 4);
            this.listView1.MultiSelect = false;
            this.listView1.Name = "listView1";
            this.listView1.Size = new Size(729, 259);
            this.listView1.TabIndex = 31;
            this.listView1.UseCompatibleStateImageBehavior = false;
            this.listView1.View = View.Details;
            // 
            // columnHeader_Property
            // 
            this.columnHeader_Property.Text = "Property";
            this.columnHeader_Property.Width = 200;
            // 
            // columnHeader_Value
            // 
            this.columnHeader_Value.Text = "Value";
            this.columnHeader_Value.Width = 200;
            // 
            // label_DefinitionDescription
            // 
            this.label_DefinitionDescription.BackColor = Color.Transparent;
            this.label_DefinitionDescription.Font = new Font("Microsoft Sans Serif", 14.25F, FontStyle.Bold, GraphicsUnit.Point, 0);
            this.label_DefinitionDescription.Location = new Point(48, 188);
            this.label_DefinitionDescription.Margin = new Padding(4, 0, 4, 0);
            this.label_DefinitionDescription.Name = "label_DefinitionDescription";
            this.label_DefinitionDescription.Size = new Size(919, 43);
            this.label_DefinitionDescription.TabIndex = 27;
            this.label_DefinitionDescription.Text = "Description";
            this.label_DefinitionDescription.TextAlign = ContentAlignment.MiddleCenter;
            this.label_DefinitionDescription.Visible = false;
            // 
            // label_TestBarcode3Prompt
            // 
            this.label_TestBarcode3Prompt.AutoSize = true;
            this.label_TestBarcode3Prompt.BackColor = Color.Transparent;
            this.label_TestBarcode3Prompt.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label_TestBarcode3Prompt.Location = new Point(141, 143);
            this.label_TestBarcode3Prompt.Margin = new Padding(4, 0, 4, 0);
            this.label_TestBarcode3Prompt.Name = "label_TestBarcode3Prompt";
            this.label_TestBarcode3Prompt.Size = new Size(23, 25);
            this.label_TestBarcode3Prompt.TabIndex = 5;
            this.label_TestBarcode3Prompt.Text = "3";
            this.label_TestBarcode3Prompt.Visible = false;
            // 
            // textBox_TestBarcode3
            // 
            this.textBox_TestBarcode3.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.textBox_TestBarcode3.Location = new Point(173, 139);
            this.textBox_TestBarcode3.Margin = new Padding(4, 4, 4, 4);
            this.textBox_TestBarcode3.Name = "textBox_TestBarcode3";
            this.textBox_TestBarcode3.Size = new Size(580, 30);
            this.textBox_TestBarcode3.TabIndex = 4;
            this.textBox_TestBarcode3.Visible = false;
            // 
            // label_TestBarcode2Prompt
            // 
            this.label_TestBarcode2Prompt.AutoSize = true;
            this.label_TestBarcode2Prompt.BackColor = Color.Transparent;
            this.label_TestBarcode2Prompt.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label_TestBarcode2Prompt.Location = new Point(141, 101);
            this.label_TestBarcode2Prompt.Margin = new Padding(4, 0, 4, 0);
            this.label_TestBarcode2Prompt.Name = "label_TestBarcode2Prompt";
            this.label_TestBarcode2Prompt.Size = new Size(23, 25);
            this.label_TestBarcode2Prompt.TabIndex = 3;
            this.label_TestBarcode2Prompt.Text = "2";
            this.label_TestBarcode2Prompt.Visible = false;
            // 
            // textBox_TestBarcode2
            // 
            this.textBox_TestBarcode2.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.textBox_TestBarcode2.Location = new Point(173, 97);
            this.textBox_TestBarcode2.Margin = new Padding(4, 4, 4, 4);
            this.textBox_TestBarcode2.Name = "textBox_TestBarcode2";
            this.textBox_TestBarcode2.Size = new Size(580, 30);
            this.textBox_TestBarcode2.TabIndex = 2;
            this.textBox_TestBarcode2.Visible = false;
            // 
            // label4
            // 
            this.label4.AutoSize = true;
            this.label4.BackColor = Color.Transparent;
            this.label4.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.label4.Location = new Point(141, 59);
            this.label4.Margin = new Padding(4, 0, 4, 0);
            this.label4.Name = "label4";
            this.label4.Size = new Size(23, 25);
            this.label4.TabIndex = 1;
            this.label4.Text = "1";
            // 
            // textBox_TestBarcode1
            // 
            this.textBox_TestBarcode1.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.textBox_TestBarcode1.Location = new Point(173, 55);
            this.textBox_TestBarcode1.Margin = new Padding(4, 4, 4, 4);
            this.textBox_TestBarcode1.Name = "textBox_TestBarcode1";
            this.textBox_TestBarcode1.Size = new Size(580, 30);
            this.textBox_TestBarcode1.TabIndex = 0;
            // 
            // completionWizardPage1
            // 
            this.completionWizardPage1.FinishText = "You have successfully Defined your Barcode Label Definition.  You may run this wizard again at any time to add or modify Barcode Label Definitions in the future.  ";
            this.completionWizardPage1.Margin = new Padding(4, 4, 4, 4);
            this.completionWizardPage1.Name = "completionWizardPage1";
            this.completionWizardPage1.ProceedText = "Click Start Over to Add/Edit another definition.  Click Finish to close this wizard.";
            this.completionWizardPage1.Text = "Congratulations!";
            // 
            // wizardPage_Definition
            // 
            this.wizardPage_Definition.Controls.Add(this.labelBuilder1);
            this.wizardPage_Definition.Margin = new Padding(4, 4, 4, 4);
            this.wizardPage_Definition.Name = "wizardPage_Definition";
            // 
            // labelBuilder1
            // 
            this.labelBuilder1.Dock = DockStyle.Fill;
            this.labelBuilder1.Label = null;
            this.labelBuilder1.Location = new Point(0, 0);
            this.labelBuilder1.Margin = new Padding(5, 5, 5, 5);
            this.labelBuilder1.Name = "labelBuilder1";
            this.labelBuilder1.SelectedBarcode = null;
            this.labelBuilder1.Size = new Size(1024, 560);
            this.labelBuilder1.TabIndex = 0;
            // 
            // DefineBarcodePattern
            // 
            this.AutoScaleDimensions = new SizeF(8F, 16F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(1056, 705);
            this.ControlBox = false;
            this.Controls.Add(this.wizardControl1);
            this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
            this.Margin = new Padding(4, 4, 4, 4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "DefineBarcodePattern";
            this.ShowIcon = false;
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Define Barcode label Pattern";
            this.FormClosing += new FormClosingEventHandler(this.DefineBarcodePattern_FormClosing);
            this.Load += new EventHandler(this.DefineBarcodePattern_Load);
            ((ISupportInitialize)this.wizardControl1).EndInit();
            this.wizardControl1.ResumeLayout(false);
            this.welcomeWizardPage1.ResumeLayout(false);
            this.wizardPage_SelectLabelProperties.ResumeLayout(false);
            this.wizardPage_SelectDefinition.ResumeLayout(false);
            this.wizardPage_TestDefinition.ResumeLayout(false);
            this.wizardPage_TestDefinition.PerformLayout();
            this.wizardPage_Definition.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
