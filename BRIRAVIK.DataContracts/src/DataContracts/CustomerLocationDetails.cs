/*
 * One location under a customer, with its own ID, name, Enabled flag and ContactInfo;
 * CustomerDetails holds these in CustomerLocations.
 */
using System;
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class CustomerLocationDetails
    {
        [DataMember]
        public Guid CustomerLocationID { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool Enabled { get; set; }

        [DataMember]
        public ContactInfo ContactInfo { get; set; }
    }
}
