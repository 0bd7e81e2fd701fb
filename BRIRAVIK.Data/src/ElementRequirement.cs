/*
 * A requirement rule for an element in a shop, holding a condition string and the error message to
 * show. The machines it applies to are reached through ElementRequirement_Machines rows, and the
 * collection starts empty.
 */
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class ElementRequirement
    {
        public ElementRequirement()
        {
            Machines = new HashSet<ElementRequirement_Machines>();
        }

        public string AARShopCode { get; set; }
        public string ElementID { get; set; }
        public string Condition { get; set; }
        public string ErrorMessage { get; set; }

        public virtual Shop Shop { get; set; }
        public virtual ICollection<ElementRequirement_Machines> Machines { get; set; }
        public virtual ElementDescription ElementDescription { get; set; }
      
    }
}
