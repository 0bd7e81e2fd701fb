/*
 * Builds a client for the OEE web service. It uses plain HTTP with no security, and its address
 * comes from a stored setting.
 */
using System;
using System.ServiceModel;
using BRIRAVIK.Services;
using BRIRAVIK.ServiceClients.Oee;

namespace BRIRAVIK.Dashboard
{
    public static class OeeHelper
    {
        public static OeeClient GetServiceClient()
        {
            return new OeeClient(new BasicHttpBinding(BasicHttpSecurityMode.None), new EndpointAddress(GetServiceAddress()));
        }

        public static string GetServiceAddress()
        {
            string serverAddress = Settings.GetString("Lorrania6ServiceAddress", null);

            // All trailing slashes and backslashes are trimmed, so one slash joins base and path.
            // A null setting yields just the path.
            return serverAddress?.TrimEnd('\\', '/') + "/BRIRAVIK/OEEService/OEE";
            
        }



    }
}
