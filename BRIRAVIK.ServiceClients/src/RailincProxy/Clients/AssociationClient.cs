/*
 * Sends repair reports for a component ID to a remote association service through one WCF channel
 * over unsecured basic HTTP, built once in the constructor. An exception from the call is rethrown
 * as ServiceConnectionLostException with the original as the inner exception. No new channel is
 * made, so later calls keep using the same proxy.
 */
namespace BRIRAVIK.RailincProxy.Clients
{
    using System;
    using System.ServiceModel;
    using System.ServiceModel.Description;

    using RailincProxy.ServiceContracts;
    using RailincProxy.DataContracts;
    using ServiceClients;

    public class AssociationClient : IAssociationService
    {
        private IAssociationService proxy;
        private readonly ChannelFactory<IAssociationService> factory;
        private readonly ServiceEndpoint se;

        public AssociationClient(string serverAddress)
        {
            // Open, close and send are each limited to 30 seconds, while ReceiveTimeout is left
            // unbounded.
            BasicHttpBinding binding = new BasicHttpBinding(BasicHttpSecurityMode.None)
            {
                CloseTimeout = new TimeSpan(0, 0, 30),
                OpenTimeout = new TimeSpan(0, 0, 30),
                ReceiveTimeout = TimeSpan.MaxValue,
                SendTimeout = new TimeSpan(0, 0, 30),
            };

            this.se = new ServiceEndpoint(ContractDescription.GetContract(typeof(IAssociationService)), binding, new EndpointAddress(serverAddress));
            this.factory = new ChannelFactory<IAssociationService>(se);
            this.proxy = factory.CreateChannel(se.Address);
        }


        public AssociationResponse ReportRepair(Guid componentId)
        {
            AssociationResponse response;
            try
            {
                response = proxy.ReportRepair(componentId);
            }
            catch (Exception ex)
            {
                // Every exception type is caught, so a fault returned by the service is reported
                // the same way as a lost connection.
                throw new ServiceConnectionLostException("Connection to Association Service lost.", ex);
            }

            return response;
        }
    }

}
