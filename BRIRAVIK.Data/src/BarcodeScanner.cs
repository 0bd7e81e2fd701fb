/*
 * Describes a named barcode scanner attached to a shop machine, with its interface type and a
 * free-form Parameters string.
 */
namespace BRIRAVIK.Data
{
    public class BarcodeScanner
    {
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public string Name { get; set; }
        public string InterfaceType { get; set; }
        public string Parameters { get; set; }

        public virtual Machine Machine { get; set; }
    }
}
