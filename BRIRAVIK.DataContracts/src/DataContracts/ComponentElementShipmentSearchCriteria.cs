/*
 * Search criterion built from a component type and an array of elements the match must carry.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    [KnownType(typeof(ShipmentSearchCriteria))]
    public class ComponentElementShipmentSearchCriteria : ShipmentSearchCriteria
    {
        [DataMember]
        public string ComponentType { get; set; }

        [DataMember]
        public Element[] RequiredElements { get; set; }

    }
}
