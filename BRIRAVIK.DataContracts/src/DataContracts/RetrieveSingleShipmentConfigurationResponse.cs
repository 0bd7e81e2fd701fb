/*
 * Returns one shipment configuration, which the KnownType entries allow to be an inbound or
 * outbound subclass.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    [KnownType(typeof(InboundShipmentConfiguration))]
    [KnownType(typeof(OutboundShipmentConfiguration))]
    public class RetrieveSingleShipmentConfigurationResponse : ResponseBase
    {
        [DataMember]
        public ShipmentConfiguration Configuration { get; set; }
    }
}
