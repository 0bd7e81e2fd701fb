/*
 * Fields shared by field components and subcomponents: element values, job code details and a
 * component type string.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class FieldComponentBase
    {
        [DataMember]
        public List<Element> Elements { get; set; }

        [DataMember]
        public JobCodeDetails JobCode { get; set; }

        [DataMember]
        public string ComponentType { get; set; }
    }
}
