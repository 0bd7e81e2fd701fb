using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ALRATRA.Barcoding.Tests
{
    public class PatternImportTests
    {
        [Fact]
        public void Importing_a_patterns_file_in_the_pattern_wizard_replaces_the_label_list()
        {
            // Mono's open dialog starts in the last folder it used, else on the Desktop, and stops
            // on a message box where that folder is missing.
            Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
            LabelList.Items = new BarcodeLabelList { new BarcodeLabel("Component tag") };
            string file = Path.GetTempFileName();
            File.WriteAllText(file, new BarcodeLabelList { new BarcodeLabel("Bearing tag") }.ToXml());
            using (Timer timer = new Timer { Interval = 200 })
            using (DefineBarcodePattern form = new DefineBarcodePattern())
            {
                // The open dialog is modal: the timer types the file's path into it and presses Open.
                timer.Tick += (sender, e) =>
                {
                    Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                    if (dialog == null)
                        return;
                    timer.Stop();
                    dialog.Controls.OfType<ComboBox>().First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = file;
                    ((Button)dialog.AcceptButton).PerformClick();
                };
                form.Show();
                ((DevExpress.DXCore.Controls.XtraWizard.WizardControl)form.Controls.Find("wizardControl1", true)[0]).SelectedPageIndex = 1;
                timer.Start();
                ((Button)form.Controls.Find("button_Import", true)[0]).PerformClick();
                form.Close();
            }
            File.Delete(file);

            Assert.Equal(new[] { "Bearing tag" }, LabelList.Items.Select(l => l.Description));
        }
    }
}
