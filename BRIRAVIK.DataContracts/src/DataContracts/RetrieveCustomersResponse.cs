/*
 * Returns customers as a list, each with its contact info and locations.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class RetrieveCustomersResponse : ResponseBase
    {
        [DataMember]
        public List<CustomerDetails> Customers { get; set; }
    }
}
