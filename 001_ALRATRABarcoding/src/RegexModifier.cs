using System.Xml.Serialization;
using System.Runtime.Serialization;

namespace ALRATRA.Barcoding
{
    /// <summary>
    /// Replacement rule pairing a pattern with its replacement. FileName is excluded from XML and
    /// data-contract serialization.
    /// </summary>
    public class RegexModifier
    {
        [XmlIgnore]
        [IgnoreDataMember]
        public string FileName { get; set; }
        public string Pattern { get; set; }
        public string Replacement { get; set; }
    }
}
