/*
 * Holds one element's string Value within a component inspection, identified by InspectionID and
 * ElementID. It links to the inspection, shop, element description and lookup.
 */
using System;
namespace BRIRAVIK.Data
{
    public class ComponentInspectionElement
    {
        public System.Guid InspectionID { get; set; }
        public string ElementID { get; set; }
        public string Value { get; set; }
        public string AARShopCode { get; set; }

        public virtual InspectionElementDescription ElementDescription { get; set; }
        public virtual ComponentInspection ComponentInspection { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ElementLookup Lookup { get; set; }
    }
}
