/*
 * Lazily creates one shared OeeHelper. It builds clients for the OEE web service from a configured
 * base address and holds a SOAP trace logger.
 */
using ALRATRA.WcfTraceLogger;
using System;
using System.ServiceModel;
using System.Timers;
using BRIRAVIK.ServiceClients.Oee;
using BRIRAVIK.Services;


namespace ShopManager.Helpers
{
    public class OeeHelper
    {
        private static OeeHelper _instance;
        public static OeeHelper Instance
        {
            get
            {
                // Locking on the type stops two threads from each creating an instance.
                lock (typeof(OeeHelper))
                {
                    return _instance ?? (_instance = new OeeHelper());
                }
            }
        }

        public Timer RunRateTimer { get; }

        public static OeeClient GetServiceClient()
        {
            return new OeeClient(new BasicHttpBinding(BasicHttpSecurityMode.None),
                new EndpointAddress(GetServiceAddress()));
        }

        public static string GetServiceAddress()
        {
            // All trailing slashes and backslashes are trimmed, so a base ending in '/' or '\'
            // still gets exactly one separator before BRIRAVIK/OEEService/OEE.
            return Settings.GetString("Lorrania6ServiceAddress", null).TrimEnd(new[] { '\\', '/' }) + "/BRIRAVIK/OEEService/OEE";
        }

        public SoapLogger<Transaction> OeeLogger { get; } =
            new SoapLogger<Transaction>("OeeTraceLog.xml", "OeeTraces", "LORRANIA6Oee");
    }
}
