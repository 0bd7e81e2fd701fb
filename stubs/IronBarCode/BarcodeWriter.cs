// Stand-in for IronBarCode's BarcodeWriter, GeneratedBarcode, BarcodeWriterEncoding and License
// (outside code, not served here): the members 009 and 014 call; ZXing.Net draws the barcodes.
using System.Drawing;
using ZXing;
using ZXing.Common;

namespace IronBarCode
{
    /// <summary>
    /// The symbologies a barcode can be written in.
    /// </summary>
    public enum BarcodeWriterEncoding
    {
        QRCode,
        Code128,
        Code39,
        DataMatrix,
        PDF417
    }

    public static class BarcodeWriter
    {
        public static GeneratedBarcode CreateBarcode(string value, BarcodeWriterEncoding encoding)
        {
            return new GeneratedBarcode(value, encoding);
        }
    }

    /// <summary>
    /// A barcode to draw: its value and symbology, with the size and margin it is drawn at
    /// (0 x 0 is the symbology's own size).
    /// </summary>
    public class GeneratedBarcode
    {
        private readonly string _value;
        private readonly BarcodeWriterEncoding _encoding;
        private int _width;
        private int _height;
        private int _margin = 1;

        internal GeneratedBarcode(string value, BarcodeWriterEncoding encoding)
        {
            _value = value;
            _encoding = encoding;
        }

        public GeneratedBarcode ResizeTo(int width, int height)
        {
            _width = width;
            _height = height;
            return this;
        }

        public GeneratedBarcode SetMargins(int margin)
        {
            _margin = margin;
            return this;
        }

        public Image Render()
        {
            var writer = new ZXing.BarcodeWriter
            {
                Format = Format(_encoding),
                Options = new EncodingOptions { Width = _width, Height = _height, Margin = _margin }
            };
            return writer.Write(_value);
        }

        private static BarcodeFormat Format(BarcodeWriterEncoding encoding)
        {
            switch (encoding)
            {
                case BarcodeWriterEncoding.Code128: return BarcodeFormat.CODE_128;
                case BarcodeWriterEncoding.Code39: return BarcodeFormat.CODE_39;
                case BarcodeWriterEncoding.DataMatrix: return BarcodeFormat.DATA_MATRIX;
                case BarcodeWriterEncoding.PDF417: return BarcodeFormat.PDF_417;
                default: return BarcodeFormat.QR_CODE;
            }
        }
    }

    /// <summary>
    /// The licence key the program sets at start; this stand-in draws with ZXing.Net and checks
    /// no key.
    /// </summary>
    public static class License
    {
        public static string LicenseKey { get; set; }
    }
}
