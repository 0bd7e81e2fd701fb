using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Threading;
using ALRATRA;
using BRIRAVIK.Data;
using BRIRAVIK.RailincProxy.ServiceContracts;
using BRIRAVIK.ServiceReplacements;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using ShopManager.ViewModel;
using ShopManager.ViewModel.Search;
using Xunit;
using ShipmentDirection = BRIRAVIK.Services.ViewModels.ShipmentDirection;
using ShipmentStatus = BRIRAVIK.Services.ViewModels.ShipmentStatus;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ShopManager.Tests
{
    /// <summary>
    /// Registering the selected assemblies (AssemblySearchViewModel's RegisterSelected) sends their
    /// ids through the client that RailincServiceHelper makes for the selected server. The search
    /// screen itself can't load here (its results view holds a WPF CollectionViewSource), so the
    /// test begins at the helper, with the registration replacement on 127.0.0.1.
    /// </summary>
    public class RailincRegistrationTests : IDisposable
    {
        private readonly RegistrationServiceReplacement _registry = new RegistrationServiceReplacement();
        private readonly ServiceHost _host;
        private readonly string _address;

        public RailincRegistrationTests()
        {
            // The test host has no entry assembly to name the program's key.
            MachineSettings.AppKey = "ShopManager.Tests." + Guid.NewGuid().ToString("N");
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            _address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            _host = new ServiceHost(_registry);
            _host.AddServiceEndpoint(typeof(IRegistrationServiceV2), new BasicHttpBinding(BasicHttpSecurityMode.None), _address + "BRIRAVIK/RegistrationService/Registration2018");
            _host.Open();
        }

        public void Dispose()
        {
            MachineSettings.RootKey.DeleteSubKeyTree(MachineSettings.AppKey, false);
            _host.Close();
        }

        [Fact]
        public void SelectedAssembliesAreRegisteredAtTheSelectedServersService()
        {
            var selected = new[] { Guid.NewGuid(), Guid.NewGuid() };
            ServerManager.SelectedServer = new DatabaseConnectionViewModel { Name = "Shop", Lorrania6ServiceAddress = _address };

            var responses = RailincServiceHelper.GetRegistrationClient().RegisterMultiple(selected);

            Assert.Equal(selected, responses.Select(r => r.ComponentGuid));
            Assert.All(responses, r => Assert.Equal(RegistrationStatus.Success, r.RegistrationStatus));
            Assert.All(selected, id => Assert.True(_registry.IsRegistered(id)));

            // With no address for the server, and none in the shop's settings, there is no client.
            ServerManager.SelectedServer = new DatabaseConnectionViewModel { Name = "Shop" };
            Assert.Null(RailincServiceHelper.GetRegistrationClient());
        }

        /// <summary>
        /// Register on a component's details (built by the component search, which handles its
        /// RegisterSelectedComponent) saves the registration as pending, then registers the
        /// component at the selected server's service.
        /// </summary>
        [Fact]
        public void AComponentIsRegisteredFromItsDetails()
        {
            var id = Guid.NewGuid();
            var saved = new List<RegistrationStatus>();
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call =>
            {
                saved.Add(((RegistrationViewModel)call.Args[0]).Status);
                return true;
            }));
            ServiceLocator.Instance.AddService(Fake<IComponentInspectionService>.Of(call => new List<InspectionDefinitionViewModel>()));
            ServerManager.SelectedServer = new DatabaseConnectionViewModel { Name = "Shop", Lorrania6ServiceAddress = _address };
            var screen = (ComponentSearchViewModel)FormatterServices.GetUninitializedObject(typeof(ComponentSearchViewModel));
            var details = (ComponentSearchResultDetailViewModel)screen.CreateDetailsViewModel();
            details.Component = new ComponentViewModel { Id = id };

            details.RegisterComponentCommand.Execute(null);

            Assert.Equal(RegistrationStatus.RegisterPending, Assert.Single(saved));
            Assert.True(SpinWait.SpinUntil(() => _registry.IsRegistered(id), 10000));
        }

        /// <summary>
        /// Review on a shipment's details saves it as Reviewed; an outbound shipment whose
        /// configuration registers on review then has its items registered.
        /// </summary>
        [Fact]
        public void AReviewedOutboundShipmentHasItsItemsRegistered()
        {
            var items = new[] { Guid.NewGuid(), Guid.NewGuid() };
            var shipment = new ShipmentViewModel { Id = Guid.NewGuid(), Direction = ShipmentDirection.Outbound, Status = ShipmentStatus.Completed };
            var savedStatus = new List<ShipmentStatus?>();
            ServiceLocator.Instance.AddService(Fake<IShipmentService>.Of(call =>
            {
                switch (call.MethodName)
                {
                    case nameof(IShipmentService.SaveShipment):
                        savedStatus.Add(((ShipmentViewModel)call.Args[0]).Status);
                        return true;
                    case nameof(IShipmentService.GetShipment):
                        return shipment;
                    case nameof(IShipmentService.GetShipmentConfiguration):
                        return new OutboundShipmentConfiguration { RegisterOnReview = true };
                    default:
                        return items;
                }
            }));
            ServiceLocator.Instance.AddService(Fake<IAssemblyService>.Of(call => call.Args[0]));
            ServiceLocator.Instance.AddService(Fake<IComponentService>.Of(call => new List<AttachmentViewModel>()));
            ServerManager.SelectedServer = new DatabaseConnectionViewModel { Name = "Shop", Lorrania6ServiceAddress = _address };
            var details = new ShipmentSearchResultDetailViewModel { Key = shipment.Id, Shipment = shipment };

            details.ReviewCommand.Execute(null);

            Assert.Equal(ShipmentStatus.Reviewed, Assert.Single(savedStatus));
            Assert.True(SpinWait.SpinUntil(() => items.All(_registry.IsRegistered), 10000));
        }
    }
}
