/*
 * Holds a rule for one component type as an ErrorCondition string with its ErrorMessage, and
 * collects the shops it applies to. Id has a private setter that nothing here assigns.
 */
using System;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class ComponentBusinessRule
    {
        public ComponentBusinessRule()
        {
            Shops = new HashSet<Shop>();
        }

        public System.Guid Id { get; private set; }
        public string ComponentTypeName { get; set; }
        public string ErrorCondition { get; set; }
        public string ErrorMessage { get; set; }

        public virtual ComponentType ComponentType { get; set; }
        public virtual ICollection<Shop> Shops { get; set; }
    }
}
