/*
 * Stores one named site of an account, which can be enabled or disabled and has its own address
 * and contact fields. AccountId and the Account reference both point at the owning account.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class AccountLocation
    {
        public AccountLocation()
        {
            // Starting the set empty lets Shipments.Add be called without a null check.
            Shipments = new HashSet<Shipment>();
        }

        public System.Guid ID { get; set; }
        public System.Guid AccountId { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZIP { get; set; }
        public string Phone { get; set; }
        public string Contact { get; set; }
        public string EmailAddress { get; set; }
    
        public virtual Account Account { get; set; }
        public virtual ICollection<Shipment> Shipments { get; set; }
    }
}
