/*
 * Holds the Value and ColumnName attributes of one XML element as plain strings. XmlSerializer
 * leaves either one null when its attribute is absent, and no parsing or check is done.
 */
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    public class ConditionPropertyMapping
    {
        string _value;
        string _columnName;

        [XmlAttribute("Value")]
        public string Value
        {
            get { return _value; }
            set { _value = value; }
        }

        [XmlAttribute("ColumnName")]
        public string ColumnName
        {
            get { return _columnName; }
            set { _columnName = value; }
        }
    }
}
