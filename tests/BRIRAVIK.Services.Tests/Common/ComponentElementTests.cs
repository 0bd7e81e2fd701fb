using System.Collections.ObjectModel;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;
using Xunit;

namespace BRIRAVIK.Services.Tests.Common
{
    public class ComponentElementTests
    {
        [Fact]
        public void AComponentReadsItsElementsByTheirIds()
        {
            var component = new ComponentViewModel
            {
                Elements = new ObservableCollection<ElementViewModel>
                {
                    new ComponentElementViewModel { ElementId = "SerialNumber", PropertyName = "serialNumber", Value = "SN-7" }
                }
            };

            Assert.Equal("SN-7", component.GetElementValue("SerialNumber"));
            Assert.Equal("SerialNumber", component.GetElementID("serialNumber"));
        }
    }
}
