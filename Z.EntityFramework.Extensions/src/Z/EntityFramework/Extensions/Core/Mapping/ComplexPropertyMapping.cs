/*
 * Holds one ComplexProperty element read by XmlSerializer: its Name and TypeName attributes, its
 * ScalarProperty children, and nested ComplexProperty children of this same class, so nesting of
 * any depth maps recursively. ComplexEntityType is not read from XML and must be assigned by other
 * code.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    public class ComplexPropertyMapping
    {
        SchemaEntityType _complexEntityType;
        string _name;
        string _typeName;
        List<ScalarPropertyMapping> _scalarProperties;
        List<ComplexPropertyMapping> _complexProperty;

        /// <summary>
        /// XmlSerializer skips this property in both directions, so it is null after
        /// deserialization until assigned.
        /// </summary>
        [XmlIgnore]
        public SchemaEntityType ComplexEntityType
        {
            get { return _complexEntityType; }
            set { _complexEntityType = value; }
        }

        [XmlAttribute("Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlAttribute("TypeName")]
        public string TypeName
        {
            get { return _typeName; }
            set { _typeName = value; }
        }

        /// <summary>
        /// Each ScalarProperty child becomes one list item, with no wrapping element around them.
        /// The field has no initializer, so the list is null until something assigns it.
        /// </summary>
        [XmlElement("ScalarProperty")]
        public List<ScalarPropertyMapping> ScalarProperties
        {
            get { return _scalarProperties; }
            set { _scalarProperties = value; }
        }

        [XmlElement("ComplexProperty")]
        public List<ComplexPropertyMapping> ComplexProperties
        {
            get { return _complexProperty; }
            set { _complexProperty = value; }
        }
    }
}
