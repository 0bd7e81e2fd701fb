/*
 * Returns shipment configurations. The KnownType entries let the base-typed list carry inbound and
 * outbound configuration subclasses through serialization.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    [KnownType(typeof(InboundShipmentConfiguration))]
    [KnownType(typeof(OutboundShipmentConfiguration))]
    public class RetrieveShipmentConfigurationsResponse : ResponseBase
    {
        [DataMember]
        public List<ShipmentConfiguration> Configurations { get; set; }
    }
}
