using System.Linq;
using BRIRAVIK.Services.ViewModels;
using Xunit;

namespace BRIRAVIK.Services.Tests
{
    public class ViewModelRuleTests
    {
        [Fact]
        public void A_subcomponent_entered_in_an_empty_position_is_saved_with_its_assembly()
        {
            var configuration = new AssemblyConfiguration { ComponentType = "WHEELSET" };
            configuration.ComponentConfigurations.Add(new ComponentConfiguration { ComponentType = "WHEEL", Index = 1, IsMountable = true });
            configuration.ComponentConfigurations.Add(new ComponentConfiguration { ComponentType = "WHEEL", Index = 2, IsMountable = true });
            var assembly = new AssemblyViewModel("ABCD", 1, "WHEELSET", configuration);
            // As the assembly service lays out a stored assembly before reading its subcomponents.
            foreach (var sub in assembly.SubComponents)
                sub.HasData = false;

            assembly.SubComponents.GetComponent("WHEEL", 2).Cid = "ABCD12345678";

            // The service saves only the subcomponents that hold data.
            Assert.Equal(new short[] { 2 }, assembly.SubComponents.Where(s => s.HasData).Select(s => (short)s.ComponentIndex));
        }
    }
}
