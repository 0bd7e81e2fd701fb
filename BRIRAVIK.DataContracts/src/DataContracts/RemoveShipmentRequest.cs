/*
 * Request to remove the shipment identified by ShipmentID.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RemoveShipmentRequest : RequestBase
    {
        [DataMember]
        public Guid ShipmentID { get; set; }
    }
}
