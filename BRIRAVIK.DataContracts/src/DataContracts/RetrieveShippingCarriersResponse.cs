/*
 * Returns shipping carriers as a list of ShippingCarrierDetails.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveShippingCarriersResponse : ResponseBase
    {
        [DataMember]
        public List<ShippingCarrierDetails> Carriers { get; set; }
    }
}
