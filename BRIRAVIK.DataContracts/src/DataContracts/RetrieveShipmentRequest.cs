/*
 * Request for the single shipment identified by ShipmentID.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveShipmentRequest : RequestBase
    {
        [DataMember]
        public Guid ShipmentID { get; set; }
    }
}
