// Stand-in for the generated proxy of the SSRS execution web service (ReportExecution2005.asmx):
// the members SsrsReportService calls. A plain stand-in: no report server stands behind it, so
// every call fails as an unreachable server does.
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace BRIRAVIK.Services.CommonServices.SSRS.Execution
{
    public class ReportExecutionServiceSoapClient
    {
        /// <summary>
        /// The binding is ignored here, whereas a generated client builds its channel from it.
        /// </summary>
        public ReportExecutionServiceSoapClient(Binding binding, EndpointAddress remoteAddress)
        {
            Endpoint = remoteAddress;
        }

        public EndpointAddress Endpoint { get; }

        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        public ExecutionHeader LoadReport(TrustedUserHeader trustedUserHeader, string report, string historyId,
            out ServerInfoHeader serverInfoHeader, out ExecutionInfo executionInfo)
        {
            throw NoServer();
        }

        public ServerInfoHeader SetExecutionParameters(ExecutionHeader executionHeader, TrustedUserHeader trustedUserHeader,
            ParameterValue[] parameters, string parameterLanguage, out ExecutionInfo executionInfo)
        {
            throw NoServer();
        }

        public ServerInfoHeader Render(ExecutionHeader executionHeader, TrustedUserHeader trustedUserHeader, string format, string deviceInfo,
            out byte[] result, out string extension, out string mimeType, out string encoding, out Warning[] warnings, out string[] streamIds)
        {
            throw NoServer();
        }

        private EndpointNotFoundException NoServer()
        {
            return new EndpointNotFoundException("No report server stands behind " + Endpoint.Uri + " here.");
        }
    }

    public class TrustedUserHeader
    {
    }

    public class ServerInfoHeader
    {
    }

    public class ExecutionHeader
    {
        public string ExecutionID { get; set; }
    }

    public class ExecutionInfo
    {
        public string ExecutionID { get; set; }
    }

    public class ParameterValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }

    public class Warning
    {
    }
}
