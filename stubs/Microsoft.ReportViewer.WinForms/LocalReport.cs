// Stand-in for Microsoft.Reporting.WinForms' LocalReport (the local report processor and
// renderer) and its event, callback and warning types, which are not served here. It loads RDL
// definitions, serves and takes their parameter values, and raises SubreportProcessing for each
// subreport the definition places. A renderer is not rebuilt: Render gives one blank page, as
// PDF or as an EMF image.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Reporting.WinForms
{
    public delegate Stream CreateStreamCallback(string name, string extension, Encoding encoding, string mimeType, bool willSeek);

    public delegate void SubreportProcessingEventHandler(object sender, SubreportProcessingEventArgs e);

    public class SubreportProcessingEventArgs : EventArgs
    {
        public string ReportPath { get; private set; }

        public ReportParameterInfoCollection Parameters { get; private set; }

        public ReportDataSourceCollection DataSources { get; private set; }

        internal SubreportProcessingEventArgs(string reportPath, ReportParameterInfoCollection parameters)
        {
            ReportPath = reportPath;
            Parameters = parameters;
            DataSources = new ReportDataSourceCollection();
        }
    }

    public class Warning
    {
        public string Message { get; internal set; }
    }

    public class RenderingExtension
    {
        private bool m_isVisible = true;

        public string Name { get; internal set; }

        public bool Visible
        {
            get { return m_isVisible; }
        }
    }

    public class LocalReport
    {
        private static readonly Regex ParentParameterValue = new Regex(@"^=Parameters!(\w+)\.Value$");

        private ReportDefinition definition;
        private readonly Dictionary<string, ReportDefinition> subreports = new Dictionary<string, ReportDefinition>();
        private readonly Dictionary<string, List<string>> values = new Dictionary<string, List<string>>();

        public ReportDataSourceCollection DataSources { get; } = new ReportDataSourceCollection();

        public bool ShowDetailedSubreportMessages { get; set; }

        public event SubreportProcessingEventHandler SubreportProcessing;

        public void LoadReportDefinition(Stream definition)
        {
            this.definition = ReportDefinition.Load(definition);
            values.Clear();
        }

        public void LoadSubreportDefinition(string reportName, Stream definition)
        {
            subreports[reportName] = ReportDefinition.Load(definition);
        }

        public ReportParameterInfoCollection GetParameters()
        {
            return Definition.CreateInfos(values);
        }

        public void SetParameters(ReportParameter parameter)
        {
            SetParameters(new[] { parameter });
        }

        public void SetParameters(IEnumerable<ReportParameter> parameters)
        {
            foreach (ReportParameter parameter in parameters)
            {
                if (Definition.Parameters.All(p => p.Name != parameter.Name))
                {
                    throw new ArgumentException("The report has no parameter named " + parameter.Name + ".");
                }
                values[parameter.Name] = new List<string>(parameter.Values);
            }
        }

        public RenderingExtension[] ListRenderingExtensions()
        {
            // This stub lists only PDF and IMAGE, while ReportViewer also lists other formats such
            // as Excel and Word.
            return new[] { new RenderingExtension { Name = "PDF" }, new RenderingExtension { Name = "IMAGE" } };
        }

        public byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding, out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            var page = new MemoryStream();
            string extension = null;
            string mime = null;
            Render(format, deviceInfo, (n, ext, enc, type, seek) =>
            {
                extension = ext;
                mime = type;
                return page;
            }, out warnings);
            mimeType = mime;
            encoding = null;
            fileNameExtension = extension;
            streams = new string[0];
            return page.ToArray();
        }

        public void Render(string format, string deviceInfo, CreateStreamCallback createStream, out Warning[] warnings)
        {
            ProcessSubreports();
            warnings = new Warning[0];
            switch ((format ?? "").ToUpperInvariant())
            {
                case "PDF":
                    WriteBlankPdfPage(createStream("Report", "pdf", null, "application/pdf", false));
                    break;
                // This stub ignores deviceInfo and always writes EMF, while ReportViewer's image
                // renderer defaults to TIFF and follows the OutputFormat that deviceInfo names.
                case "IMAGE":
                    WriteBlankEmfPage(createStream("Report", "emf", null, "image/emf", false));
                    break;
                default:
                    throw new ArgumentException("Rendering format " + format + " is not available.", "format");
            }
        }

        private ReportDefinition Definition
        {
            get
            {
                if (definition == null)
                {
                    throw new InvalidOperationException("No report definition has been loaded.");
                }
                return definition;
            }
        }

        /// <summary>
        /// Asks for the data of each subreport the definition places, handing it the parameter
        /// values that the placement passes: a parent parameter's values or a literal.
        /// </summary>
        private void ProcessSubreports()
        {
            // ReportViewer raises SubreportProcessing for each subreport instance it renders, for
            // example once per table row, while this stub raises it once per placement at the
            // start of Render.
            foreach (ReportDefinition.SubreportReference reference in Definition.Subreports)
            {
                ReportDefinition subreport;
                if (!subreports.TryGetValue(reference.ReportName, out subreport))
                {
                    throw new InvalidOperationException("The subreport " + reference.ReportName + " has not been loaded.");
                }

                var subreportValues = new Dictionary<string, List<string>>();
                foreach (KeyValuePair<string, string> passed in reference.ParameterValues)
                {
                    Match match = ParentParameterValue.Match(passed.Value ?? "");
                    ReportParameterInfo parent = match.Success ? GetParameters()[match.Groups[1].Value] : null;
                    if (parent != null)
                    {
                        subreportValues[passed.Key] = parent.Values.ToList();
                    }
                    else if (passed.Value != null && !passed.Value.StartsWith("="))
                    {
                        subreportValues[passed.Key] = new List<string> { passed.Value };
                    }
                }

                SubreportProcessing?.Invoke(this, new SubreportProcessingEventArgs(reference.ReportName, subreport.CreateInfos(subreportValues)));
            }
        }

        private static void WriteBlankPdfPage(Stream stream)
        {
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] >>"
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.AppendFormat(CultureInfo.InvariantCulture, "{0} 0 obj\n{1}\nendobj\n", i + 1, objects[i]);
            }
            int xref = pdf.Length;
            pdf.AppendFormat(CultureInfo.InvariantCulture, "xref\n0 {0}\n0000000000 65535 f \n", objects.Length + 1);
            foreach (int offset in offsets)
            {
                pdf.AppendFormat(CultureInfo.InvariantCulture, "{0:D10} 00000 n \n", offset);
            }
            pdf.AppendFormat(CultureInfo.InvariantCulture, "trailer\n<< /Size {0} /Root 1 0 R >>\nstartxref\n{1}\n%%EOF\n", objects.Length + 1, xref);
            byte[] bytes = Encoding.ASCII.GetBytes(pdf.ToString());
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// An enhanced metafile of a letter page at 96 dpi holding only its header and end record.
        /// </summary>
        private static void WriteBlankEmfPage(Stream stream)
        {
            var writer = new BinaryWriter(stream);
            // EMR_HEADER: type, size, bounds in pixels, frame in 0.01 mm.
            writer.Write(1);
            writer.Write(88);
            foreach (int value in new[] { 0, 0, 815, 1055, 0, 0, 21590, 27940 })
            {
                writer.Write(value);
            }
            writer.Write(0x464D4520); // " EMF"
            writer.Write(0x10000);
            writer.Write(108); // bytes in the file
            writer.Write(2); // records
            writer.Write((short)1); // handles
            writer.Write((short)0);
            writer.Write(0); // description length
            writer.Write(0); // description offset
            writer.Write(0); // palette entries
            // Reference device: 816 x 1056 pixels on 216 x 279 mm.
            foreach (int value in new[] { 816, 1056, 216, 279 })
            {
                writer.Write(value);
            }
            // EMR_EOF: type, size, palette entries, palette offset, size again.
            foreach (int value in new[] { 14, 20, 0, 16, 20 })
            {
                writer.Write(value);
            }
            writer.Flush();
        }
    }
}
