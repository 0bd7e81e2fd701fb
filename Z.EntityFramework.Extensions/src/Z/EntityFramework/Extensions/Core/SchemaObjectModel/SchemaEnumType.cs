using System;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>An EnumType element; Type is its underlying CLR type (Int32 when none is named).</summary>
    public class SchemaEnumType
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("UnderlyingType")]
        public string UnderlyingTypeName { get; set; }

        [XmlIgnore]
        public Type Type { get; set; }
    }
}
