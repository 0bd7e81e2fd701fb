/*
 * Returns one shipment and its configuration; the KnownType entries allow an inbound or outbound
 * subclass in Configuration.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    [KnownType(typeof(InboundShipmentConfiguration))]
    [KnownType(typeof(OutboundShipmentConfiguration))]
    public class RetrieveShipmentEmptyItemsResponse : ResponseBase
    {
        [DataMember]
        public ShipmentDetails Shipment { get; set; }

        [DataMember]
        public ShipmentConfiguration Configuration { get; set; }
    }
}
