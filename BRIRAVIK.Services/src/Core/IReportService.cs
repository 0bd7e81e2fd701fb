using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels.Reports;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Reports: listing, showing, printing and managing them.
    /// </summary>
    public interface IReportService
    {
        /// <summary>
        /// The filter is an expression rather than a delegate, so a LINQ provider can translate it;
        /// it is null by default.
        /// </summary>
        List<ReportDetailsViewModel> GetReports(Expression<Func<BRIRAVIK.Data.Report, bool>> predicate = null);
        List<ReportIndexDetails> GetReportsIndexDetails();
        ReportDetailsViewModel GetReport(string categoryAndName);
        IEnumerable<string> GetReportFullNames();
        IEnumerable<string> GetReportCategories();
        void Delete(ReportDetailsViewModel report);
        void UpdateVersionNumber(string reportName);
        /// <summary>
        /// Takes both the old and the new details of the report.
        /// </summary>
        void Update(ReportDetailsViewModel oldReport, ReportDetailsViewModel report);
        void Save(ReportViewModel report);
        /// <summary>
        /// Parameters are passed by name as objects.
        /// </summary>
        void ShowReport(ReportDetailsViewModel reportDetailsViewModel, Dictionary<string, object> parameters);
        void Print(string categoryAndName, Dictionary<string, object> parameters);
    }
}
