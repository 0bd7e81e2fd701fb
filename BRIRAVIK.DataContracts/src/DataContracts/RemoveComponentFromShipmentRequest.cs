/*
 * Removes a component from the shipment with ShipmentID; the DeleteComponentAfterRemove flag asks
 * that the component also be deleted.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RemoveComponentFromShipmentRequest : ComponentRequest
    {
        [DataMember]
        public Guid ShipmentID { get; set; }

        [DataMember]
        public bool DeleteComponentAfterRemove { get; set; }
    }
}
