using System;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>
    /// A Property element. TypeName is the type as written; Type, or EnumType/ComplexType for a
    /// qualified name, is what ModelLoader resolves from it.
    /// </summary>
    public class Property
    {
        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("Type")]
        public string TypeName { get; set; }

        /// <summary>
        /// The raw attribute text, not parsed here. It is null when the attribute is absent.
        /// </summary>
        [XmlAttribute("Nullable")]
        public string Nullable { get; set; }

        [XmlAttribute("MaxLength")]
        public string MaxLength { get; set; }

        /// <summary>
        /// The raw attribute text. IsComputed and IsConcurrency are separate flags, not read from
        /// the XML.
        /// </summary>
        [XmlAttribute("StoreGeneratedPattern")]
        public string StoreGeneratedPattern { get; set; }

        [XmlAttribute("ConcurrencyMode")]
        public string ConcurrencyMode { get; set; }

        [XmlIgnore]
        public SchemaEntityType ParentEntity { get; set; }

        [XmlIgnore]
        public Type Type { get; set; }

        [XmlIgnore]
        public bool IsPrimaryKey { get; set; }

        [XmlIgnore]
        public bool IsComputed { get; set; }

        [XmlIgnore]
        public bool IsConcurrency { get; set; }

        [XmlIgnore]
        public bool IsEnum { get; set; }

        [XmlIgnore]
        public SchemaEnumType EnumType { get; set; }

        [XmlIgnore]
        public bool IsComplex { get; set; }

        [XmlIgnore]
        public SchemaEntityType ComplexType { get; set; }
    }
}
