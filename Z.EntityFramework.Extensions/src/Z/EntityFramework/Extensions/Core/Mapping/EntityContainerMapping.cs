/*
 * Holds one EntityContainerMapping element. The names of the storage and conceptual containers
 * come from attributes, and its EntitySetMapping and AssociationSetMapping children are kept as
 * two lists.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    public class EntityContainerMapping
    {
        string _storageEntityContainer;
        string _cdmEntityContainer;
        List<EntitySetMapping> _entitySetMappings;
        List<AssociationSetMapping> _associationSetMappings;

        [XmlAttribute("StorageEntityContainer")]
        public string StorageEntityContainer
        {
            get { return _storageEntityContainer; }
            set { _storageEntityContainer = value; }
        }

        [XmlAttribute("CdmEntityContainer")]
        public string CdmEntityContainer
        {
            get { return _cdmEntityContainer; }
            set { _cdmEntityContainer = value; }
        }

        /// <summary>
        /// Repeated EntitySetMapping siblings fill this list in document order, with no wrapping
        /// element. Neither list has an initializer, so each is null until assigned.
        /// </summary>
        [XmlElement("EntitySetMapping")]
        public List<EntitySetMapping> EntitySetMappings
        {
            get { return _entitySetMappings; }
            set { _entitySetMappings = value; }
        }

        [XmlElement("AssociationSetMapping")]
        public List<AssociationSetMapping> AssociationSetMappings
        {
            get { return _associationSetMappings; }
            set { _associationSetMappings = value; }
        }
    }
}
