/*
 * Holds one end of an association mapping. The Name attribute and the ScalarProperty children come
 * from XML. ConceptualAssociationSetEnd and ScalarAccessors are skipped by XmlSerializer and are
 * left for other code to fill.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    public class EndPropertyMapping
    {
        EntityContainerAssociationSetEnd _conceptualAssociationSetEnd;
        List<ScalarAccessorMapping> _scalarAccessors;
        string _name;
        List<ScalarPropertyMapping> _scalarProperties;

        /// <summary>
        /// XmlSerializer runs this constructor, so ScalarAccessors is already an empty list after
        /// deserialization and can be appended to at once. ScalarProperties gets no such default
        /// and stays null until assigned.
        /// </summary>
        public EndPropertyMapping()
        {
            this.ScalarAccessors = new List<ScalarAccessorMapping>();
        }

        [XmlIgnore]
        public EntityContainerAssociationSetEnd ConceptualAssociationSetEnd
        {
            get { return _conceptualAssociationSetEnd; }
            set { _conceptualAssociationSetEnd = value; }
        }


        [XmlIgnore]
        public List<ScalarAccessorMapping> ScalarAccessors
        {
            get { return _scalarAccessors; }
            set { _scalarAccessors = value; }
        }

        [XmlAttribute("Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlElement("ScalarProperty")]
        public List<ScalarPropertyMapping> ScalarProperties
        {
            get { return _scalarProperties; }
            set { _scalarProperties = value; }
        }
    }
}
