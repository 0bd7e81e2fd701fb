using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Xml.Serialization;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// A named value a predicate refers to, such as "@componentType". Dashboards save the values
    /// with their widgets.
    /// </summary>
    public class QueryParameter
    {
        public QueryParameter()
        {
        }

        public QueryParameter(string name, object value, Type dataType = null)
        {
            Name = name;
            Value = value;
            DataType = dataType ?? value?.GetType();
        }

        public string Name { get; set; }

        public object Value { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        public Type DataType { get; set; }

        /// <summary>
        /// The values to pick from, when the parameter takes one of a list.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public List<object> AvailableValues { get; set; }
    }
}
