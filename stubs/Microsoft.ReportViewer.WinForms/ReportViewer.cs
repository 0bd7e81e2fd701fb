// Stand-in for Microsoft.Reporting.WinForms' ReportViewer control, which is not served here. A
// plain stand-in: it holds the LocalReport, processes it on refresh (so subreport data is asked
// for) and draws nothing; PrintDialog shows the printer dialog and prints nothing.
using System.Windows.Forms;

namespace Microsoft.Reporting.WinForms
{
    public enum ProcessingMode
    {
        Local,
        Remote
    }

    public class ReportViewer : UserControl
    {
        public ProcessingMode ProcessingMode { get; set; }

        public LocalReport LocalReport { get; } = new LocalReport();

        public void RefreshReport()
        {
            Warning[] warnings;
            LocalReport.Render("Image", null, (name, extension, encoding, mimeType, willSeek) => new System.IO.MemoryStream(), out warnings);
            Invalidate();
        }

        public DialogResult PrintDialog()
        {
            using (var dialog = new PrintDialog())
            {
                return dialog.ShowDialog(this);
            }
        }
    }
}
