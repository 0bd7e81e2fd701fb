/*
 * Saves a list of components to a shipment and sets its status; ShipmentId is nullable, so it may
 * be omitted.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class SaveShipmentItemsRequest : RequestBase
    {
        [DataMember]
        public Guid? ShipmentId { get; set; }

        [DataMember]
        public ShipmentStatusEnum ShipmentStatus { get; set; }

        [DataMember]
        public List<ComponentDetails> Components { get; set; }
    }
}
