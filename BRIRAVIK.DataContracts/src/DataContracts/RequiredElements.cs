/*
 * For one component type, lists the elements it requires together with a list of element lookup
 * items.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RequiredElements
    {
        [DataMember]
        public string ComponentType { get; set; }

        [DataMember]
        public Element[] Elements { get; set; }

        [DataMember]
        public List<ShipmentConfigurationElementLookupItem> ElementLookups { get; set; }
    }
}
