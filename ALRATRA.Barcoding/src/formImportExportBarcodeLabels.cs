using System.IO;
using System.Windows.Forms;

namespace ALRATRA.Barcoding
{
    /// <summary>
    /// Saves the label definitions to an XML file, and replaces them with those of one.
    /// </summary>
    public static class formImportExportBarcodeLabels
    {
        private const string Filter = "Barcode label definitions (*.xml)|*.xml|All files (*.*)|*.*";

        public static void Export()
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = Filter, FileName = "Barcode labels.xml" })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                    File.WriteAllText(dialog.FileName, LabelList.Items.ToXml());
            }
        }

        public static void Import()
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Filter = Filter })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                    LabelList.Items = BarcodeLabelList.FromXml(File.ReadAllText(dialog.FileName));
            }
        }
    }
}
