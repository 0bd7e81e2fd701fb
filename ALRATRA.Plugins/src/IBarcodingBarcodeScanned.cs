/*
 * Lets an implementer inspect a scanned barcode and rewrite its data through the ref parameter.
 */
namespace ALRATRA.Plugins {
    public interface IBarcodingBarcodeScanned {
        bool BarcodeScanned(string name, string symbology, ref string data);
    }
}
