using System;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using BRIRAVIK.Data;
using BRIRAVIK.DataContracts;
using BRIRAVIK.DataContracts.Oee;
using BRIRAVIK.RailincProxy.Clients;
using BRIRAVIK.RailincProxy.ServiceContracts;
using BRIRAVIK.ServiceClients;
using BRIRAVIK.ServiceClients.Oee;
using BRIRAVIK.ServiceContracts.Oee;
using BRIRAVIK.ServiceReplacements;
using BRIRAVIK.Shipping.Clients;
using BRIRAVIK.Shipping.ServiceContracts;
using Xunit;

namespace BRIRAVIK.ServiceClients.Tests
{
    /// <summary>
    /// Hosts the server replacements over basic HTTP on 127.0.0.1, each at the path that the
    /// clients' callers add to the Lorrania6ServiceAddress setting.
    /// </summary>
    public sealed class ReplacementHosts : IDisposable
    {
        public string BaseAddress { get; }
        private readonly ServiceHost[] _hosts;

        public ReplacementHosts()
        {
            // Port 0 lets the system pick a free port. The listener is stopped at once so that the
            // HTTP hosts can bind to that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            BaseAddress = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();

            // One registration instance is shared with the association replacement, so a repair
            // report sees the components that the registration client registered.
            var registration = new RegistrationServiceReplacement();
            _hosts = new[]
            {
                Host(registration, typeof(IRegistrationServiceV2), "BRIRAVIK/RegistrationService/Registration2018"),
                Host(new AssociationServiceReplacement(registration), typeof(IAssociationService), "BRIRAVIK/AssociationService/Association"),
                Host(new OeeServiceReplacement(), typeof(IOeeService), "BRIRAVIK/OEEService/OEE"),
                Host(new ShippingServiceReplacement(), typeof(IShippingService), "Shipping"),
            };
        }

        private ServiceHost Host(object service, Type contract, string path)
        {
            // Hosting an instance sends every call to this one object, so a replacement's state
            // lasts across calls and across the tests of the class. WCF requires
            // InstanceContextMode.Single on the service type for this.
            var host = new ServiceHost(service);
            // No security matches the plain http address used by the clients.
            host.AddServiceEndpoint(contract, new BasicHttpBinding(BasicHttpSecurityMode.None), BaseAddress + path);
            host.Open();
            return host;
        }

        public void Dispose()
        {
            foreach (var host in _hosts)
                host.Close();
        }
    }

    /// <summary>
    /// The fixture is built once for the whole class and disposed after it. The tests share
    /// replacement state, so each one works on a fresh id, machine or shipment.
    /// </summary>
    public class ServiceClientsTests : IClassFixture<ReplacementHosts>
    {
        private readonly string _base;

        public ServiceClientsTests(ReplacementHosts hosts)
        {
            _base = hosts.BaseAddress;
        }

        [Fact]
        public void RegistrationClientRegistersOnceModifiesAndRemoves()
        {
            var client = new RegistrationClientV2(_base + "BRIRAVIK/RegistrationService/Registration2018");
            var id = Guid.NewGuid();

            var registered = client.RegisterComponent(id);
            Assert.Equal(RegistrationStatus.Success, registered.RegistrationStatus);
            Assert.NotNull(registered.RegistrationDate);
            Assert.Equal(id, registered.ComponentGuid);
            // A second registration of the same id fails.
            Assert.Equal(RegistrationStatus.Failure, client.RegisterComponent(id).RegistrationStatus);

            Assert.Equal(RegistrationStatus.Success, client.ModifyRegistration(id).RegistrationStatus);
            Assert.Equal(RegistrationStatus.Success, client.RemoveRegistration(id).RegistrationStatus);
            // After removal, a modification reports ModificationFailure rather than Failure.
            Assert.Equal(RegistrationStatus.ModificationFailure, client.ModifyRegistration(id).RegistrationStatus);
        }

        [Fact]
        public void RegistrationClientWithNoServerThrowsConnectionLost()
        {
            // Nothing is hosted at this path, and the client reports the failed call as a lost
            // connection.
            var client = new RegistrationClientV2(_base + "NoSuchService");

            Assert.Throws<ServiceConnectionLostException>(() => client.RegisterComponent(Guid.NewGuid()));
        }

