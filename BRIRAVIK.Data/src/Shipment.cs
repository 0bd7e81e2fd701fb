/*
 * Records one inbound or outbound load for a shop: load number, shipment type, status, bill of
 * lading, account and location, carrier, shipping method, trailer and order numbers. Completion
 * and review are each tracked by a time and a user name, and the shipment holds its item details
 * and attachments.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class Shipment
    {
        /// <summary>
        /// Details and attachments start empty so items can be added without null checks.
        /// </summary>
        public Shipment()
        {
            this.ShipmentDetails = new HashSet<ShipmentDetail>();
            this.Attachments = new HashSet<Attachment>();
        }
    
        public System.Guid Id { get; set; }
        public string AarShopCode { get; set; }
        public string LoadNumber { get; set; }
        /// <summary>
        /// Direction is required while Status and ShippingMethod are nullable enums; null means
        /// unset, which differs from Incomplete or Truck, both zero.
        /// </summary>
        public ShipmentDirection Direction { get; set; }
        public string ShipmentTypeName { get; set; }
        public Nullable<ShipmentStatus> Status { get; set; }
        public string BillOfLading { get; set; }
        public Nullable<System.Guid> AccountId { get; set; }
        public Nullable<System.Guid> AccountLocationId { get; set; }
        /// <summary>
        /// Completion and review time-and-name pairs are separate fields; nothing in this class
        /// ties them to Status.
        /// </summary>
        public Nullable<System.DateTimeOffset> DateCompleted { get; set; }
        public string CompletedBy { get; set; }
        public Nullable<System.DateTimeOffset> DateReviewed { get; set; }
        public string ReviewedBy { get; set; }
        public Nullable<ShippingMethod> ShippingMethod { get; set; }
        public Nullable<System.Guid> CarrierId { get; set; }
        public string TrailerNumber { get; set; }
        public string Comment { get; set; }
        public Nullable<System.DateTimeOffset> CreationDate { get; set; }
        public string OrderNumber { get; set; }
    
        public virtual AccountLocation AccountLocation { get; set; }
        public virtual Account Account { get; set; }
        public virtual ICollection<ShipmentDetail> ShipmentDetails { get; set; }
        public virtual ShipmentType ShipmentType { get; set; }
        public virtual ShippingCarrier ShippingCarrier { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ICollection<Attachment> Attachments { get; set; }
    }
}
