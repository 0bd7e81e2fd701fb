/*
 * Result of saving shipment items: a nullable shipment ID, any error strings and the component
 * list.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class SaveShipmentItemsResponse : ResponseBase
    {
        [DataMember]
        public Guid? ShipmentId { get; set; }

        [DataMember]
        public string[] Errors { get; set; }

        [DataMember]
        public List<ComponentDetails> Components { get; set; }
    }
}
