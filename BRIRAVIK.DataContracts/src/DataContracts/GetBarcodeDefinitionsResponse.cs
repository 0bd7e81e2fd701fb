/*
 * Returns barcode labels as a string array.
 */
namespace BRIRAVIK.DataContracts
{
    public class GetBarcodeDefinitionsResponse : ResponseBase
    {
        /// <summary>
        /// A public field rather than a property, unlike the members of the other contracts.
        /// </summary>
        public string[] BarcodeLabels;
    }
}
