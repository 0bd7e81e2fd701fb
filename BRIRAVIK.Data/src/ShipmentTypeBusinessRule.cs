/*
 * Stores a rule for a shipment type as an error condition and error message, together with the
 * accounts linked to it.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class ShipmentTypeBusinessRule
    {
        /// <summary>
        /// Account links start empty.
        /// </summary>
        public ShipmentTypeBusinessRule()
        {
            this.ShipmentTypeBusinessRules_Accounts = new HashSet<ShipmentTypeBusinessRules_Accounts>();
        }
    
        public System.Guid Id { get; set; }
        public string ShipmentTypeName { get; set; }
        /// <summary>
        /// Only the text of the condition is held; nothing in this class evaluates it.
        /// </summary>
        public string ErrorCondition { get; set; }
        public string ErrorMessage { get; set; }
    
        public virtual ShipmentType ShipmentType { get; set; }
        public virtual ICollection<ShipmentTypeBusinessRules_Accounts> ShipmentTypeBusinessRules_Accounts { get; set; }
    }
}
