/*
 * Request for recent outbound shipments matching the free-text SearchText. The KnownType list
 * registers the four shipment search criteria subclasses with this contract's serializer.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    [KnownType(typeof(CidShipmentSearchCriteria))]
    [KnownType(typeof(WipIdShipmentSearchCriteria))]
    [KnownType(typeof(SerialNumberShipmentSearchCriteria))]
    [KnownType(typeof(ComponentElementShipmentSearchCriteria))]
    public class GetRecentOutboundShipmentsRequest : RequestBase
    {
        [DataMember]
        public string SearchText { get; set; }
    }
}
