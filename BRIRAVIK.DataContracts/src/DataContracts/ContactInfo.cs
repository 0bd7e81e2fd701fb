/*
 * Postal and contact fields shared by customers and customer locations. Every member is a
 * free-form string, so nothing here checks the format of a state, zip, phone number or email.
 */
using System.Runtime.Serialization;

namespace BRIRAVIK.DataContracts
{
    [DataContract]
    public class ContactInfo
    {
        [DataMember]
        public string Address { get; set; }

        [DataMember]
        public string City { get; set; }

        [DataMember]
        public string State { get; set; }

        [DataMember]
        public string Zip { get; set; }

        [DataMember]
        public string PhoneNumber { get; set; }

        [DataMember]
        public string ContactName { get; set; }

        [DataMember]
        public string Email { get; set; }
    }
}
