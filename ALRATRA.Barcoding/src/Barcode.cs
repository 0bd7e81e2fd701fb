using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using ZXing;
using ZXing.Common;

namespace ALRATRA.Barcoding
{
    /// <summary>
    /// One barcode of a label definition: what it looks like on the label (symbology, sample Text,
    /// place, size, colour, orientation) and how a scan of it is recognised: a scan of the same
    /// symbology that matches Expression is a barcode of this Type, and the named groups of
    /// Expression give its properties.
    /// </summary>
    public class Barcode : BindableObject
    {
        private Symbology _symbology = Symbology.Code128;
        private string _type = "";
        private string _text = "";
        private string _expression = "";
        private float _left;
        private float _top;
        private float _width = 350.0f;
        private float _height = 100.0f;
        private bool _showText = true;
        private Color _color = Color.Black;
        private int _orientation;

        public Barcode()
        {
        }

        public Barcode(Symbology symbology, string text)
        {
            _symbology = symbology;
            _text = text;
        }

        [Bindable(true, BindingDirection.TwoWay)]
        public Symbology Symbology { get { return _symbology; } set { Set(ref _symbology, value, "Symbology"); } }

        /// <summary>
        /// The barcode type (see TypeList), e.g. ComponentId.
        /// </summary>
        [Bindable(true, BindingDirection.TwoWay)]
        public string Type { get { return _type; } set { Set(ref _type, value, "Type"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public string Text { get { return _text; } set { Set(ref _text, value, "Text"); } }

        /// <summary>
        /// Regular expression that a scan must match; its named groups are the barcode's
        /// properties. Empty matches nothing.
        /// </summary>
        [Bindable(true, BindingDirection.TwoWay)]
        public string Expression { get { return _expression; } set { Set(ref _expression, value, "Expression"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Left { get { return _left; } set { Set(ref _left, value, "Left"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Top { get { return _top; } set { Set(ref _top, value, "Top"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Width { get { return _width; } set { Set(ref _width, value, "Width"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Height { get { return _height; } set { Set(ref _height, value, "Height"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public bool ShowText { get { return _showText; } set { Set(ref _showText, value, "ShowText"); } }

        [XmlIgnore]
        [Bindable(true, BindingDirection.TwoWay)]
        public Color Color { get { return _color; } set { Set(ref _color, value, "Color"); } }

        [XmlElement("Color")]
        [Browsable(false)]
        public string ColorHtml { get { return ColorTranslator.ToHtml(Color); } set { Color = ColorTranslator.FromHtml(value); } }

        /// <summary>
        /// Rotation in degrees.
        /// </summary>
        [Bindable(true, BindingDirection.TwoWay)]
        public int Orientation { get { return _orientation; } set { Set(ref _orientation, value, "Orientation"); } }

        public bool IsMatch(Symbology symbology, string data)
        {
            return symbology == Symbology && !string.IsNullOrEmpty(Expression) && data != null && Regex.IsMatch(data, Expression);
        }

        /// <summary>
        /// The value of each named group of Expression in data; empty values where it does not
        /// match.
        /// </summary>
        public Dictionary<string, string> Parse(string data)
        {
            Regex regex = new Regex(Expression);
            Match match = regex.Match(data);
            Dictionary<string, string> properties = new Dictionary<string, string>();
            foreach (string name in regex.GetGroupNames())
            {
                int number;
                if (!int.TryParse(name, out number))
                    properties[name] = match.Groups[name].Value;
            }
            return properties;
        }

        /// <summary>
        /// The barcode drawn with Text (ZXing.Net does the drawing), turned by Orientation; null
        /// when Text can't be written in this symbology.
        /// </summary>
        public Bitmap ToBitmap()
        {
            try
            {
                BarcodeWriter writer = new BarcodeWriter
                {
                    Format = ToBarcodeFormat(Symbology),
                    Options = new EncodingOptions { Width = (int)Width, Height = (int)Height, PureBarcode = !ShowText, Margin = 0 },
                    Renderer = new ZXing.Rendering.BitmapRenderer { Foreground = Color }
                };
                using (Bitmap bitmap = writer.Write(Text))
                    return LabelGraphics.Rotate(bitmap, Orientation);
            }
            catch
            {
                return null;
            }
        }

        private static BarcodeFormat ToBarcodeFormat(Symbology symbology)
        {
            switch (symbology)
            {
                case Symbology.Code39: return BarcodeFormat.CODE_39;
                case Symbology.EAN13: return BarcodeFormat.EAN_13;
                case Symbology.EAN8: return BarcodeFormat.EAN_8;
                case Symbology.Interleaved2of5: return BarcodeFormat.ITF;
                case Symbology.Codabar: return BarcodeFormat.CODABAR;
                case Symbology.Code93: return BarcodeFormat.CODE_93;
                case Symbology.PDF417: return BarcodeFormat.PDF_417;
                case Symbology.DataMatrix: return BarcodeFormat.DATA_MATRIX;
                case Symbology.QR: return BarcodeFormat.QR_CODE;
                case Symbology.Aztec: return BarcodeFormat.AZTEC;
                case Symbology.MaxiCode: return BarcodeFormat.MAXICODE;
                case Symbology.GS1DataBar: return BarcodeFormat.RSS_14;
                default: return BarcodeFormat.CODE_128;
            }
        }

        /// <summary>
        /// The barcode as XML; FromString reads it back.
        /// </summary>
        public override string ToString()
        {
            return LabelXml.Write(this);
        }

        public static Barcode FromString(string value)
        {
            return LabelXml.Read<Barcode>(value);
        }
    }
}
