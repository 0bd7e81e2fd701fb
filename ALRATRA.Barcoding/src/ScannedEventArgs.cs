using System;
using System.Collections.Generic;

namespace ALRATRA.Barcoding
{
    public class BarcodeScannedEventArgs : EventArgs
    {
        public BarcodeScannedEventArgs(Symbology symbology, string data)
        {
            Symbology = symbology;
            Data = data;
        }

        public Symbology Symbology { get; private set; }
        public string Data { get; private set; }
    }

    /// <summary>
    /// A scan that matched a barcode of a label definition: the barcode's Type, the scanned data,
    /// and the values of the named groups of the barcode's regular expression.
    /// </summary>
    public class RegularExpressionScannedEventArgs : EventArgs
    {
        public RegularExpressionScannedEventArgs(string type, string rawData, Dictionary<string, string> properties)
        {
            Type = type;
            RawData = rawData;
            Properties = properties;
        }

        public string Type { get; private set; }
        public string RawData { get; private set; }
        public Dictionary<string, string> Properties { get; private set; }
    }
}
