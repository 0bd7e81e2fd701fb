/*
 * Talks to an SSRS report server over two SOAP endpoints: a management proxy lists, uploads and
 * deletes catalog items, and an execution proxy renders a report to PDF for printing. The server
 * URL comes from the "ReportServerUrl" setting, with a default built from the host in the
 * application's database connection string. Every public method builds its own proxy through the
 * static factories at the bottom, so no connection state is shared between calls. Listing methods
 * fetch the whole catalog recursively from the root and filter it in memory. Save uploads a
 * report, makes sure its folder and the shared data source exist, rebinds the report's data
 * sources to that shared source, then repeats for each subreport.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Xml;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Services.CommonServices.SSRS;
using BRIRAVIK.Services.ViewModels.Reports;
using SsrsExecution = BRIRAVIK.Services.CommonServices.SSRS.Execution;
using Image = BRIRAVIK.Data.Image;
using ResourceStrings = BRIRAVIK.Services.Resources.ResourceStrings;
using File = System.IO.File;

namespace BRIRAVIK.Services
{
    public class SsrsReportService : IReportService
    {
        /// <summary>
        /// Probes the server as soon as the service is built. An empty catalog only logs a warning,
        /// but any failure such as an unreachable server or rejected credentials is logged and
        /// rethrown, so construction itself fails.
        /// </summary>
        public SsrsReportService()
        {
            try
            {
                var man = CreateManagementProxy();
                CatalogItem[] folderItems;
                man.ListChildren(new TrustedUserHeader(), "/", true, out folderItems);
                if (!folderItems.Any(i => string.Equals(i.TypeName, "Report", StringComparison.OrdinalIgnoreCase)))
                {
                    Logger.LogWarn("SSRS Report Server found, but no reports currently available");
                }
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                throw;
            }
        }

        /// <summary>
        /// Keeps only catalog items typed "Report" and derives the category from the item's parent
        /// path. Path.GetDirectoryName turns "/A/B/Monthly" into "\A\B", which the trim turns into
        /// "A\B"; a report at the root gives "\", which trims to "". Errors are logged and null is
        /// returned instead of an exception, so callers must handle null.
        /// </summary>
        public List<ReportDetailsViewModel> GetReports(Expression<Func<Report, bool>> predicate = null)
        {
            try
            {
                ReportingService2010SoapClient man = CreateManagementProxy();
                CatalogItem[] folderItems;
                man.ListChildren(new TrustedUserHeader(), @"/", true, out folderItems);

                return folderItems.Where(i => string.Equals(i.TypeName, "Report", StringComparison.OrdinalIgnoreCase))
                    .Select(x => new ReportDetailsViewModel
                    {
                        Category = Path.GetDirectoryName(x.Path).Trim(new[] {'\\', '/'}),
                        Name = x.Name,
                        Description = x.Description,
                        Type = null,
                    }).ToList();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Unlike the other listing methods, this one does not filter by type, so folders and data
        /// sources appear alongside reports. The item ID fills both Revision and DocId, and there
        /// is no try/catch, so server errors reach the caller.
        /// </summary>
        public List<ReportIndexDetails> GetReportsIndexDetails()
        {
            var man = CreateManagementProxy();

            CatalogItem[] folderItems;
            man.ListChildren(new TrustedUserHeader(), @"/", true, out folderItems);

            return folderItems.Select(x => new ReportIndexDetails
            {
                FileName = x.Name,
                Description = x.Description,
                Revision = x.ID,
                DocId = x.ID,
                Path = x.Path
            }).ToList();
        }

        /// <summary>
        /// Compares the whole catalog path with leading and trailing slashes removed on both sides
        /// and case ignored, so "sales/monthly/" matches "/Sales/Monthly". Returns null both when
        /// nothing matches and when the call fails.
        /// </summary>
        public ReportDetailsViewModel GetReport(string categoryAndName)
        {
            try
            {
                ReportingService2010SoapClient man = CreateManagementProxy();
                CatalogItem[] folderItems;
                man.ListChildren(new TrustedUserHeader(), @"/", true, out folderItems);

                return folderItems.Where(i =>
                    string.Equals(i.TypeName, "Report", StringComparison.OrdinalIgnoreCase) &&
                    string.Equals(i.Path.Trim(new[] {'\\', '/'}),
                        categoryAndName.Trim(new[] {'\\', '/'}), StringComparison.OrdinalIgnoreCase))
                    .Select(x => new ReportDetailsViewModel
                    {
                        Category = Path.GetDirectoryName(x.Path).Trim(new[] {'\\', '/'}),
                        Name = x.Name,
                        Description = x.Description,
                        Type = null,
                    }).FirstOrDefault();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// The WinForms ServerReport is used here only to read the report's declared parameter
        /// names. Caller values are copied under the report's own spelling of each name, and keys
        /// with no matching parameter are dropped. Unlike ShowReport, keys are not stripped of a
        /// leading '@' before matching. Any server error propagates to the caller.
        /// </summary>
        public void Print(string categoryAndName, Dictionary<string, object> parameters)
        {
            var executionProxy = CreateExecutionProxy();

            var report = new Microsoft.Reporting.WinForms.ServerReport()
            {
                ReportServerUrl = new Uri(GetServerPath()),
                ReportPath = categoryAndName
            };

            var parms = new Dictionary<string, object>();

            foreach (var param in report.GetParameters())
            {
                // When no key matches, FirstOrDefault yields a default pair whose Value is null,
                // so a null here means either no match or an explicit null. Both cases are skipped
                // and left to the report's defaults.
                object value = parameters.FirstOrDefault(p => ParamMatches(param.Name, p.Key)).Value;
                if (value != null)
                {
                    parms[param.Name] = value;
                }
            }

            var execHeader = new SsrsExecution.ExecutionHeader();
            // Every execution call below is sent with a null trusted-user header.
            var trustedHeader = (SsrsExecution.TrustedUserHeader) null;

            SsrsExecution.ExecutionInfo execInfo = null;

            // LoadReport opens an execution session on the server. Its ExecutionID must be copied
            // into the header before SetExecutionParameters and Render, because those calls find
            // the session through that header.
            executionProxy.LoadReport(trustedHeader, categoryAndName, null, out var srvInfo, out execInfo);

            execHeader.ExecutionID = execInfo.ExecutionID;

            // Values are formatted as text in the "en-us" culture and sent under that culture, so
            // numbers and dates are rendered in that culture's format.
            executionProxy.SetExecutionParameters(execHeader, trustedHeader, parms.Select(x => new SsrsExecution.ParameterValue
            {
                Name = x.Key,
                Value = Convert.ToString(x.Value, CultureInfo.GetCultureInfo("en-US"))
            }).ToArray(), "en-us", out execInfo);

            string outputFormat = "PDF";
            string fileNameExtension = "";
            string encoding;
            string mimeType;
            // This placeholder array is replaced by the out value that Render returns.
            var warnings = new[] {new SsrsExecution.Warning()};
            string[] streams;
            byte[] outputStream;

            // A null device-info argument asks for the PDF renderer's default settings. The whole
            // document comes back as one byte array.
            executionProxy.Render(execHeader, trustedHeader, outputFormat, null,
                out outputStream, out fileNameExtension, out mimeType, out encoding,
                out warnings, out streams);

            // A GUID in the file name keeps concurrent prints from colliding. The file is left in
            // the temp folder after printing.
            var tempOutputFile = Path.Combine(Path.GetTempPath(), $"tempRender-{Guid.NewGuid()}.PDF");
            File.WriteAllBytes(tempOutputFile, outputStream);

            // The shell "Print" verb passes the file to whichever application is registered to
            // print PDFs. Process.Start returns without waiting for printing to finish.
            var info = new ProcessStartInfo(tempOutputFile);
            info.Verb = "Print";
            info.CreateNoWindow = true;
            info.WindowStyle = ProcessWindowStyle.Hidden;
            Process.Start(info);
        }

        public void UpdateVersionNumber(string reportName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Returns false if either name is blank. Otherwise it compares the names
        /// case-insensitively under the current culture.
        /// </summary>
        private bool ParamMatches(string reportParam, string inputParam)
        {
            return
                (!string.IsNullOrWhiteSpace(reportParam) && !string.IsNullOrWhiteSpace(inputParam)) &&
                (string.Equals(reportParam, inputParam, StringComparison.CurrentCultureIgnoreCase));
        }

        private void PrintImage(Image image)
        {
        }

        /// <summary>
        /// Returns the full catalog path of each report, with a null path replaced by "". Errors
        /// are logged and null is returned.
        /// </summary>
        public IEnumerable<string> GetReportFullNames()
        {
            try
            {
                ReportingService2010SoapClient man = CreateManagementProxy();
                CatalogItem[] folderItems;
                man.ListChildren(new TrustedUserHeader(), @"/", true, out folderItems);

                var foldersToFind = folderItems
                    .Where(i => string.Equals(i.TypeName, "Report", StringComparison.OrdinalIgnoreCase))
                    .Select(x => x.Path ?? "").ToList();

                return foldersToFind;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Builds categories the same way as GetReports, then removes duplicates and sorts with the
        /// default string comparer. A report at the root contributes an empty category.
        /// </summary>
        public IEnumerable<string> GetReportCategories()
        {
            try
            {
                ReportingService2010SoapClient man = CreateManagementProxy();
                CatalogItem[] folderItems;
                man.ListChildren(new TrustedUserHeader(), @"/", true, out folderItems);

                var foldersToFind = folderItems
                    .Where(i => string.Equals(i.TypeName, "Report", StringComparison.OrdinalIgnoreCase))
                    .Select(x => Path.GetDirectoryName(x.Path).Trim(new[] {'\\', '/'}))
                    .Distinct()
                    .OrderBy(x => x).ToList();

                return foldersToFind;
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                return null;
            }
        }

        public void Update(ReportDetailsViewModel oldReport, ReportDetailsViewModel report)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Any failure in the SOAP calls propagates, because this method has no try/catch. The
        /// report is uploaded with overwrite enabled, so saving again replaces the existing
        /// definition.
        /// </summary>
        public void Save(ReportViewModel report)
        {
            var man = CreateManagementProxy();
            string type;
            man.GetItemType(new TrustedUserHeader(), @"/" + report.Category, out type);
            // GetItemType reports "Unknown" for a path that does not exist. Only a single folder
            // level directly under the root is created.
            if (string.Equals(type, "Unknown", StringComparison.OrdinalIgnoreCase))
            {
                man.CreateFolder(new TrustedUserHeader(), report.Category ?? "", @"/", null, out _);
            }

            man.CreateCatalogItem(new TrustedUserHeader(), "Report", report.Name ?? "", @"/" + report.Category, true,
                report.Data, null, out var resultReport, out var warnings);

            // Upload warnings are shown in an error dialog, but the save continues with the data
            // source binding and the subreports.
            if (warnings != null && warnings.Any())
            {
                ServiceLocator.Instance.GetService<IDialogService>()
                    .ShowMessageBox(
                        $"{ResourceStrings.FailedToImportReport} {report.Name}\n{string.Join(Environment.NewLine, warnings.Select(w => w.Message))}",
                        ResourceStrings.ErrorOccurred, MessageDialogIcon.Error);
            }

            // The shared data source name comes from a setting, defaulting to "BRIRAVIK", and
            // lives at the catalog root.
            var dataSourceName = Settings.GetString("ReportServerDataSource", "BRIRAVIK");
            man.GetItemType(new TrustedUserHeader(), @"/" + dataSourceName, out type);
            if (!string.Equals(type, "DataSource", StringComparison.OrdinalIgnoreCase))
            {
                // The shared data source uses the application's own connection string with
                // integrated Windows credentials. It is created only if the path is not already a
                // DataSource, and without overwrite.
                var definition = new DataSourceDefinition()
                {
                    ConnectString = Database.sqlConnectionString,
                    CredentialRetrieval = CredentialRetrievalEnum.Integrated,
                    Enabled = true, EnabledSpecified = true,
                    Extension = "SQL", ImpersonateUserSpecified = false, Prompt = null, WindowsCredentials = false
                };
                man.CreateDataSource(new TrustedUserHeader(), dataSourceName ?? "", @"/", false, definition, null,
                    out var result);
            }

            //point the report to the data source
            var references = new List<ItemReference>();
            // resultReport is the item returned by CreateCatalogItem, so this reads the data
            // sources declared in the definition just uploaded.
            man.GetItemDataSources(new TrustedUserHeader(), resultReport.Path, out var dataSrces);
            // Every data source the report declares is pointed at the same shared data source,
            // whatever its name.
            foreach (var dataItem in dataSrces)
            {
                var reference = new ItemReference();
                reference.Name = dataItem.Name;
                reference.Reference = @"/" + dataSourceName;
                references.Add(reference);
            }

            man.SetItemReferences(new TrustedUserHeader(), resultReport.Path, references.ToArray());

            // Each subreport goes through this same method, so it also gets its folder, data
            // source check and rebinding.
            foreach (var sub in report.Subreports)
            {
                Save(sub);
            }
        }

        public void Delete(ReportDetailsViewModel report)
        {
            // Builds "/Category/Name", or "/Name" when the category is blank after trimming
            // slashes. For example, category "/Sales/" with name "Monthly" gives "/Sales/Monthly".
            string path = @"/" + report.Name;
            if (!string.IsNullOrWhiteSpace(report.Category.Trim(new[] {'\\', '/'})))
                path = @"/" + report.Category.Trim(new[] {'\\', '/'}) + path;

            var man = CreateManagementProxy();
            var result = man.DeleteItem(new TrustedUserHeader(), path);
        }

        public void ShowReport(ReportDetailsViewModel report, Dictionary<string, object> parameters)
        {
            try
            {
                string path = @"/" + report.Name;
                if (!string.IsNullOrWhiteSpace(report.Category.Trim(new[] {'\\', '/'})))
                    path = @"/" + report.Category.Trim(new[] {'\\', '/'}) + path;

                var serverPath = GetServerPath();

                string url = serverPath.TrimEnd(new[] {'/', '\\'}) + "?" + path;

                // The server is asked for parameter definitions only when the caller supplies
                // parameters. With no parameters, the plain report URL is opened.
                if (parameters?.Any() ?? false)
                {
                    var man = CreateManagementProxy();

                    ItemParameter[] reportParams;

                    man.GetItemParameters(new TrustedUserHeader(), path, null,
                        false, null, null, out reportParams);

                    if (reportParams != null && reportParams.Any())
                    {
                        foreach (var parm in parameters)
                        {
                            // A leading '@' is stripped before matching, and only names the report
                            // declares are added to the URL. Both names and values are
                            // URI-escaped, and a null value becomes an empty value.
                            if (reportParams.Any(p =>
                                string.Equals(p.Name, parm.Key.TrimStart(new[] {'@'}), StringComparison.OrdinalIgnoreCase)))
                            {
                                url += $"&{Uri.EscapeDataString(parm.Key.TrimStart(new[] {'@'}))}={Uri.EscapeDataString(parm.Value?.ToString() ?? "")}";
                            }
                        }
                    }
                }

                // Process.Start with a URL hands it to the default browser through the shell.
                var result = Process.Start(url);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                throw;
            }
        }

        public static string GetServerPath()
        {
            var server = new SqlConnectionStringBuilder(Database.sqlConnectionString).DataSource
                ?.Split(new[] {'\\', ',', ':', '/'})?.FirstOrDefault()?.Trim();
            var serverPath = Settings.GetString("ReportServerUrl", "http://" + server + "/reportserver");

            return serverPath;
        }

        /// <summary>
        /// Builds a management client that authenticates as the current Windows user over NTLM and
        /// allows impersonation. An https URL uses transport security; any other URL uses
        /// TransportCredentialOnly, which sends NTLM credentials over plain HTTP. Quotas and
        /// message size are raised to int.MaxValue so large catalog listings and report definitions
        /// fit in one message.
        /// </summary>
        public static ReportingService2010SoapClient CreateManagementProxy()
        {
            var serverPath = GetServerPath();

            Binding binding = new BasicHttpBinding()
            {
                Security = new BasicHttpSecurity()
                {
                    Mode = serverPath.StartsWith("https") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly,
                    Transport = new HttpTransportSecurity()
                    {
                        ClientCredentialType = HttpClientCredentialType.Ntlm,
                        ProxyCredentialType = HttpProxyCredentialType.Ntlm
                    },
                    Message = new BasicHttpMessageSecurity()
                    {
                        AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Default,
                        ClientCredentialType = BasicHttpMessageCredentialType.UserName
                    }
                },
                ReaderQuotas = new XmlDictionaryReaderQuotas()
                {
                    MaxDepth = int.MaxValue,
                    MaxArrayLength = int.MaxValue,
                    MaxBytesPerRead = 4096,
                    MaxNameTableCharCount = int.MaxValue,
                    MaxStringContentLength = int.MaxValue
                },
                MaxReceivedMessageSize = 2147483647,
                MaxBufferSize = int.MaxValue
            };

            // Trailing slashes are trimmed so the endpoint does not end up with a double slash
            // before the .asmx name.
            var endpointAddress = new EndpointAddress(serverPath.TrimEnd(new[] {'/', '\\'}) + "/ReportService2010.asmx");
            var manager = new ReportingService2010SoapClient(binding, endpointAddress);
            manager.ClientCredentials.Windows.AllowedImpersonationLevel =
                System.Security.Principal.TokenImpersonationLevel.Impersonation;
            manager.ClientCredentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;

            return manager;
        }

        /// <summary>
        /// Uses the same binding and credential setup as CreateManagementProxy and differs only in
        /// the ReportExecution2005.asmx endpoint. A change to either binding should be mirrored in
        /// the other.
        /// </summary>
        public static SsrsExecution.ReportExecutionServiceSoapClient CreateExecutionProxy()
        {
            var serverPath = GetServerPath();

            Binding binding = new BasicHttpBinding()
            {
                Security = new BasicHttpSecurity()
                {
                    Mode = serverPath.StartsWith("https") ? BasicHttpSecurityMode.Transport : BasicHttpSecurityMode.TransportCredentialOnly,
                    Transport = new HttpTransportSecurity()
                    {
                        ClientCredentialType = HttpClientCredentialType.Ntlm,
                        ProxyCredentialType = HttpProxyCredentialType.Ntlm
                    },
                    Message = new BasicHttpMessageSecurity()
                    {
                        AlgorithmSuite = System.ServiceModel.Security.SecurityAlgorithmSuite.Default,
                        ClientCredentialType = BasicHttpMessageCredentialType.UserName
                    }
                },
                ReaderQuotas = new XmlDictionaryReaderQuotas()
                {
                    MaxDepth = int.MaxValue,
                    MaxArrayLength = int.MaxValue,
                    MaxBytesPerRead = 4096,
                    MaxNameTableCharCount = int.MaxValue,
                    MaxStringContentLength = int.MaxValue
                },
                MaxReceivedMessageSize = 2147483647,
                MaxBufferSize = int.MaxValue
            };

            var endpointAddress = new EndpointAddress(serverPath.TrimEnd(new[] {'/', '\\'}) + "/ReportExecution2005.asmx");
            var reportExecution = new SsrsExecution.ReportExecutionServiceSoapClient(binding, endpointAddress);
            reportExecution.ClientCredentials.Windows.AllowedImpersonationLevel =
                System.Security.Principal.TokenImpersonationLevel.Impersonation;
            reportExecution.ClientCredentials.Windows.ClientCredential = CredentialCache.DefaultNetworkCredentials;

            return reportExecution;
        }
    }
}
