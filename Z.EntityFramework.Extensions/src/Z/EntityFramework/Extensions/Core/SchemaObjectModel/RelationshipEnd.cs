using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>An End of an Association: role, entity type name and multiplicity ("1", "0..1" or "*").</summary>
    public class RelationshipEnd
    {
        [XmlAttribute("Role")]
        public string Role { get; set; }

        /// <summary>
        /// The entity type name as written. EntityType holds the resolved type and is not read from
        /// the XML.
        /// </summary>
        [XmlAttribute("Type")]
        public string Type { get; set; }

        [XmlAttribute("Multiplicity")]
        public string Multiplicity { get; set; }

        [XmlIgnore]
        public SchemaEntityType EntityType { get; set; }

        /// <summary>
        /// A reference back to the Relationship whose Ends list holds this end.
        /// </summary>
        [XmlIgnore]
        public Relationship ParentRelationship { get; set; }

        [XmlIgnore]
        public EntityContainerAssociationSetEnd AssociationSetEnd { get; set; }
    }
}
