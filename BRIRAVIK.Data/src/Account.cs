/*
 * Holds one account's identity, contact details and numeric AccountType, along with links to its
 * locations, shop, components, work orders and shipments. The constructor fills every collection
 * with an empty HashSet, so related records can be added straight after construction. Shop is a
 * single reference and starts null.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class Account
    {
        /// <summary>
        /// Each set starts empty rather than null. The setters are public, so a later assignment
        /// can still replace a set or null it out.
        /// </summary>
        public Account()
        {
            AccountLocations = new HashSet<AccountLocation>();
            Components = new HashSet<Component>();
            WorkOrders = new HashSet<WorkOrder>();
            Shipments = new HashSet<Shipment>();
        }

        public System.Guid ID { get; set; }
        public string AARShopCode { get; set; }
        public string Name { get; set; }
        public bool Enabled { get; set; }
        public string Address { get; set; }
        public string City { get; set; }
        public string State { get; set; }
        public string ZIP { get; set; }
        public string Phone { get; set; }
        public string Contact { get; set; }
        public string EmailAddress { get; set; }
        public string AccountNumber { get; set; }
        public short AccountType { get; set; }
    
        public virtual ICollection<AccountLocation> AccountLocations { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ICollection<Component> Components { get; set; }
        public virtual ICollection<WorkOrder> WorkOrders { get; set; }
        public virtual ICollection<Shipment> Shipments { get; set; }
    }
}
