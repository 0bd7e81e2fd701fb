/*
 * Links one shipment type business rule to one account by their Guids.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class ShipmentTypeBusinessRules_Accounts
    {
        public System.Guid ShipmentTypeBusinessRuleId { get; set; }
        public System.Guid AccountId { get; set; }
    
        public virtual ShipmentTypeBusinessRule ShipmentTypeBusinessRule { get; set; }
    }
}
