/*
 * Pairs a FunctionName attribute with a list of ScalarProperty children read by XmlSerializer. The
 * list has no initializer, so it is null until assigned.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Z.EntityFramework.Extensions.Core.Mapping
{
    public class FunctionMapping
    {
        string _functionName;
        List<ScalarPropertyMapping> _scalarProperties;

        [XmlAttribute("FunctionName")]
        public string FunctionName
        {
            get { return _functionName; }
            set { _functionName = value; }
        }

        [XmlElement("ScalarProperty")]
        public List<ScalarPropertyMapping> ScalarProperties
        {
            get { return _scalarProperties; }
            set { _scalarProperties = value; }
        }
    }
}
