/*
 * A scanner with no device behind it: Connect, Disconnect and AutoDetect do nothing, Parameters is
 * only stored, and barcodes enter through GetBarcode.
 */
namespace ALRATRA.Barcoding
{
    public class SoftwareScanner :BarcodeScanner
    {
        /// <summary>
        /// No synchronization context is handed to the base class.
        /// </summary>
        public SoftwareScanner()
            : base(null, InterfaceType.Software)
        {
        }

        private string _parameters;
        public override string Parameters
        {
            set { _parameters = value; }
            get { return _parameters; }
        }

        public override void Connect()
        {
        }

        public override void Disconnect()
        {
        }

        /// <summary>
        /// Makes the base class's GetBarcode callable through this type, with arguments and result
        /// passed straight through.
        /// </summary>
        public new Barcode GetBarcode(Symbology symbology, string data)
        {
            return base.GetBarcode(symbology, data);
        }

        public override bool AutoDetect()
        {
            return false;
        }

        public override string ToString()
        {
            string ret = "";
            ret += this.Name + ",";
            ret += this.ID.ToString() + ",";
            return ret;
        }
    }
}
