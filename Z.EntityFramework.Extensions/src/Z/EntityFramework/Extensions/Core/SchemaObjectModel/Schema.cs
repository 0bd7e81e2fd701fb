using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>
    /// A Schema element of the conceptual or storage model XML: its containers, entity, complex and
    /// enum types, associations and store functions. The lookups are built by ModelLoader once the
    /// XML is read.
    /// </summary>
    public class Schema
    {
        public Schema()
        {
            EntityContainers = new List<EntityContainer>();
            EntityTypes = new List<SchemaEntityType>();
            ComplexTypes = new List<SchemaEntityType>();
            EnumTypes = new List<SchemaEnumType>();
            Associations = new List<Relationship>();
            Functions = new List<Function>();
        }

        [XmlAttribute("Namespace")]
        public string Namespace { get; set; }

        [XmlAttribute("Alias")]
        public string Alias { get; set; }

        /// <summary>The container in use; the first of EntityContainers once the model is read.</summary>
        [XmlIgnore]
        public EntityContainer EntityContainer { get; set; }

        [XmlElement("EntityContainer")]
        public List<EntityContainer> EntityContainers { get; set; }

        [XmlElement("EntityType")]
        public List<SchemaEntityType> EntityTypes { get; set; }

        /// <summary>Complex types have the shape of an entity type without a key.</summary>
        [XmlElement("ComplexType")]
        public List<SchemaEntityType> ComplexTypes { get; set; }

        [XmlElement("EnumType")]
        public List<SchemaEnumType> EnumTypes { get; set; }

        [XmlElement("Association")]
        public List<Relationship> Associations { get; set; }

        [XmlElement("Function")]
        public List<Function> Functions { get; set; }

        [XmlIgnore]
        internal Dictionary<string, SchemaEntityType> EntityTypesByName { get; set; }

        [XmlIgnore]
        internal Dictionary<string, SchemaEntityType> ComplexTypesByName { get; set; }

        [XmlIgnore]
        internal Dictionary<string, SchemaEnumType> EnumTypesByName { get; set; }

        [XmlIgnore]
        internal Dictionary<string, Relationship> AssociationsByName { get; set; }
    }
}
