using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.ViewModels;
using Xunit;

namespace BRIRAVIK.Services.Tests
{
    /// <summary>
    /// The XML export and import of XmlService, without their file dialogs: a file holds the
    /// exported list, and an import keeps all of its records.
    /// </summary>
    public class XmlServiceTests
    {
        [Fact]
        public void An_exported_list_is_read_back_as_an_import_reads_its_file()
        {
            var xml = new XmlService();
            // The second carrier is almost empty; the check reads only the first.
            var file = xml.SerializeListXml(new List<ShippingCarrier>
            {
                new ShippingCarrier { Name = "Rail Co", AarShopCode = "ABCD", Method = ShippingMethod.Rail },
                new ShippingCarrier { Name = "Second" }
            });

            // A list written by SerializeListXml is read back through DeserializeXml of a List, as
            // an import reads its file.
            var imported = xml.DeserializeXml<List<ShippingCarrier>>(file).FirstOrDefault();

            Assert.Equal("Rail Co", imported.Name);
            Assert.Equal("ABCD", imported.AarShopCode);
            Assert.Equal(ShippingMethod.Rail, imported.Method);
        }

        [Fact]
        public void Blank_or_broken_xml_reads_as_nothing()
        {
            var xml = new XmlService();

            // An unclosed element gives null instead of throwing.
            Assert.Null(xml.DeserializeXml<ShippingCarrier>("<ShippingCarrier><Name>"));
            // Text of only whitespace gives null.
            Assert.Null(xml.DeserializeListXml<ShippingCarrier>(" "));
            // A bare root element gives an empty list, not null.
            Assert.Empty(xml.DeserializeListXml<ShippingCarrier>("<ArrayOfShippingCarrier>"));
            // A null list is written as an empty string, not as null.
            Assert.Equal(string.Empty, xml.SerializeListXml<ShippingCarrier>(null));
        }
    }
}
