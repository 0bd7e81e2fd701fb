using System;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A saved barcode pattern definition.
    /// </summary>
    public class PocoBarcodeDefinition
    {
        public Guid ID { get; set; }

        public string Name { get; set; }

        public string Type { get; set; }

        public string Definition { get; set; }
    }

    /// <summary>
    /// A barcode scanner configured on a machine of a shop.
    /// </summary>
    public class PocoBarcodeScanner
    {
        public string AARShopCode { get; set; }

        public short MachineNumber { get; set; }

        public string Name { get; set; }

        public string InterfaceType { get; set; }

        public string Parameters { get; set; }
    }
}
