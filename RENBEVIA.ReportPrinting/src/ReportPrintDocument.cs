using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Text;
using Microsoft.Reporting.WinForms;

namespace RENBEVIA.ReportPrinting.RDL
{
    /// <summary>
    /// A PrintDocument over a LocalReport, for printing without a dialog. The report is rendered
    /// once, when the document is made, to one EMF image a page at 96 dpi; each printed page draws
    /// one image over the whole sheet, shifted by the printer's hard margins.
    /// </summary>
    public class ReportPrintDocument : PrintDocument
    {
        private readonly List<Stream> pages = new List<Stream>();
        private int currentPageIndex;

        public ReportPrintDocument(LocalReport report)
        {
            string deviceInfo =
                @"<DeviceInfo>
                <OutputFormat>EMF</OutputFormat>
                <PrintDpiX>96</PrintDpiX>
                <PrintDpiY>96</PrintDpiY>
            </DeviceInfo>";
            Warning[] warnings;
            report.Render("Image", deviceInfo, CreateStream, out warnings);
        }

        private Stream CreateStream(string name, string fileNameExtension, Encoding encoding, string mimeType, bool willSeek)
        {
            Stream stream = new MemoryStream();
            pages.Add(stream);
            return stream;
        }

        protected override void OnBeginPrint(PrintEventArgs e)
        {
            base.OnBeginPrint(e);
            // Starts from the first page each time, so the document can be printed again.
            currentPageIndex = 0;
        }

        protected override void OnPrintPage(PrintPageEventArgs e)
        {
            base.OnPrintPage(e);
            Stream page = pages[currentPageIndex];
            page.Position = 0;
            using (Metafile pageImage = new Metafile(page))
            {
                Rectangle adjustedRect = new Rectangle(
                    e.PageBounds.Left - (int)e.PageSettings.HardMarginX,
                    e.PageBounds.Top - (int)e.PageSettings.HardMarginY,
                    e.PageBounds.Width,
                    e.PageBounds.Height);
                e.Graphics.DrawImage(pageImage, adjustedRect);
            }
            currentPageIndex++;
            e.HasMorePages = currentPageIndex < pages.Count;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Stream page in pages)
                {
                    page.Dispose();
                }
                pages.Clear();
            }
            base.Dispose(disposing);
        }
    }
}