        [Fact]
        public void AssociationClientReportsRepairOfRegisteredComponentOnly()
        {
            var client = new AssociationClient(_base + "BRIRAVIK/AssociationService/Association");
            var id = Guid.NewGuid();

            // A component that was never registered can't have a repair reported.
            Assert.Equal(AssociationStatus.Failure, client.ReportRepair(id).Status);
            new RegistrationClientV2(_base + "BRIRAVIK/RegistrationService/Registration2018").RegisterComponent(id);
            var response = client.ReportRepair(id);

            Assert.Equal(AssociationStatus.Success, response.Status);
            Assert.Equal(id, response.ComponentId);
            Assert.NotNull(response.Timestamp);
        }

        [Fact]
        public void OeeClientRetrievesStartsAndStopsRunRateAndCountsUnits()
        {
            var client = OeeClient.GetServiceClient(_base + "BRIRAVIK/OEEService/OEE");
            const string shop = "BRVK";
            const short machine = 3;

            // No run rate has been set for this machine yet, so the retrieval fails.
            Assert.True(client.RetrieveRunRate(new RetrieveRunRateRequest { ShopCode = shop, MachineNumber = machine }).TransactionFailed);
            // FlaggableDays 127 sets the seven lowest bits, and the window spans a whole day. The
            // InEffect check below relies on both.
            client.SetRunRate(new SetRunRateRequest
            {
                ShopCode = shop, MachineNumber = machine, UnitTime = TimeSpan.FromSeconds(90),
                StartTime = TimeSpan.Zero, EndTime = TimeSpan.FromDays(1), Days = (FlaggableDays)127,
            });
            var runRate = client.RetrieveRunRate(new RetrieveRunRateRequest { ShopCode = shop, MachineNumber = machine });
            Assert.False(runRate.TransactionFailed);
            Assert.Equal(TimeSpan.FromSeconds(90), runRate.UnitTime);
            Assert.True(runRate.InEffect);

            Assert.False(client.StartRunRate(new StartRunRateRequest { ShopCode = shop, MachineNumber = machine }).TransactionFailed);
            Assert.False(client.NotifyUnitComplete(new NotifyUnitCompleteRequest { ShopCode = shop, MachineNumber = machine }).TransactionFailed);
            var status = client.RetrieveMachine(new RetrieveMachineRequest { ShopCode = shop, MachineNumber = machine });
            Assert.True(status.Running);
            // The unit completed while the run rate was started counts towards the quota.
            Assert.Equal(1, status.QuotaCount);

            Assert.False(client.StopRunRate(new StopRunRateRequest { ShopCode = shop, MachineNumber = machine }).TransactionFailed);
            // Once the run rate is stopped, a unit complete is refused.
            Assert.True(client.NotifyUnitComplete(new NotifyUnitCompleteRequest { ShopCode = shop, MachineNumber = machine }).TransactionFailed);
        }

        [Fact]
        public void ShippingClientAddsComponentOnceAndReadsShipmentBack()
        {
            var client = new ShippingClient(_base + "Shipping");
            var shipment = client.AddShipment(new AddShipmentRequest
            {
                ShipmentDetails = new ShipmentDetails { ShipmentTypeName = "Outbound wheelsets", Direction = ShipmentDirectionEnum.Outbound },
            }).ShipmentDetails;
            var add = new AddComponentToShipmentRequest
            {
                ShipmentID = shipment.ShipmentId.Value,
                SearchCriteria = new CidShipmentSearchCriteria { Cid = "CID-0042" },
            };

            Assert.False(client.AddComponentToShipment(add).TransactionFailed);
            // The second add of the same CID fails, and ItemCount below stays at 1.
            Assert.True(client.AddComponentToShipment(add).TransactionFailed);
            var read = client.RetrieveShipment(new RetrieveShipmentRequest { ShipmentID = shipment.ShipmentId.Value });

            Assert.Equal("Outbound wheelsets", read.Shipment.ShipmentTypeName);
            Assert.Equal(1, read.Shipment.ItemCount);
            Assert.Equal("CID-0042", Assert.Single(read.Components).Cid);
        }
    }
}
