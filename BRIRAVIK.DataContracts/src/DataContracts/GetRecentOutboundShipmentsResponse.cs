/*
 * Returns the matching shipments as a list, along with the inherited ComponentResponse members.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class GetRecentOutboundShipmentsResponse : ComponentResponse
    {
        [DataMember]
        public List<ShipmentDetails> Shipments { get; set; }
    }
}
