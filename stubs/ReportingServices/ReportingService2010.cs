// Stand-in for the generated proxy of the SSRS management web service (ReportService2010.asmx):
// the members SsrsReportService calls. A plain stand-in: no report server stands behind it, so
// every call fails as an unreachable server does.
using System.ComponentModel;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;

namespace BRIRAVIK.Services.CommonServices.SSRS
{
    public class ReportingService2010SoapClient
    {
        /// <summary>
        /// The binding is ignored here, whereas a generated client builds its channel from it.
        /// </summary>
        public ReportingService2010SoapClient(Binding binding, EndpointAddress remoteAddress)
        {
            Endpoint = remoteAddress;
        }

        public EndpointAddress Endpoint { get; }

        public ClientCredentials ClientCredentials { get; } = new ClientCredentials();

        public ServerInfoHeader ListChildren(TrustedUserHeader trustedUserHeader, string itemPath, bool recursive, out CatalogItem[] catalogItems)
        {
            throw NoServer(Endpoint);
        }

        public ServerInfoHeader GetItemType(TrustedUserHeader trustedUserHeader, string itemPath, out string type)
        {
            throw NoServer(Endpoint);
        }

        public ServerInfoHeader CreateFolder(TrustedUserHeader trustedUserHeader, string folder, string parent, Property[] properties, out CatalogItem itemInfo)
        {
            throw NoServer(Endpoint);
        }

        public ServerInfoHeader CreateCatalogItem(TrustedUserHeader trustedUserHeader, string itemType, string name, string parent, bool overwrite,
            byte[] definition, Property[] properties, out CatalogItem itemInfo, out Warning[] warnings)
        {
            throw NoServer(Endpoint);
        }

        public ServerInfoHeader CreateDataSource(TrustedUserHeader trustedUserHeader, string dataSource, string parent, bool overwrite,
            DataSourceDefinition definition, Property[] properties, out CatalogItem itemInfo)
        {
            throw NoServer(Endpoint);
        }

        public ServerInfoHeader GetItemDataSources(TrustedUserHeader trustedUserHeader, string itemPath, out DataSource[] dataSources)
        {
            throw NoServer(Endpoint);
        }

        public ServerInfoHeader SetItemReferences(TrustedUserHeader trustedUserHeader, string itemPath, ItemReference[] itemReferences)
        {
            throw NoServer(Endpoint);
        }

        public ServerInfoHeader DeleteItem(TrustedUserHeader trustedUserHeader, string itemPath)
        {
            throw NoServer(Endpoint);
        }

        public ServerInfoHeader GetItemParameters(TrustedUserHeader trustedUserHeader, string itemPath, string historyId, bool forRendering,
            ParameterValue[] values, DataSourceCredentials[] credentials, out ItemParameter[] parameters)
        {
            throw NoServer(Endpoint);
        }

        internal static EndpointNotFoundException NoServer(EndpointAddress endpoint)
        {
            return new EndpointNotFoundException("No report server stands behind " + endpoint.Uri + " here.");
        }
    }

    public class TrustedUserHeader
    {
    }

    public class ServerInfoHeader
    {
    }

    public class CatalogItem
    {
        public string ID { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public string TypeName { get; set; }
        public string Description { get; set; }
    }

    public class Property
    {
    }

    public class Warning
    {
        public string Message { get; set; }
    }

    public enum CredentialRetrievalEnum
    {
        Integrated
    }

    public class DataSourceDefinition
    {
        public string Extension { get; set; }
        public string ConnectString { get; set; }
        public CredentialRetrievalEnum CredentialRetrieval { get; set; }
        public bool WindowsCredentials { get; set; }
        public bool ImpersonateUserSpecified { get; set; }
        public string Prompt { get; set; }
        public bool Enabled { get; set; }
        public bool EnabledSpecified { get; set; }
    }

    public class DataSource
    {
        public string Name { get; set; }
    }

    public class ItemReference
    {
        public string Name { get; set; }
        public string Reference { get; set; }
    }

    /// <summary>
    /// This is empty here, whereas the service's ParameterValue carries Name, Value and Label.
    /// </summary>
    public class ParameterValue
    {
    }

    public class DataSourceCredentials
    {
    }

    public class ItemParameter
    {
        public string Name { get; set; }
    }

    /// <summary>
    /// Base of the schedule types of the management service's XML schema.
    /// </summary>
    public class ScheduleDefinitionOrReference : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Base of the recurrences a schedule repeats by.
    /// </summary>
    public class RecurrencePattern : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// This is empty here, whereas the service's MinuteRecurrence carries MinutesInterval.
    /// </summary>
    public class MinuteRecurrence : RecurrencePattern
    {
    }

    public class DailyRecurrence : RecurrencePattern
    {
    }

    public class MonthlyRecurrence : RecurrencePattern
    {
    }

    public class MonthlyDOWRecurrence : RecurrencePattern
    {
    }

    /// <summary>
    /// This is empty here, whereas the service's selector carries one flag per weekday.
    /// </summary>
    public class DaysOfWeekSelector
    {
    }
}
