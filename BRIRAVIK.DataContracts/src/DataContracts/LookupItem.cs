/*
 * One lookup entry that ties a Name and a Value to the element named by ElementId.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class LookupItem
    {
        [DataMember]
        public string ElementId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
