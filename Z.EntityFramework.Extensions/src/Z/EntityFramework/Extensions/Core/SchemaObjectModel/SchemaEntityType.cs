using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Serialization;
using Z.EntityFramework.Extensions.Core.Mapping;

namespace Z.EntityFramework.Extensions.Core.SchemaObjectModel
{
    /// <summary>
    /// An EntityType (or ComplexType) element, with what ModelLoader resolves for it: base type,
    /// entity set, mappings and the inheritance layout (TPH, TPT or TPC).
    /// </summary>
    public class SchemaEntityType
    {
        public SchemaEntityType()
        {
            Properties = new List<Property>();
            NavigationProperties = new List<NavigationProperty>();
        }

        [XmlAttribute("Name")]
        public string Name { get; set; }

        [XmlAttribute("BaseType")]
        public string BaseTypeName { get; set; }

        [XmlElement("Key")]
        public EntityKeyElement Key { get; set; }

        [XmlElement("Property")]
        public List<Property> Properties { get; set; }

        [XmlElement("NavigationProperty")]
        public List<NavigationProperty> NavigationProperties { get; set; }

        [XmlIgnore]
        internal Dictionary<string, Property> PropertiesByName { get; set; }

        [XmlIgnore]
        internal Dictionary<string, NavigationProperty> NavigationPropertiesByName { get; set; }

        [XmlIgnore]
        public SchemaEntityType BaseType { get; set; }

        [XmlIgnore]
        public EntityContainerEntitySet EntitySet { get; set; }

        [XmlIgnore]
        public EntityTypeMapping EntityTypeMapping { get; set; }

        /// <summary>The IsTypeOf(...) mapping of the type, when the mapping has one.</summary>
        [XmlIgnore]
        public EntityTypeMapping GenericEntitySetMapping { get; set; }

        [XmlIgnore]
        public ModificationFunctionMapping FunctionMapping { get; set; }

        [XmlIgnore]
        public bool IsTPC { get; set; }

        [XmlIgnore]
        public bool IsTPH { get; set; }

        [XmlIgnore]
        public bool IsTPT { get; set; }

        /// <summary>
        /// The class of this type in the given assembly, matched by name; null when the assembly
        /// has none.
        /// </summary>
        public Type GetClrType(Assembly assembly)
        {
            Type[] types;
            try
            {
                types = assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                types = ex.Types.Where(t => t != null).ToArray();
            }

            return types.FirstOrDefault(t => t.Name == Name);
        }
    }
}
