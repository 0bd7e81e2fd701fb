using System.Collections.Generic;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.ViewModels;
using Xunit;

namespace BRIRAVIK.Services.Tests
{
    /// <summary>
    /// What the Db services build without their database from the types and elements the other
    /// services hand them.
    /// </summary>
    public class ServiceLogicTests
    {
        public ServiceLogicTests()
        {
            ALRATRA.MachineSettings.AppKey = "ShopManager";
        }

        [Fact]
        public void A_demount_search_offers_the_elements_of_each_assembly_type_asked_for_by_its_name()
        {
            var wheelset = new ComponentTypeViewModel { Name = "WHEELSET", Description = "Wheelset", SubComponentTypes = { "WHEEL" } };
            var diameter = new ComponentElementViewModel { ElementId = "C101", PropertyName = "Diameter", DisplayName = "Diameter" };

            ServiceRuleTests.With(Fake<IComponentService>.Of(call => new List<ComponentTypeViewModel> { wheelset }), () =>
            ServiceRuleTests.With(Fake<IElementDescriptionService>.Of(call =>
                new List<ComponentElementViewModel>((string)call.Args[0] == "WHEELSET" ? new[] { diameter } : new ComponentElementViewModel[0])), () =>
            {
                var demounts = new DbDemountSearchService("ABCD");

                Assert.Equal("Assembly.Component.ComponentElements.FirstOrDefault(ElementId == \"C101\").Value", demounts.GetFieldSelector("ElementsC101", "WHEELSET"));
                Assert.Equal("WHEELSET Diameter", demounts.GetField("ElementsDiameter", "WHEELSET").Description);
            }));
        }
    }
}
