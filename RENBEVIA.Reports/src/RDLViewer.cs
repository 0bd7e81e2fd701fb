/*
 * Loads a report definition, held as bytes on a Report object, into a local-mode ReportViewer,
 * registers its subreports and fills each dataset by running the query text from the definition
 * XML against SQL Server. Parameter values are seeded from the definition's defaults and then from
 * ReportFactory.Parameters; the side prompt raises OnParametersUpdated to trigger a new query run
 * and render. Every query parameter that lacks a value adds a message to the errors string. That
 * string is shown in the label over the viewer, and while the label is visible the viewer is not
 * refreshed. The control can also print (with a dialog, through ReportPrintDocument, or silently
 * by drawing in-memory EMF pages) and export to PDF. ValidValue and ValidValues carry label and
 * value pairs read from a dataset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.IO;
using System.Xml;
using System.Xml.XPath;
using Microsoft.Reporting.WinForms;
using System.Drawing.Printing;
using System.Data.SqlClient;

namespace RENBEVIA.Reports
{
    public partial class RDLViewer : UserControl, IReportViewerControl
    {
        /// <summary>
        /// Namespace identifiers for two report-definition schemas and the designer schema; the
        /// XPath code below instead binds the prefix r to whatever default namespace the loaded
        /// definition declares.
        /// </summary>
        public const string ReportDefinitionNS2010 = "http://schemas.microsoft.com/sqlserver/reporting/2010/01/reportdefinition";
        public const string ReportDefinitionNS2008 = "http://schemas.microsoft.com/sqlserver/reporting/2008/01/reportdefinition";
        public const string ReportDesignerNS = "http://schemas.microsoft.com/SQLServer/reporting/reportdesigner";

        /// <summary>
        /// Index into m_streams of the next page PrintPage will draw; QuietPrint resets it to 0 and
        /// PrintPage advances it once per page.
        /// </summary>
        int m_currentPageIndex;
        /// <summary>
        /// One EMF stream per rendered page, filled by CreateStream while Export runs, in page
        /// order; Export replaces the list on each call.
        /// </summary>
        IList<Stream> m_streams;

        /// <summary>
        /// The Report is kept in the control's Tag, so the getter returns null while Tag is null
        /// and throws InvalidCastException if Tag holds another type.
        /// </summary>
        public Report Report { get { return (Report)Tag; } set { Tag = value; } }

        /// <summary>
        /// Constructor that takes a report object.
        /// Used from RENBEVIA.ReportEngine
        /// </summary>
        /// <param name="report"></param>
        public RDLViewer(Report report)
        {
            // Must run first, because it creates rdlParameterPrompt1 and reportViewer, which every
            // later line uses.
            InitializeComponent();
            this.rdlParameterPrompt1.Owner = this;

            // Set before anything that reads this.Report, such as RefreshDataSources and the
            // subreport handler; report.Name is read outside the try, so a null report throws out
            // of the constructor.
            this.Report = report;
            this.Text = report.Name;
            try
            {
                // Local mode is what lets the definition be loaded from a stream and rendered
                // in-process with data sources supplied by this code.
                reportViewer.ProcessingMode = ProcessingMode.Local;
                this.EnableAllExtensions();
                using (Stream definitionStream = new MemoryStream(report.Data))
                {
                    reportViewer.LocalReport.LoadReportDefinition(definitionStream);
                }
                // Attached before any rendering so that every subreport data request goes through
                // LocalReport_SubreportProcessing.
                reportViewer.LocalReport.SubreportProcessing += new SubreportProcessingEventHandler(LocalReport_SubreportProcessing);
                // Each subreport is registered under its Name, the same string the handler
                // compares with e.ReportPath.
                foreach (Report subReport in report.SubReports)
                {
                    using (Stream definitionStream = new MemoryStream(subReport.Data))
                    {
                        reportViewer.LocalReport.LoadSubreportDefinition(subReport.Name, definitionStream);
                    }
                }

                // Data sources are filled before parameters are set because
                // SetParameterDefaultValues reads dataset-based defaults from
                // LocalReport.DataSources; at this point only definition defaults exist, so some
                // queries may still report missing values.
                RefreshDataSources();

                // Per parameter, the order is: external values for its dependencies, then
                // definition defaults, then its own external value, so a value in
                // ReportFactory.Parameters always overrides the default.
                foreach (ReportParameterInfo param in reportViewer.LocalReport.GetParameters())
                {
                    foreach (ReportParameterInfo dependency in param.Dependencies)
                    {
                        if (ReportFactory.Parameters.ContainsKey(dependency.Name))
                        {
                            object val = ReportFactory.Parameters[dependency.Name];
                            // Strings are excluded because a string is itself enumerable; without
                            // that check "abc" would become the three values "a", "b", "c". An int
                            // array {1, 2} becomes the multi-value {"1", "2"}.
                            if (val is IEnumerable && !(val is string))
                            {
                                reportViewer.LocalReport.SetParameters(
                                   new ReportParameter(dependency.Name,
                                   (val as IEnumerable).Cast<object>().Select(val1 => Convert.ToString(val1)).ToArray())
                                   );

                            }
                            else
                            {
                                reportViewer.LocalReport.SetParameters(new ReportParameter(dependency.Name, Convert.ToString(val)));
                            }

                        }
                    }
                    // Applies dataset or literal defaults from the definition; any value set for
                    // this parameter just below replaces them.
                    SetParameterDefaultValues(Report, param, reportViewer.LocalReport);
                    if (ReportFactory.Parameters.ContainsKey(param.Name))
                    {
                        object val = ReportFactory.Parameters[param.Name];
                        if (val is IEnumerable && !(val is string))
                        {
                            reportViewer.LocalReport.SetParameters(
                               new ReportParameter(param.Name,
                               (val as IEnumerable).Cast<object>().Select(val1 => Convert.ToString(val1)).ToArray())
                               );

                        }
                        else
                        {
                            reportViewer.LocalReport.SetParameters(new ReportParameter(param.Name, Convert.ToString(val)));
                        }
                    }
                }

                // The prompt receives the LocalReport only after parameters are seeded, so it
                // starts from those values; later edits come back through ParametersUpdated.
                rdlParameterPrompt1.Report = reportViewer.LocalReport;
                rdlParameterPrompt1.OnParametersUpdated += new EventHandler(ParametersUpdated);

                // Runs the queries again with the final parameter values and refreshes the viewer
                // only when nothing is missing.
                RenderReport();
            }
            catch (Exception ex)
            {
                // Any failure while loading shows the full exception text, and the control is left
                // in whatever state it had reached.
                MessageBox.Show(ex.ToString());
            }
        }

        /// <summary>
        /// Uses reflection to set the non-public m_isVisible field of every rendering extension to
        /// true. If the field is absent, GetField returns null and SetValue throws; the catch then
        /// stops the loop, so later extensions are left unchanged.
        /// </summary>
        private void EnableAllExtensions()
        {
            try
            {
                foreach (RenderingExtension extension in reportViewer.LocalReport.ListRenderingExtensions())
                {
                    extension.GetType().GetField("m_isVisible", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(extension, true);
                }
            }
            catch (Exception)
            {
                System.Console.WriteLine("Failed to enable one or more extensions");
            }
        }

        /// <summary>
        /// Called by the LocalReport when a subreport needs data. It finds the Report whose Name
        /// equals e.ReportPath and fills e.DataSources by running that subreport's queries with
        /// e.Parameters; if no name matches, nothing is added.
        /// </summary>
        void LocalReport_SubreportProcessing(object sender, SubreportProcessingEventArgs e)
        {
            // Set on every call so that subreport failures are shown with their details inside the
            // report.
            reportViewer.LocalReport.ShowDetailedSubreportMessages = true;
            foreach (Report subReport in this.Report.SubReports)
            {
                if (subReport.Name == e.ReportPath)
                {
                    string errors;
                    RefreshReportDataSources(subReport, e.Parameters, e.DataSources, out errors);
                    if (errors != null)
                    {
                        // Appends rather than replaces, so messages from several subreport
                        // instances and from the main report add up until RefreshDataSources
                        // clears the label.
                        label_MissingParameterPrompt.Text += errors;
                        label_MissingParameterPrompt.Visible = true;
                    }
                    break;
                }
            }
        }

        /// <summary>
        /// Wired to Load by InitializeComponent; all setup happens in the constructor instead.
        /// </summary>
        private void formRDLViewer_Load(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// Raised by the parameter prompt after the user changes values; rendering reruns every
        /// query with the new values.
        /// </summary>
        void ParametersUpdated(object sender, EventArgs e)
        {
            RenderReport();
        }

        /// <summary>
        /// Stream factory handed to LocalReport.Render: each call creates one page stream and
        /// appends it to m_streams, so the list order is page order. The name, extension, encoding
        /// and mime type are ignored.
        /// </summary>
        Stream CreateStream(string name,
            string fileNameExtension, Encoding encoding,
            string mimeType, bool willSeek)
        {
            Stream stream = new MemoryStream();
            m_streams.Add(stream);
            return stream;
        }

        // Export the given report as an EMF (Enhanced Metafile) file.
        private void Export(LocalReport report)
        {
            // Asks the image renderer for EMF output at 96 DPI in both directions.
            string deviceInfo =
              @"<DeviceInfo>
                <OutputFormat>EMF</OutputFormat>              
                <PrintDpiX>96</PrintDpiX>
                <PrintDpiY>96</PrintDpiY>
            </DeviceInfo>";
            Warning[] warnings;
            // A fresh list for each export, so pages from an earlier export are not printed again.
            m_streams = new List<Stream>();

            Stopwatch sw = Stopwatch.StartNew();
            // The "Image" format calls CreateStream once per page while it renders.
            report.Render("Image", deviceInfo, CreateStream, out warnings);
            Console.WriteLine("Rendering to image took {0} ms", sw.ElapsedMilliseconds);
            sw.Restart();

            foreach (Warning warning in warnings)
            {
                Console.WriteLine(warning.Message);
            }

            // Each stream is rewound after writing so that Metafile reads every page from its
            // start.
            foreach (Stream stream in m_streams)
                stream.Position = 0;
        }

        // Handler for PrintPageEvents
        private void PrintPage(object sender, PrintPageEventArgs ev)
        {
            Stopwatch sw = Stopwatch.StartNew();
            // Relies on m_currentPageIndex being below m_streams.Count; QuietPrint's empty check
            // and the HasMorePages test below keep it there.
            Metafile pageImage = new Metafile(m_streams[m_currentPageIndex]);
            Console.WriteLine("creating page image took {0} ms", sw.ElapsedMilliseconds);
            sw.Restart();
            // Adjust rectangular area with printer margins.
            Rectangle adjustedRect = new Rectangle(
                ev.PageBounds.Left - (int)ev.PageSettings.HardMarginX,
                ev.PageBounds.Top - (int)ev.PageSettings.HardMarginY,
                ev.PageBounds.Width,
                ev.PageBounds.Height);

            // Draw the report content
            ev.Graphics.DrawImage(pageImage, adjustedRect);
            Console.WriteLine("drawing image took {0} ms", sw.ElapsedMilliseconds);
            sw.Restart();

            // Prepare for the next page. Make sure we haven't hit the end.
            m_currentPageIndex++;
            // With 3 streams, the third call leaves the index at 3, so HasMorePages becomes false
            // and printing ends.
            ev.HasMorePages = (m_currentPageIndex < m_streams.Count);
        }


        /// <summary>
        /// Parses the definition again on each call and finds the ReportParameter whose Name
        /// matches param. If its ValidValues use a DataSetReference, it builds label and value
        /// pairs from that dataset's DataTable, which must already be in
        /// reportViewer.LocalReport.DataSources. Returns null when no parameter matches or there is
        /// no dataset reference.
        /// </summary>
        public ValidValues GetParameterQueryValues(ReportParameterInfo param)
        {
            XPathDocument doc;
            using (Stream definitionStream = new MemoryStream(Report.Data))
            {
                doc = new XPathDocument(definitionStream);
            }
            XPathNavigator nav = doc.CreateNavigator();
            // Moves to the root element so that GetNamespacesInScope sees the namespaces declared
            // on it.
            nav.MoveToFollowing(XPathNodeType.Element);
            XPathExpression expr = nav.Compile("//r:ReportParameters/r:ReportParameter");

            // Set up namespace manager:
            XmlNamespaceManager mgr = new XmlNamespaceManager(
               nav.NameTable);
            // get the report namespaces from the report
            IDictionary<string, string> namespaces =
               nav.GetNamespacesInScope(XmlNamespaceScope.All);
            // use the namespaces, or if there is just a default namespace use the prefix "r"
            foreach (KeyValuePair<string, string> ns in namespaces) mgr.AddNamespace(string.IsNullOrEmpty(ns.Key) ? "r" : ns.Key, ns.Value);

            // Attach the XmlNamespaceManager to the expression:
            expr.SetContext(mgr);

            // iterate through each query set (sets of parameter data)
            // or data source connection info (connection string, user id, password)
            foreach (XPathNavigator parameter in
               nav.Select(expr))
            {
                // string() yields an empty string when the attribute is absent, so a parameter
                // without a Name never matches.
                string parameterName = Convert.ToString(parameter.Evaluate("string( @Name )", mgr));

                if (param.Name == parameterName)
                {
                    try
                    {
                        string ValueField, LabelField;
                        string dataSetName = Convert.ToString(parameter.Evaluate("string( r:ValidValues/r:DataSetReference/r:DataSetName )", mgr));
                        // An empty name means the valid values are not dataset-based; the loop
                        // then moves on, and the method ends with null.
                        if (dataSetName != "")
                        {
                            ValueField = Convert.ToString(parameter.Evaluate("string( r:ValidValues/r:DataSetReference/r:ValueField )", mgr));
                            LabelField = Convert.ToString(parameter.Evaluate("string( r:ValidValues/r:DataSetReference/r:LabelField )", mgr));
                            ValidValues values = new ValidValues();
                            try
                            {
                                // A missing dataset, a value that is not a DataTable, or an absent
                                // column throws here; the empty catch then returns whatever pairs
                                // were collected before the failure.
                                ReportDataSource dataSource = reportViewer.LocalReport.DataSources[dataSetName];
                                DataTable data = dataSource.Value as DataTable;
                                foreach (DataRow row in data.Rows)
                                {
                                    // The label column comes first because the ValidValue
                                    // constructor takes the label before the value.
                                    values.Add(new ValidValue(Convert.ToString(row[LabelField]), Convert.ToString(row[ValueField])));
                                }
                            }
                            catch
                            {
                            }

                            return values;
                        }
                    }
                    catch { }
                }
            }
            return null;
        }

        /// <summary>
        /// Static so that other code can apply defaults to any LocalReport. For the matching
        /// parameter, a dataset-based DefaultValue takes every row's ValueField for a multi-value
        /// parameter and the first row's for a single-value one. Otherwise the literal Value
        /// elements are used. The result is applied with SetParameters.
        /// </summary>
        public static void SetParameterDefaultValues(Report report, ReportParameterInfo param, LocalReport localReport)
        {
            XPathDocument doc;
            using (Stream definitionStream = new MemoryStream(report.Data))
            {
                doc = new XPathDocument(definitionStream);
            }
            XPathNavigator nav = doc.CreateNavigator();
            nav.MoveToFollowing(XPathNodeType.Element);
            XPathExpression expr = nav.Compile("//r:ReportParameters/r:ReportParameter");

            // Set up namespace manager:
            XmlNamespaceManager mgr = new XmlNamespaceManager(
               nav.NameTable);
            // get the report namespaces from the report
            IDictionary<string, string> namespaces =
               nav.GetNamespacesInScope(XmlNamespaceScope.All);
            // use the namespaces, or if there is just a default namespace use the prefix "r"
            foreach (KeyValuePair<string, string> ns in namespaces) mgr.AddNamespace(string.IsNullOrEmpty(ns.Key) ? "r" : ns.Key, ns.Value);

            // Attach the XmlNamespaceManager to the expression:
            expr.SetContext(mgr);

            // iterate through each query set (sets of parameter data)
            // or data source connection info (connection string, user id, password)
            foreach (XPathNavigator parameter in
               nav.Select(expr))
            {
                string parameterName = Convert.ToString(parameter.Evaluate("string( @Name )", mgr));

                if (param.Name == parameterName)
                {
                    try
                    {
                        string ValueField;
                        // An empty name means the definition has no DataSetReference for the
                        // default, so the literal Values branch below is used.
                        string dataSetName = Convert.ToString(parameter.Evaluate("string( r:DefaultValue/r:DataSetReference/r:DataSetName )", mgr));
                        if (dataSetName != "")
                        {
                            ValueField = Convert.ToString(parameter.Evaluate("string( r:DefaultValue/r:DataSetReference/r:ValueField )", mgr));
                            // some parameters are single value, some
                            // are multivalued
                            try
                            {
                                // Requires the dataset to be loaded already, which is why the
                                // constructor calls RefreshDataSources first.
                                ReportDataSource dataSource = localReport.DataSources[dataSetName];
                                DataTable data = dataSource.Value as DataTable;
                                if (param.MultiValue)
                                {
                                    List<string> defValue = new List<string>();
                                    foreach (DataRow row in data.Rows)
                                    {
                                        defValue.Add(Convert.ToString(row[ValueField]));
                                    }
                                    localReport.SetParameters(new ReportParameter(param.Name, defValue.ToArray()));
                                }
                                else
                                {
                                    // An empty table makes Rows[0] throw; the catch prints the
                                    // message and leaves the parameter as it was.
                                    string defValue = Convert.ToString(data.Rows[0][ValueField]);
                                    localReport.SetParameters(new ReportParameter(param.Name, defValue));
                                }
                            }
                            catch (Exception e)
                            {
                                // Failures in the dataset branch are only printed to the console;
                                // the parameter keeps its previous value.
                                Console.WriteLine(e.Message);
                            }
                        }
                        else
                        {
                            // use the default values
                            if (param.MultiValue)
                            {
                                // With no Value elements this sets an empty array for the
                                // multi-value parameter.
                                List<string> defValue = new List<string>();
                                foreach (XPathNavigator value in
                                   parameter.Select("r:DefaultValue/r:Values/r:Value", mgr))
                                {
                                    defValue.Add(Convert.ToString(value.Value));
                                }
                                localReport.SetParameters(new ReportParameter(param.Name, defValue.ToArray()));
                            }
                            else
                            {
                                // string() gives an empty string when no Value element exists, so
                                // a single-value parameter without a literal default is set to "".
                                string defValue = Convert.ToString(
                                    parameter.Evaluate("string( r:DefaultValue/r:Values/r:Value )", mgr));
                                localReport.SetParameters(new ReportParameter(param.Name, defValue));
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
        }

        #region Printing
        /// <summary>
        /// Shows the print dialog for the currently loaded report
        /// </summary>
        public void Print()
        {
            // Opens the viewer's own print dialog for the report as currently rendered.
            reportViewer.PrintDialog();
        }

        public void QuietPrint2()
        {
            // Hands the current LocalReport to ReportPrinting.RDL.ReportPrintDocument and prints
            // through it.
            ReportPrinting.RDL.ReportPrintDocument printDoc = new ReportPrinting.RDL.ReportPrintDocument(this.reportViewer.LocalReport);
            printDoc.Print();

        }

        // Prints the currently loaded report to the default printer, without a dialog.
        public void QuietPrint()
        {
            // Renders every page to EMF streams with Export, then prints them to the default
            // printer through PrintPage, writing timings to the console.
            Stopwatch sw = Stopwatch.StartNew();
            Export(reportViewer.LocalReport);
            System.Console.WriteLine("Exporting report to metafile took {0} ms", sw.ElapsedMilliseconds);
            sw.Restart();
            // Throws when rendering produced no pages, since PrintPage would otherwise index an
            // empty list.
            if (m_streams == null || m_streams.Count == 0)
                throw new Exception("Error: no stream to print.");
            // A new PrintDocument uses the default printer; IsValid is false when there is none.
            PrintDocument printDoc = new PrintDocument();
            if (!printDoc.PrinterSettings.IsValid)
            {
                throw new Exception("Error: cannot find the default printer.");
            }
            else
            {
                // The handler is attached to a fresh PrintDocument on each call, so repeated calls
                // do not add duplicate handlers.
                printDoc.PrintPage += new PrintPageEventHandler(PrintPage);
                // Reset before printing because PrintPage advances the index once per page.
                m_currentPageIndex = 0;
                printDoc.Print();
                Console.WriteLine("Calling PrintDocument.Print took {0} ms", sw.ElapsedMilliseconds);
            }
        }
        #endregion

        /// <summary>
        /// Renders the whole report to PDF in memory with default device settings, using whatever
        /// data sources are currently loaded, and discards warnings. The returned stream wraps the
        /// bytes at position 0.
        /// </summary>
        public MemoryStream ExportToPDF()
        {
            Warning[] warnings;
            string[] streamIds;
            string mimeType = null;
            string encoding = null;
            string extension = null;


            byte[] bytes = reportViewer.LocalReport.Render(
            "PDF", null, out mimeType, out encoding, out extension,
            out streamIds, out warnings);

            return new MemoryStream(bytes);
        }

        #region Render Report on Parameter Input
        /// <summary>
        /// Renders the currently loaded report
        /// </summary>
        private void RenderReport()
        {
            // Shows a wait cursor while data is refreshed, then renders; the finally restores the
            // default cursor even if an exception escapes.
            Cursor.Current = Cursors.WaitCursor;
            try
            {
                // add RD data sources from parameters where possible
                RefreshDataSources();

                // only render report if all parameters will be available
                if (!label_MissingParameterPrompt.Visible)
                {
                    // Skipped while the missing-value label is visible, so the viewer keeps its
                    // previous output until every required parameter has a value.
                    reportViewer.RefreshReport();
                }

            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Clears the missing-value label and all data sources, then runs the main report's queries
        /// again with the current parameter values. Any errors are shown in the label, which stops
        /// RenderReport from refreshing the viewer.
        /// </summary>
        public void RefreshDataSources()
        {
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                label_MissingParameterPrompt.Visible = false;
                label_MissingParameterPrompt.Text = "";
                // Cleared first so that datasets skipped this time do not keep data from an
                // earlier run.
                reportViewer.LocalReport.DataSources.Clear();
                string errors;
                RefreshReportDataSources(Report, reportViewer.LocalReport.GetParameters(), reportViewer.LocalReport.DataSources, out errors);
                if (errors != null)
                {
                    label_MissingParameterPrompt.Text += errors;
                    label_MissingParameterPrompt.Visible = true;
                }
            }
            catch (Exception e)
            {
                // A connection failure or an incomplete query ends the refill; datasets added
                // before the failure stay loaded.
                MessageBox.Show("An error occured while retreiving your data :\n" + e.Message);
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
        }

        /// <summary>
        /// Static and shared by the main report and by subreports. It opens one SqlConnection from
        /// ReportFactory.ConnectionString for every DataSet in the definition and binds each query
        /// parameter from the matching report parameter. When nothing is missing, it expands
        /// multi-value parameters, runs the query and adds the DataTable under the dataset name.
        /// errors stays null when no parameter is missing.
        /// </summary>
        internal static void RefreshReportDataSources(Report report, ReportParameterInfoCollection parameters, ReportDataSourceCollection dataSources, out string errors)
        {
            errors = null;
            XPathDocument doc;
            using (Stream definitionStream = new MemoryStream(report.Data))
            {
                doc = new XPathDocument(definitionStream);
            }
            XPathNavigator nav = doc.CreateNavigator();
            nav.MoveToFollowing(XPathNodeType.Element);
            XPathExpression expr = nav.Compile("//r:DataSets/r:DataSet");

            // Set up namespace manager:
            XmlNamespaceManager mgr = new XmlNamespaceManager(
               nav.NameTable);
            // get the report namespaces from the report
            IDictionary<string, string> namespaces =
               nav.GetNamespacesInScope(XmlNamespaceScope.All);
            // use the namespaces, or if there is just a default namespace use the prefix "r"
            foreach (KeyValuePair<string, string> ns in namespaces) mgr.AddNamespace(string.IsNullOrEmpty(ns.Key) ? "r" : ns.Key, ns.Value);

            // Attach the XmlNamespaceManager to the expression:
            expr.SetContext(mgr);

            // One open connection serves every dataset query and is closed when the using block
            // ends.
            using (SqlConnection conn = new SqlConnection(ReportFactory.ConnectionString))
            {
                conn.Open();

                // iterate through each query set (sets of parameter data)
                // or data source connection info (connection string, user id, password)
                foreach (XPathNavigator dataset in
                   nav.Select(expr))
                {
                    string dataSetName = Convert.ToString(dataset.Evaluate("string( @Name )", mgr));
                    string commandType = Convert.ToString(dataset.Evaluate("string( r:Query/r:CommandType )", mgr));
                    string commandText = Convert.ToString(dataset.Evaluate("string( r:Query/r:CommandText )", mgr));

                    if (string.IsNullOrEmpty(dataSetName) || string.IsNullOrEmpty(commandText))
                    {
                        // Escapes the whole method, and datasets processed earlier stay in
                        // dataSources; RefreshDataSources catches it and shows a message box.
                        throw new Exception("Could not obtain query for report definition.");
                    }

                    SqlCommand cmd = conn.CreateCommand();

                    // default timeout is 30s, use a longer one
                    cmd.CommandTimeout = 60;

                    // Then set the query string 
                    cmd.CommandText = commandText;

                    // Any non-empty CommandType is treated as a stored procedure; an empty one
                    // means inline SQL.
                    if (commandType == null || commandType == "")
                    {
                        cmd.CommandType = CommandType.Text;
                    }
                    else
                    {
                        cmd.CommandType = CommandType.StoredProcedure;
                    }
                    // Tracked per dataset, so one dataset with a missing value does not stop the
                    // others from loading.
                    bool anyMissing = false;
                    List<string> missingParameters = new List<string>();
                    // query parameters map to sql input params
                    foreach (XPathNavigator field in dataset.Select("r:Query/r:QueryParameters/r:QueryParameter", mgr))
                    {
                        // Query parameter names carry a leading "@"; Substring(1) turns
                        // "@StartDate" into "StartDate" to look up the report parameter.
                        string parameterName = Convert.ToString(field.Evaluate(" string(@Name) "));
                        string parameterValue = Convert.ToString(field.Evaluate(" string(r:Value) ", mgr));

                        try
                        {
                            // The code treats null as meaning no report parameter has this name.
                            ReportParameterInfo reportParameterInfo =
                               parameters[parameterName.Substring(1)];

                            // A subreport binds only the query parameters its parent passed; the
                            // rest are left out of the command.
                            if (report.IsSubreport && reportParameterInfo == null)
                            {
                                continue;
                            }

                            // no report parameter, use the value from the query definition
                            if ((reportParameterInfo == null) && parameterValue != null)
                            {
                                if (!cmd.Parameters.Contains(parameterName))
                                {
                                    cmd.Parameters.Add(new SqlParameter(parameterName, parameterValue));
                                }
                                continue;
                            }

                            // based on the actual data type, cast the parameter correctly before handing
                            // off to the sql adapter
                            object parameterActualValue;
                            // Only the first value is converted; an empty Values list throws, and
                            // the catch below reports the parameter as missing.
                            switch (reportParameterInfo.DataType)
                            {
                                case ParameterDataType.DateTime:
                                    parameterActualValue = Convert.ChangeType(
                                       reportParameterInfo.Values[0], typeof(DateTime)
                                    );
                                    break;
                                case ParameterDataType.Boolean:
                                    parameterActualValue = Convert.ChangeType(
                                       reportParameterInfo.Values[0], typeof(bool)
                                    );
                                    break;
                                case ParameterDataType.Float:
                                    parameterActualValue = Convert.ChangeType(
                                       reportParameterInfo.Values[0], typeof(float)
                                    );
                                    break;
                                case ParameterDataType.Integer:
                                    parameterActualValue = Convert.ChangeType(
                                       reportParameterInfo.Values[0], typeof(int)
                                    );
                                    break;
                                case ParameterDataType.String:
                                    parameterActualValue = Convert.ChangeType(
                                       reportParameterInfo.Values[0], typeof(string)
                                    );
                                    break;
                                default:
                                    parameterActualValue = reportParameterInfo.Values[0];
                                    break;
                            }

                            // RDL fails at times because we have a data set
                            // that has default query values, but the default
                            // values factory used to push the values
                            // to the param actually need a full query

                            // we're missing a parameter for the overall set 
                            if (
                               (!reportParameterInfo.AreDefaultValuesQueryBased)
                               && reportParameterInfo.Visible
                               && parameterActualValue == null
                               && !reportParameterInfo.Nullable
                               || ( // or, blank out text fields?
                                  parameterActualValue as string == ""
                                  && !reportParameterInfo.AllowBlank
                            )
                            )
                            {
                                // && binds tighter than ||, so two separate cases raise this
                                // error. First: a visible, non-nullable parameter without
                                // query-based defaults whose value is null. Second: an empty
                                // string when blanks are not allowed, regardless of visibility. A
                                // hidden parameter with a null value is not reported.
                                errors = errors + "The '" + parameterName.Substring(1) + "' parameter is missing a value \n";
                                anyMissing = true;
                            }
                            else
                            {
                                // multivalue parameters are expanded into a table variable below
                                if (reportParameterInfo.MultiValue)
                                {
                                }
                                else
                                {
                                    // The Contains check keeps one SqlParameter when the same name
                                    // appears more than once in the query parameters.
                                    if (!cmd.Parameters.Contains(parameterName))
                                    {
                                        // add a new Param object to the command,
                                        // and cast it, so that we get a correct
                                        // expression in the SQL
                                        cmd.Parameters.AddWithValue(parameterName, parameterActualValue);
                                    }
                                }
                            }
                        }
                        catch
                        {
                            // Any failure while binding, such as a failed conversion or a missing
                            // value, is reported as a missing value.
                            errors = errors + "The '" + parameterName.Substring(1) + "' parameter is missing a value \n";
                            anyMissing = true;
                        }
                    }
                    // if we haven't got all our data, don't try to run the query
                    // wait until the user provides the parameter
                    if (!anyMissing)
                    {
                        // Runs only when every parameter of this dataset has a value; otherwise
                        // the dataset is not added and the error text is left to the caller.
                        try
                        {
                            // Loops over every report parameter, not only those in this query, so
                            // every multi-value parameter is expanded into this command.
                            foreach (ReportParameterInfo param in parameters)
                            {
                                if (param.MultiValue)
                                {
                                    // parent holds the text built so far, including earlier
                                    // expansions, which is then placed after the new declaration
                                    // and inserts.
                                    string parent = cmd.CommandText;
                                    cmd.CommandText = "declare @table" + param.Name + " table(value varchar(4000) )\n";
                                    int valueIndex = 0;
                                    foreach (string value in param.Values)
                                    {
                                        // Names are uppercased so that they still match after the
                                        // whole text is uppercased below.
                                        string valueParameterName = ("@table" + param.Name + "_" + valueIndex++).ToUpper();
                                        cmd.CommandText += "insert into @table" + param.Name + " VALUES(" + valueParameterName + ")\n";
                                        // A null value becomes an empty string; values are
                                        // uppercased like the rest of the command.
                                        cmd.Parameters.AddWithValue(valueParameterName, (value ?? "").ToUpper());
                                    }
                                    // Worked example: a multi-value parameter Ids with values "a"
                                    // and "b" turns the query into a declaration of @tableIds, two
                                    // inserts bound to @TABLEIDS_0 = "A" and @TABLEIDS_1 = "B",
                                    // then the original text with every "@Ids" replaced by
                                    // "(select value from @tableIds)", all uppercased. The match
                                    // ignores case, as the text is already uppercased when a second
                                    // multi-value parameter is expanded.
                                    cmd.CommandText += Regex.Replace(parent, "@" + Regex.Escape(param.Name), "(select value from @table" + param.Name + ")", RegexOptions.IgnoreCase);
                                    cmd.CommandText = cmd.CommandText.ToUpper();
                                }
                            }
                            // execute the query
                            DataTable dataSetData = new DataTable();
                            // The connection is already open, so the adapter runs the command on
                            // it and fills the table with the result set's columns.
                            SqlDataAdapter adapter = new SqlDataAdapter(cmd);
                            adapter.Fill(dataSetData);
                            // Added under the definition's dataset name, the name
                            // SetParameterDefaultValues and GetParameterQueryValues later use for
                            // lookup.
                            dataSources.Add(new ReportDataSource(dataSetName, dataSetData));
                        }
                        catch (Exception e)
                        {
                            // A failed query shows its message and skips only this dataset;
                            // nothing is added to errors, so the label is not shown for it.
                            MessageBox.Show(e.Message);
                        }
                    }
                }
            }
        }
        #endregion Render Report on Parameter Input

    }

    /// <summary>
    /// A read-only label and value pair; the constructor takes the label first.
    /// </summary>
    public class ValidValue
    {
        private string _label;
        private string _value;

        public string Label { get { return _label; } }
        public string Value { get { return _value; } }

        public ValidValue(string Label, string Value)
        {
            this._label = Label;
            this._value = Value;
        }
    }

    /// <summary>
    /// A list of ValidValue items, as returned by GetParameterQueryValues.
    /// </summary>
    public class ValidValues : List<ValidValue>
    {
        public ValidValues()
            : base()
        {
        }

        /// <summary>
        /// Starts the list with the items of the given sequence, in order.
        /// </summary>
        public ValidValues(IEnumerable<ValidValue> list)
            : base(list)
        {
        }
    }
}
