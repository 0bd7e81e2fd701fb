/*
 * Asks for shipment types for a direction; ItemType is nullable, so it can be left unset.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveShipmentTypesRequest : RequestBase
    {
        [DataMember]
        public ShipmentDirectionEnum Direction { get; set; }

        [DataMember]
        public ShipmentItemTypeEnum? ItemType { get; set; }
    }
}
