using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Xml.Serialization;

namespace ALRATRA.Barcoding
{
    /// <summary>
    /// A label definition: its description, size and background, and the barcodes on it.
    /// </summary>
    public class BarcodeLabel : BindableObject
    {
        private string _description = "";
        private Color _backgroundColor = Color.White;
        private float _widthInInches = 4.0f;
        private float _heightInInches = 2.0f;

        public BarcodeLabel()
        {
            // Barcodes has no public setter, so XmlSerializer fills this existing list when
            // reading. The list must therefore exist before deserializing.
            Barcodes = new List<Barcode>();
        }

        public BarcodeLabel(string description)
            : this()
        {
            _description = description;
        }

        [Bindable(true, BindingDirection.TwoWay)]
        public string Description { get { return _description; } set { Set(ref _description, value, "Description"); } }

        [XmlIgnore]
        [Bindable(true, BindingDirection.TwoWay)]
        public Color BackgroundColor { get { return _backgroundColor; } set { Set(ref _backgroundColor, value, "BackgroundColor"); } }

        /// <summary>
        /// Same scheme as Barcode.ColorHtml: named colours are saved as names, others as "#RRGGBB".
        /// </summary>
        [XmlElement("BackgroundColor")]
        [Browsable(false)]
        public string BackgroundColorHtml { get { return ColorTranslator.ToHtml(BackgroundColor); } set { BackgroundColor = ColorTranslator.FromHtml(value); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public float WidthInInches { get { return _widthInInches; } set { Set(ref _widthInInches, value, "WidthInInches"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public float HeightInInches { get { return _heightInInches; } set { Set(ref _heightInInches, value, "HeightInInches"); } }

        public List<Barcode> Barcodes { get; private set; }

        /// <summary>
        /// True when one of the label's barcodes matches the scan.
        /// </summary>
        public bool IsMatch(Symbology symbology, string data)
        {
            // A label with no barcodes never matches.
            return Barcodes.Exists(b => b.IsMatch(symbology, data));
        }
    }

    /// <summary>
    /// The label definitions, saved and read as XML.
    /// </summary>
    public class BarcodeLabelList : BindingList<BarcodeLabel>
    {
        /// <summary>
        /// Tells the list's listeners that this definition was edited.
        /// </summary>
        public void DefinitionModified(BarcodeLabel label)
        {
            // IndexOf compares by reference, since neither BarcodeLabel nor BindableObject
            // overrides Equals. A copy of a listed label is not found, and nothing is raised.
            int index = IndexOf(label);
            // ResetItem raises ListChanged with ItemChanged, so bound controls refresh that row.
            if (index >= 0)
                ResetItem(index);
        }

        public string ToXml()
        {
            return LabelXml.Write(this);
        }

        public static BarcodeLabelList FromXml(string xml)
        {
            return LabelXml.Read<BarcodeLabelList>(xml);
        }
    }

    internal static class LabelXml
    {
        internal static string Write<T>(T value)
        {
            using (StringWriter writer = new StringWriter())
            {
                new XmlSerializer(typeof(T)).Serialize(writer, value);
                // StringWriter reports UTF-16, so the XML declaration says encoding="utf-16"
                // whatever file it is later saved to.
                return writer.ToString();
            }
        }

        internal static T Read<T>(string xml)
        {
            // Null xml throws. The XML is read as exactly typeof(T).
            using (StringReader reader = new StringReader(xml))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
