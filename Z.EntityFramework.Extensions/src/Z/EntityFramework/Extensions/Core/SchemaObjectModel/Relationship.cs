using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>An Association element: its two ends and, for a foreign key, its constraint.</summary>
    public class Relationship
    {
        /// <summary>
        /// An association with no End elements keeps this empty list rather than null.
        /// </summary>
        public Relationship()
        {
            Ends = new List<RelationshipEnd>();
        }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlElement("End")]
        public List<RelationshipEnd> Ends { get; set; }

        /// <summary>
        /// Null for an association with no ReferentialConstraint element.
        /// </summary>
        [XmlElement("ReferentialConstraint")]
        public ReferentialConstraint ReferentialConstraint { get; set; }

        [XmlIgnore]
        public EntityContainerAssociationSet AssociationSet { get; set; }
    }
}
