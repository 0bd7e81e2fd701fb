/*
 * Asks for the shipment configurations for one shipment direction.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveShipmentConfigurationsRequest : RequestBase
    {
        [DataMember]
        public ShipmentDirectionEnum ShipmentDirection { get; set; }
    }
}
