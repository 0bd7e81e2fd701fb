/*
 * Request to add a component, located through SearchCriteria, to the shipment identified by
 * ShipmentID.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    /// <summary>
    /// The serializer rejects a subclass instance in the base-typed SearchCriteria unless that
    /// subclass is listed in these KnownType entries.
    /// </summary>
    [DataContract]
    [KnownType(typeof(CidShipmentSearchCriteria))]
    [KnownType(typeof(WipIdShipmentSearchCriteria))]
    [KnownType(typeof(SerialNumberShipmentSearchCriteria))]
    [KnownType(typeof(ComponentElementShipmentSearchCriteria))]
    public class AddComponentToShipmentRequest : RequestBase
    {
        [DataMember]
        public Guid ShipmentID { get; set; }

        [DataMember]
        public ShipmentSearchCriteria SearchCriteria { get; set; }
    }
}
