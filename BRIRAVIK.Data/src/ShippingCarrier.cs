/*
 * Names a carrier for a shop with a method code and lists its shipments.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class ShippingCarrier
    {
        public ShippingCarrier()
        {
            this.Shipments = new HashSet<Shipment>();
        }
    
        public System.Guid Id { get; set; }
        public string AARShopCode { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// A raw short rather than the ShippingMethod enum, so comparisons need a cast.
        /// </summary>
        public short Method { get; set; }
    
        public virtual Shop Shop { get; set; }
        public virtual ICollection<Shipment> Shipments { get; set; }
    }
}
