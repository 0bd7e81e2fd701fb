using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>The Principal or Dependent element of a referential constraint.</summary>
    public class ReferencialConstraintRoleElement
    {
        /// <summary>
        /// A role with no PropertyRef elements keeps this empty list rather than null.
        /// </summary>
        public ReferencialConstraintRoleElement()
        {
            PropertyRefs = new List<PropertyRefElement>();
        }

        [XmlAttribute("Role")]
        public string Role { get; set; }

        [XmlElement("PropertyRef")]
        public List<PropertyRefElement> PropertyRefs { get; set; }

        [XmlIgnore]
        public SchemaEntityType EntityType { get; set; }
    }
}
