using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Tests.ViewModels;
using Xunit;

namespace BRIRAVIK.Services.Tests
{
    /// <summary>
    /// The rules of the shipment, queue and shop services that run without the database.
    /// </summary>
    public class CommonServiceRuleTests
    {
        public CommonServiceRuleTests() => ServiceRuleTests.UseOwnMachineKey();

        /// <summary>
        /// An advanced shipment search takes the status by the name the shipment list shows.
        /// </summary>
        [Fact]
        public void An_advanced_shipment_search_finds_the_shipments_of_a_status()
        {
            var shipments = new DbShipmentService("ABCD");
            var rows = new[]
            {
                new Shipment { LoadNumber = "L1", Status = ShipmentStatus.Incomplete },
                new Shipment { LoadNumber = "L2", Status = ShipmentStatus.Complete }
            }.AsQueryable();
            var context = new AdvancedSearchContext(shipments);
            context.SearchConditions.Add(new PocoSearchCondition { Field = shipments.GetField("Status"), Value = ShipmentStatus.Complete.ToString() });

            var found = (IQueryable<Shipment>)ViewModelTests.Invoke(shipments, "ParseSearch", rows, context);

            Assert.Equal(new[] { "L2" }, found.Select(s => s.LoadNumber));
        }
    }
}
