/*
 * Root of the XML mapping document: XmlSerializer reads a Mapping element's Space attribute and
 * every EntityContainerMapping child into the list. The single EntityContainerMapping property is
 * skipped by the serializer, so it stays null until other code assigns it.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// When deserializing into this type, XmlSerializer requires the root element to be named
    /// Mapping.
    /// </summary>
    [XmlRootAttribute("Mapping")]
    public class SchemaMapping
    {
        EntityContainerMapping _entityContainerMapping;
        string _space;
        List<EntityContainerMapping> _entityContainerMappings;

        [XmlIgnore]
        public EntityContainerMapping EntityContainerMapping
        {
            get { return _entityContainerMapping; }
            set { _entityContainerMapping = value; }
        }

        [XmlAttribute("Space")]
        public string Space
        {
            get { return _space; }
            set { _space = value; }
        }

        [XmlElement("EntityContainerMapping")]
        public List<EntityContainerMapping> EntityContainerMappings
        {
            get { return _entityContainerMappings; }
            set { _entityContainerMappings = value; }
        }
    }
}
