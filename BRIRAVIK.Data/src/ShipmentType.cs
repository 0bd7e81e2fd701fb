/*
 * Names a kind of shipment with direction, item type and configuration text, plus its business
 * rules and shipments.
 */
namespace BRIRAVIK.Data
{
    using System.Collections.Generic;
    
    public partial class ShipmentType
    {
        public ShipmentType()
        {
            this.BusinessRules = new HashSet<ShipmentTypeBusinessRule>();
            this.Shipments = new HashSet<Shipment>();
        }
    
        public string Name { get; set; }
        /// <summary>
        /// A raw short rather than ShipmentDirection, so comparing with that enum needs a cast.
        /// </summary>
        public short Direction { get; set; }
        public short ItemType { get; set; }
        public string Configuration { get; set; }
    
        public virtual ICollection<ShipmentTypeBusinessRule> BusinessRules { get; set; }
        public virtual ICollection<Shipment> Shipments { get; set; }
    }
}
