using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// An AssociationSetMapping element: the store set that holds an independent or many-to-many
    /// association, and the key columns of each end.
    /// </summary>
    public class AssociationSetMapping
    {
        public AssociationSetMapping()
        {
            EndProperties = new List<EndPropertyMapping>();
        }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("TypeName")]
        public string TypeName { get; set; }

        [XmlAttribute("StoreEntitySet")]
        public string StoreEntitySetName { get; set; }

        [XmlElement("EndProperty")]
        public List<EndPropertyMapping> EndProperties { get; set; }

        [XmlIgnore]
        public EntityContainerAssociationSet ConceptualAssociationSet { get; set; }

        [XmlIgnore]
        public EntityContainerEntitySet StoreEntitySet { get; set; }
    }
}
