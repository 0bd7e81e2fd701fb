using System.Text.RegularExpressions;
using System.Xml.Serialization;
using System.Runtime.Serialization;
using ALRATRA.Plugins;

namespace ALRATRA.Barcoding
{
    /// <summary>
    /// Replacement rule pairing a pattern with its replacement. FileName is excluded from XML and
    /// data-contract serialization. As a plug-in of the scanners it replaces every match of Pattern
    /// in the scanned data.
    /// </summary>
    public class RegexModifier : IBarcodingBarcodeScanned
    {
        [XmlIgnore]
        [IgnoreDataMember]
        public string FileName { get; set; }
        public string Pattern { get; set; }
        public string Replacement { get; set; }

        /// <summary>
        /// True when the data was changed.
        /// </summary>
        public bool BarcodeScanned(string name, string symbology, ref string data)
        {
            string modified = Regex.Replace(data, Pattern, Replacement);
            bool changed = modified != data;
            data = modified;
            return changed;
        }
    }
}
