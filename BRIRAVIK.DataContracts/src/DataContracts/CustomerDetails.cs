/*
 * One customer: ID, AAR shop code, name, an Enabled flag, a ContactInfo, and a list of locations
 * that each carry their own Enabled flag and ContactInfo.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class CustomerDetails
    {
        [DataMember]
        public Guid CustomerID { get; set; }

        [DataMember]
        public string AARShopCode { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public ContactInfo ContactInfo { get; set; }

        [DataMember]
        public List<CustomerLocationDetails> CustomerLocations { get; set; }
    }
}
