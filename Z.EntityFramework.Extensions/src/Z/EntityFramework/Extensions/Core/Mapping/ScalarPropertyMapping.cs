/*
 * Holds one ScalarProperty element's Name, ColumnName and ParameterName attributes as strings. Any
 * absent attribute stays null, so one class can serve elements that carry a column name, a
 * parameter name or both.
 */
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    public class ScalarPropertyMapping
    {
        string _name;
        string _columnName;
        string _parameterName;

        [XmlAttribute("Name")]
        public string Name
        {
            get { return _name; }
            set { _name = value; }
        }

        [XmlAttribute("ColumnName")]
        public string ColumnName
        {
            get { return _columnName; }
            set { _columnName = value; }
        }

        [XmlAttribute("ParameterName")]
        public string ParameterName
        {
            get { return _parameterName; }
            set { _parameterName = value; }
        }
    }
}
