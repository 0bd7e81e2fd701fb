// Stand-in for Microsoft.Reporting.WinForms' ServerReport, the client of a report server (SSRS),
// which is not served here. There is no report server behind it: reading the report's parameters
// fails as an unreachable server does.
using System;
using System.Net;

namespace Microsoft.Reporting.WinForms
{
    public class ServerReport
    {
        public Uri ReportServerUrl { get; set; }

        public string ReportPath { get; set; }

        public ReportParameterInfoCollection GetParameters()
        {
            throw new WebException($"Unable to connect to the report server at '{ReportServerUrl}' for report '{ReportPath}'.", WebExceptionStatus.ConnectFailure);
        }
    }
}
