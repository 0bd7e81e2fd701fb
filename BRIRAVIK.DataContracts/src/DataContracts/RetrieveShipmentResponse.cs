/*
 * Returns one shipment, its configuration and its component list. The KnownType entries let
 * Configuration hold an inbound or outbound subclass.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    [KnownType(typeof(InboundShipmentConfiguration))]
    [KnownType(typeof(OutboundShipmentConfiguration))]
    public class RetrieveShipmentResponse : ResponseBase
    {
        [DataMember]
        public ShipmentDetails Shipment { get; set; }

        [DataMember]
        public ShipmentConfiguration Configuration { get; set; }

        [DataMember]
        public List<ComponentDetails> Components { get; set; }
    }
}
