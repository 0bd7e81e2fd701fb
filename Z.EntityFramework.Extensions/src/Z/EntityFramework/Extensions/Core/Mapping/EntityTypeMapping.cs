/*
 * Links one TypeName attribute to at most one MappingFragment child and one
 * ModificationFunctionMapping child, and XmlSerializer leaves each null when its element is
 * absent. EntityType is skipped by the serializer, so it must be assigned outside deserialization.
 */
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    public class EntityTypeMapping
    {
        SchemaEntityType _entityType;
        string _typeName;
        MappingFragment _mappingFragment;
        ModificationFunctionMapping _modificationFunctionMapping;

        [XmlIgnore]
        public SchemaEntityType EntityType
        {
            get { return _entityType; }
            set { _entityType = value; }
        }

        [XmlAttribute("TypeName")]
        public string TypeName
        {
            get { return _typeName; }
            set { _typeName = value; }
        }

        /// <summary>
        /// Typed as a single object, so it holds one MappingFragment element rather than a list of
        /// them.
        /// </summary>
        [XmlElement("MappingFragment")]
        public MappingFragment MappingFragment
        {
            get { return _mappingFragment; }
            set { _mappingFragment = value; }
        }

        [XmlElement("ModificationFunctionMapping")]
        public ModificationFunctionMapping ModificationFunctionMapping
        {
            get { return _modificationFunctionMapping; }
            set { _modificationFunctionMapping = value; }
        }
    }
}
