/*
 * Stores report definitions in a database through an Entity Framework context opened and disposed
 * on each call, and supports listing, lookup by "category/name", rename, delete and save. Each row
 * holds the layout bytes plus category, name, description, type, engine, parent name and a version
 * string. Save reads a revision string from the layout XML with GetRevisionNumber, then uses its
 * first segment to find the rows to overwrite, falling back to a match by name. Subreports are
 * rows whose ParentReport holds the parent's name, and Delete and Save drop them together with the
 * parent. Display construction and printing run off the calling thread and take turns through one
 * static lock.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using ALRATRA.Logging;
using RENBEVIA.Reports;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.ViewModels.Reports;
using Report = BRIRAVIK.Data.Report;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Two recalls are equal when Criteria and Reference match, ignoring case, and two nulls count
    /// as equal. The hash uses the Reference ignoring case, and a null Reference hashes as empty.
    /// </summary>
    public class RecallComparer : IEqualityComparer<Data.Recall>
    {
        /// <summary>
        /// Null-safe through the ?. operators, so a null recall also equals a recall whose Criteria
        /// and Reference are both null.
        /// </summary>
        public bool Equals(Recall x, Recall y)
        {
            if (string.Equals(x?.Criteria, y?.Criteria, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x?.Reference, y?.Reference, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Only Reference feeds the hash, so items that are equal always share a hash, and items
        /// differing only in Criteria collide but stay unequal.
        /// </summary>
        public int GetHashCode(Recall obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.Reference ?? string.Empty);
        }
    }

    /// <summary>
    /// Uses the same rule as RecallComparer, applied to view models: equal when Criteria and
    /// Reference match ignoring case, with the hash taken from Reference alone.
    /// </summary>
    public class RecallViewModelComparer : IEqualityComparer<RecallDefinitionViewModel>
    {
        public bool Equals(RecallDefinitionViewModel x, RecallDefinitionViewModel y)
        {
            if (string.Equals(x?.Criteria, y?.Criteria, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x?.Reference, y?.Reference, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            return false;
        }

        public int GetHashCode(RecallDefinitionViewModel obj)
        {
            return StringComparer.OrdinalIgnoreCase.GetHashCode(obj?.Reference ?? string.Empty);
        }
    }

    public class DbReportService : IReportService
    {
        /// <summary>
        /// Static, so it is shared by every instance of the service.
        /// </summary>
        private static readonly object PrintLock = new object();

        public DbReportService()
        {
            // Every construction writes this static connection string, which is then used by all
            // ReportFactory calls.
            ReportFactory.ConnectionString = Database.sqlConnectionString;
        }

        /// <summary>
        /// The predicate is applied in the database query, and a null predicate returns every
        /// report. The projection leaves out Data, so the layout bytes are not loaded.
        /// </summary>
        public List<ReportDetailsViewModel> GetReports(Expression<Func<Report, bool>> predicate = null)
        {
            using (var db = Database.getEntities())
            {
                var reports = db.Reports.AsQueryable();
                if (predicate != null)
                {
                    reports = db.Reports.Where(predicate);
                }

                return reports.Select(x => new ReportDetailsViewModel
                {
                    Category = x.Category,
                    Name = x.Name,
                    Description = x.Description,
                    Type = x.Type
                }).ToList();
            }
        }

        public List<ReportIndexDetails> GetReportsIndexDetails()
        {
            using (var db = Database.getEntities())
            {
                // Both Revision and DocId take the stored Version string, and FileName repeats
                // Name.
                return db.Reports.AsQueryable().Select(x => new ReportIndexDetails
                                                            {
                    FileName = x.Name,
                    Description = x.Description,
                    Revision = x.Version,
                    DocId = x.Version,
                    Category = x.Category,
                    Name = x.Name,
                    Type = x.Type
                }).ToList();
            }
        }

        /// <summary>
        /// Splits at the last backslash, or at the last slash when there is no backslash past index
        /// 0. For example, "Sales/Monthly" gives category "Sales" and name "Monthly". A bare
        /// "Monthly" leaves category null, which matches any category, and the first matching row
        /// is returned.
        /// </summary>
        public ReportDetailsViewModel GetReport(string categoryAndName)
        {
            if (categoryAndName == null)
                return null;

            using (var db = Database.getEntities())
            {
                string category = null;
                string name = categoryAndName;
                var index = categoryAndName.LastIndexOf("\\");
                if (index <= 0)
                {
                    index = categoryAndName.LastIndexOf("/");
                }

                if (index > 0)
                {
                    category = categoryAndName.Substring(0, index);
                    name = categoryAndName.Substring(index + 1);
                }

                // Strips separators left at the ends, so "/Monthly" (split index 0, so no split
                // happens) becomes name "Monthly".
                category = category?.Trim('/', '\\');
                name = name.Trim('/', '\\');

                return db.Reports
                    .Where(r => (string.IsNullOrEmpty(category) || r.Category == category) && r.Name == name)
                    .Select(x => new ReportDetailsViewModel
                    {
                        Category = x.Category,
                        Name = x.Name,
                        Description = x.Description,
                        Type = x.Type
                    }).FirstOrDefault();
            }
        }

        public IEnumerable<string> GetReportFullNames()
        {
            using (var db = Database.getEntities())
            {
                // Loads only the two columns, then joins them in memory into the "Category/Name"
                // form that GetReport parses. A null or empty category gives the bare name.
                var reports = db.Reports.Select(r => new {r.Category, r.Name}).ToList();

                var list = reports.Select(row => string.IsNullOrEmpty(row.Category) ? row.Name : row.Category + "/" + row.Name).ToList();
                return list;
            }
        }

        public IEnumerable<string> GetReportCategories()
        {
            return ReportFactory.GetReportCategories().ToList();
        }

        public void Delete(ReportDetailsViewModel report)
        {
            using (var db = Database.getEntities())
            {
                // Matches on Name alone and ignores Category. When no row matches, nothing is
                // removed, including subreports.
                var dbReport = db.Reports.FirstOrDefault(r => r.Name == report.Name);
                if (dbReport == null)
                    return;

                db.Reports.Remove(dbReport);

                // Subreports are found by the parent's name and removed in the same SaveChanges as
                // the parent.
                var subReports = db.Reports.Where(r => r.ParentReport == report.Name).ToList();
                foreach (var subReport in subReports)
                {
                    db.Reports.Remove(subReport);
                }

                db.SaveChanges(CurrentUser.Username);
            }
        }

        public void UpdateVersionNumber(string reportName)
        {
            using (var db = Database.getEntities())
            {
                var report = db.Reports.FirstOrDefault(r => r.Name == reportName);
                // Only fills in a missing version, so an existing version is never recomputed.
                if (report == null || !string.IsNullOrWhiteSpace(report.Version))
                    return;

                report.Version = GetRevisionNumber(report.Data).ToString();
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Loading throws when the bytes are not well-formed XML. The first pattern runs over the
        /// serialized InnerXml and must find exactly one Paragraphs block whose Value starts with
        /// REV. The text around that Value may not contain a double quote.
        /// </summary>
        public StringBuilder GetRevisionNumber(byte[] data)
        {
            var doc = new XmlDocument();
            using (var stream = new MemoryStream(data))
            {
                doc.Load(stream);
            }
            var revisionNumber = new StringBuilder();
            var regexStr = "<Paragraphs>[^\"]+<Value>\\s*REV+[a-z,A-Z,0-9,\\s]*</Value>[^\"]+</Paragraph>";
            var regex = new Regex(regexStr, RegexOptions.IgnoreCase);
            var matches = regex.Matches(doc.InnerXml);
            // Zero or several matches are logged, and an empty builder is returned.
            if (matches.Count != 1)
            {
                Logger.LogError("Regex expression was not able to extract revision number from report");
                return revisionNumber;
            }

            var valueRegexStr = "<Value>\\s*[A-Z,a-z,0-9,\\-?,\\s]*</Value>";
            var valueRegex = new Regex(valueRegexStr, RegexOptions.IgnoreCase);
            // Collects every Value element inside the matched block. For example, values "rev 3"
            // and "ab 12" become "REV3/AB12": each is upper-cased, its spaces and tags are
            // stripped, and the results are joined with "/".
            var valueMatches = valueRegex.Matches(matches[0].Value);
            foreach (Match match in valueMatches)
            {
                revisionNumber.Append(match.Value.ToUpper().Replace(" ", string.Empty).Replace("<VALUE>", string.Empty).Replace("</VALUE>", string.Empty));
                revisionNumber.Append("/");
            }
            // Drops the trailing "/". The outer match contains at least one Value that this
            // pattern also accepts, so the builder is not empty here.
            return revisionNumber.Remove(revisionNumber.Length - 1, 1);
        }

        /// <summary>
        /// Replaces the row instead of editing it, so the name and category can change. The data,
        /// default parameters, engine, parent and version are carried over. Subreports still
        /// holding the old name in ParentReport are left as they are.
        /// </summary>
        public void Update(ReportDetailsViewModel oldReport, ReportDetailsViewModel report)
        {
            using (var db = Database.getEntities())
            {
                var oldDbReport = db.Reports.FirstOrDefault(r => r.Name == oldReport.Name && r.Category == oldReport.Category);
                if (oldDbReport == null)
                {
                    Logger.LogError("Error trying to save report " + oldReport.Name + ": Not Found");
                    throw new Exception("Unable to find report to update");
                }

                var dbReport = new Report
                {
                    Data = oldDbReport.Data,
                    Category = report.Category,
                    Name = report.Name,
                    Description = report.Description,
                    Type = report.Type,
                    DefaultParameters = oldDbReport.DefaultParameters,
                    Engine = oldDbReport.Engine,
                    ParentReport = oldDbReport.ParentReport,
                    Version = oldDbReport.Version
                };

                db.Reports.Remove(oldDbReport);
                db.Reports.Add(dbReport);

                db.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// Picks the rows to overwrite in this order: rows sharing the document id, then rows with
        /// the same name, then a new row. It then writes the new layout and revision into every
        /// picked row and replaces the subreports once, all in one SaveChanges.
        /// </summary>
        public void Save(ReportViewModel report)
        {
            using (var db = Database.getEntities())
            {
                var revisionNumber = GetRevisionNumber(report.Data).ToString();
                // The document id is the first segment of the revision string, or the whole string
                // when there is no "/". An empty revision gives an empty id.
                var docId = string.IsNullOrWhiteSpace(revisionNumber) ? string.Empty : revisionNumber.Split('/')[0];
                // With an empty docId this list is discarded by the branch below.
                var docPrefix = docId + "/";
                // For example, revision "REV3/AB12" gives docId "REV3", which matches versions
                // "REV3" and "REV3/...". The matches are ordered newest-first by string
                // comparison.
                var dbReports = db.Reports.Where(r => r.Version == docId || r.Version.StartsWith(docPrefix)).OrderByDescending(x => x.Version).ToList();
                if (string.IsNullOrWhiteSpace(docId))
                {
                    var dbReport = db.Reports.FirstOrDefault(r => r.Name == report.Name);
                    dbReports = new List<Report>();
                    if (dbReport != null)
                    {
                        dbReports.Add(dbReport);
                    }
                }

                if (!dbReports.Any())
                {
                    // No row shares the document id, so rows with the same name are used.
                    dbReports = db.Reports.Where(r => r.Name == report.Name).OrderBy(o => o.Name).ToList();
                }

                if (!dbReports.Any())
                {
                    // The category is set to empty, never null, because the loop below calls
                    // ToLowerInvariant on it.
                    var dbReport = new Report();
                    dbReport.Name = report.Name;
                    dbReport.Category = report.Category ?? string.Empty;
                    dbReports.Add(dbReport);
                    db.Reports.Add(dbReport);
                }

                var subReportsSaved = false;
                foreach (var dbReport in dbReports.ToList())
                {
                    // A category that differs, ignoring case, removes the row and adds a new one
                    // under the new category. A null category in the view model always counts as
                    // different and gives an empty category. Otherwise the row is updated in
                    // place.
                    if (dbReport.Category.ToLowerInvariant() != report?.Category?.ToLowerInvariant())
                    {
                        db.Reports.Remove(dbReport);
                        var newdbReport = new Report();
                        newdbReport.Name = report.Name;
                        newdbReport.Category = report.Category ?? string.Empty;
                        newdbReport.Description = report?.Description ?? dbReport?.Description;
                        newdbReport.Engine = report?.Engine.ToString();
                        newdbReport.ParentReport = null;
                        newdbReport.Data = report?.Data;
                        // Every picked row receives the same data and full revision string.
                        newdbReport.Version = revisionNumber;
                        db.Reports.Add(newdbReport);
                    }
                    else
                    {
                        dbReport.Description = report?.Description ?? dbReport?.Description;
                        dbReport.Engine = report?.Engine.ToString();
                        dbReport.ParentReport = null;
                        dbReport.Data = report?.Data;
                        dbReport.Version = revisionNumber;
                    }

                    // Runs only on the first matched row, removing existing rows and adding the
                    // subreports once.
                    if (subReportsSaved)
                        continue;
                    subReportsSaved = true;
                    // Existing subreports are found by the parent's name and removed, then rebuilt
                    // from the view model, each with its own revision read from its data.
                    var subReports = db.Reports.Where(r => r.ParentReport == report.Name).ToList();
                    foreach (var subReport in subReports)
                    {
                        db.Reports.Remove(subReport);
                    }

                    foreach (var subReport in report.Subreports)
                    {
                        var rpt = new Report
                        {
                            Name = subReport.Name
                        };
                        // The row is tracked at this point, so the properties set after Add are
                        // still saved by the final SaveChanges.
                        db.Reports.Add(rpt);
                        rpt.Description = subReport.Description ?? string.Empty;
                        rpt.Category = subReport.Category ?? string.Empty;
                        rpt.Engine = subReport.Engine.ToString();
                        rpt.ParentReport = subReport.ParentReportName;
                        rpt.Data = subReport.Data;
                        rpt.Version = GetRevisionNumber(subReport.Data).ToString();
                    }
                }

                db.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// async void, so exceptions cannot be observed by callers: they are logged here. The view
        /// model is built on a worker thread. The version update and dialog run after the await,
        /// on the caller's context.
        /// </summary>
        public async void ShowReport(ReportDetailsViewModel reportDetailsViewModel, Dictionary<string, object> parameters)
        {
            try
            {
                // The view model is built inside PrintLock, so it waits for any print in progress.
                var createReport = Task.Run(() => { lock (PrintLock) return new DisplayReportViewModel(reportDetailsViewModel.Name, reportDetailsViewModel.Category, parameters); });
                await createReport;
                // The task has already completed, so Result does not block here.
                var reportVm = createReport.Result;
                // Fills in a missing version only after the report has been built successfully.
                UpdateVersionNumber(reportDetailsViewModel.Name);
                ServiceLocator.Instance.GetService<IDialogService>().Show(reportVm, false);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Returns as soon as the thread starts, so the info log below records the start of a
        /// print, not its completion.
        /// </summary>
        public void Print(string categoryAndName, Dictionary<string, object> parameters)
        {
            try
            {
                // Exceptions thrown on this thread cannot reach the outer catch, so they are
                // logged here.
                var thread = new Thread(() => {
                    try
                    {
                        // Static parameters are shared, so prints and report displays set and
                        // use them one at a time.
                        lock (PrintLock)
                        {
                            ReportFactory.Parameters = parameters;
                            ReportFactory.PrintReport(categoryAndName);
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex);
                    }
                })
                {
                    // A background thread does not keep the process alive, so a print still
                    // running when the application exits is abandoned.
                    IsBackground = true,
                    Name = "LORRANIA6ReportService_Print" + Guid.NewGuid()
                };


                thread.Start();


                Logger.LogInfo("Printed Report " + categoryAndName);
            }
            catch (Exception ex)
            {
                Logger.LogError("Error printing report " + categoryAndName);
                Logger.LogException(ex);
            }
        }
    }
}
