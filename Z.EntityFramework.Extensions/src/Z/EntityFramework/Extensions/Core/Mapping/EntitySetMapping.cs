using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// Maps one entity set. Fragments, IsFlagged and ConceptualSet are marked XmlIgnore and are
    /// filled only by code outside deserialization.
    /// </summary>
    public class EntitySetMapping
    {
        List<SchemaEntityType> _typesMappedToEntitySet;
        bool _discriminatorContainsOnlyOneType;
        EntityContainerEntitySet _conceptualEntitySet;
        string _name;
        List<EntityTypeMapping> _entityTypeMappings;

        /// <summary>
        /// Fragments starts empty rather than null, so it can be appended to at once.
        /// EntityTypeMappings gets no such default.
        /// </summary>
        public EntitySetMapping()
        {
            this._typesMappedToEntitySet = new List<SchemaEntityType>();
        }

        [XmlIgnore]
        internal List<SchemaEntityType> Fragments
        {
            get { return _typesMappedToEntitySet; }
            set { _typesMappedToEntitySet = value; }
        }

        /// <summary>
        /// This stays false until something outside the serializer sets it.
        /// </summary>
        [XmlIgnore]
        internal bool IsFlagged
        {
            get { return _discriminatorContainsOnlyOneType; }
            set { _discriminatorContainsOnlyOneType = value; }
        }

        [XmlIgnore]
        public EntityContainerEntitySet ConceptualSet
        {
            get { return _conceptualEntitySet; }
            set { _conceptualEntitySet = value; }
        }

        [XmlAttribute("Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlElement("EntityTypeMapping")]
        public List<EntityTypeMapping> EntityTypeMappings
        {
            get { return _entityTypeMappings; }
            set { _entityTypeMappings = value; }
        }
    }
}
