/*
 * Lists shipments for a direction. Status is nullable and can be omitted, while the non-nullable
 * direction is always sent.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveShipmentsRequest : RequestBase
    {
        [DataMember]
        public ShipmentStatusEnum? Status { get; set; }

        [DataMember]
        public ShipmentDirectionEnum ShipmentDirection { get; set; }
    }
}
