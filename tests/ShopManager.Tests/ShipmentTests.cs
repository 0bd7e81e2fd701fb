using System;
using System.Collections.Generic;
using BRIRAVIK.Plugins;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using ShopManager.ViewModel.Search;
using Xunit;

namespace ShopManager.Tests
{
    public class ShipmentTests
    {
        /// <summary>
        /// Refuses every completion it is asked about.
        /// </summary>
        private class RefusingPlugin : IShipmentBeforeComplete
        {
            public bool BeforeComplete(ShipmentViewModel shipment) => false;
        }

        /// <summary>
        /// Completing a shipment on its details asks the before-complete plug-in that its type
        /// names first, as reviewing does; a plug-in that refuses keeps the shipment as it was.
        /// </summary>
        [Fact]
        public void ABeforeCompletePluginThatRefusesStopsTheCompletion()
        {
            var calls = new List<string>();
            // Every shipment-service call is recorded: a refused completion must reach no service,
            // which the empty list checks.
            ServiceLocator.Instance.AddService(Fake<IShipmentService>.Of(call =>
            {
                calls.Add(call.MethodName);
                return true;
            }));
            var shipment = new ShipmentViewModel { Id = Guid.NewGuid(), Status = ShipmentStatus.Created };
            // The configuration names "Check", the same name as the plug-in's "Name" metadata, so
            // this is the plug-in asked.
            var details = new ShipmentSearchResultDetailViewModel
            {
                Shipment = shipment,
                Config = new OutboundShipmentConfiguration { IShipmentBeforeComplete = "Check" },
                ShipmentBeforeComplete = new List<Lazy<IShipmentBeforeComplete, IDictionary<string, object>>>
                {
                    new Lazy<IShipmentBeforeComplete, IDictionary<string, object>>(() => new RefusingPlugin(), new Dictionary<string, object> { { "Name", "Check" } })
                }
            };

            details.CompleteCommand.Execute(null);

            Assert.Empty(calls);
            // The status is still Created, so the refusal left the shipment unchanged.
            Assert.Equal(ShipmentStatus.Created, shipment.Status);
        }
    }
}
