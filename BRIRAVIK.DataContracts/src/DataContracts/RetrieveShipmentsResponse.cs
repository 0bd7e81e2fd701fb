/*
 * Returns the matching shipments as a list of ShipmentDetails.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveShipmentsResponse : ResponseBase
    {
        [DataMember]
        public List<ShipmentDetails> Shipments { get; set; }
    }
}
