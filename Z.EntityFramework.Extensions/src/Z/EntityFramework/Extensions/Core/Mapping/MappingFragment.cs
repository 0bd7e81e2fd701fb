using System.Collections.Generic;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    /// <summary>
    /// A MappingFragment element: the store set that a type is mapped to and its property, complex
    /// property and condition mappings. ScalarAccessors is the flat list of columns that ModelLoader
    /// builds from them.
    /// </summary>
    public class MappingFragment
    {
        public MappingFragment()
        {
            ScalarProperties = new List<ScalarPropertyMapping>();
            ComplexProperties = new List<ComplexPropertyMapping>();
            Conditions = new List<ConditionPropertyMapping>();
            ScalarAccessors = new List<ScalarAccessorMapping>();
        }

        [XmlAttribute("StoreEntitySet")]
        public string StoreEntitySetName { get; set; }

        [XmlIgnore]
        public EntityContainerEntitySet StoreEntitySet { get; set; }

        [XmlElement("ScalarProperty")]
        public List<ScalarPropertyMapping> ScalarProperties { get; set; }

        [XmlElement("ComplexProperty")]
        public List<ComplexPropertyMapping> ComplexProperties { get; set; }

        [XmlElement("Condition")]
        public List<ConditionPropertyMapping> Conditions { get; set; }

        [XmlIgnore]
        public List<ScalarAccessorMapping> ScalarAccessors { get; set; }
    }
}
