using System;
using System.Collections.Generic;
using BRIRAVIK.Common;
using RENBEVIA.Reports;

namespace BRIRAVIK.Services.ViewModels.Reports
{
    /// <summary>
    /// A report as the report lists show it; ShowReportCommand shows it through the registered
    /// report service, with its parameters passed as a dictionary.
    /// </summary>
    public class ReportDetailsViewModel
    {
        private DelegateCommand _showReportCommand;

        public string Category { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string Type { get; set; }

        public DelegateCommand ShowReportCommand => _showReportCommand ?? (_showReportCommand = new DelegateCommand(
            p => ServiceLocator.Instance.GetService<IReportService>().ShowReport(this, p as Dictionary<string, object>)));
    }

    /// <summary>
    /// A report layout to store, with its subreports.
    /// </summary>
    public class ReportViewModel
    {
        public string Name { get; set; }

        public string Category { get; set; }

        public string Description { get; set; }

        public ReportEngines Engine { get; set; }

        public byte[] Data { get; set; }

        /// <summary>
        /// For a subreport, the name of the report that holds it.
        /// </summary>
        public string ParentReportName { get; set; }

        public List<ReportViewModel> Subreports { get; set; } = new List<ReportViewModel>();
    }

    /// <summary>
    /// A report as the report index lists it: the file, its revision and document id.
    /// </summary>
    public class ReportIndexDetails
    {
        public string FileName { get; set; }

        public string Description { get; set; }

        public string Revision { get; set; }

        public string DocId { get; set; }

        public string Category { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        /// <summary>
        /// The report's path on the report server.
        /// </summary>
        public string Path { get; set; }
    }

    /// <summary>
    /// A report shown in its viewer: the viewer is built, with the parameters, when the view model
    /// is created (the report service creates it off the UI thread).
    /// </summary>
    public class DisplayReportViewModel
    {
        public DisplayReportViewModel(string name, string category, Dictionary<string, object> parameters)
        {
            Name = name;
            Category = category;
            Parameters = parameters;
            ReportFactory.Parameters = parameters ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            ReportViewer = ReportFactory.DisplayReport(name, category ?? string.Empty);
        }

        public string Name { get; }

        public string Category { get; }

        public Dictionary<string, object> Parameters { get; }

        /// <summary>
        /// Null when the report can't be found or has no viewer for its engine.
        /// </summary>
        public IReportViewerControl ReportViewer { get; }
    }
}
