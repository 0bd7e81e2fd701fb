/*
 * Stores one element value for a component, identified by ElementID and a shop code. It links to
 * the component, the shop, the element's description and a lookup.
 */
using System;
using System.Linq;
namespace BRIRAVIK.Data
{
    public class ComponentElement
    {
        public System.Guid ComponentID { get; set; }
        public string ElementID { get; set; }
        public string Value { get; set; }
        public string AARShopCode { get; set; }

        public virtual Component Component { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ComponentElementDescription ElementDescription { get; set; }
        public virtual ElementLookup Lookup { get; set; }
    }
}
