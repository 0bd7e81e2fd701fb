/*
 * Describes a configurable data element for a shop: display text, data type, grouping, ordering
 * and format, all kept as strings. It is the hub for an element's per-machine defaults, lookup
 * choices, requirement and validation rule. InspectionElementDescription extends it for
 * inspections.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class ElementDescription
    {
        public ElementDescription()
        {
            // Both collections start empty, so a new description can take defaults and lookups
            // right away.
            ElementDefaults = new HashSet<ElementDefault>();
            ElementLookups = new HashSet<ElementLookup>();
        }

        public string ElementID { get; set; }
        public string AARShopCode { get; set; }
        public string DisplayName { get; set; }
        public string Description { get; set; }
        public string DataType { get; set; }
        public string GroupBy { get; set; }
        public Nullable<short> OrderBy { get; set; }
        /// <summary>
        /// Hidden and Condition are plain strings; nothing in this class interprets them.
        /// </summary>
        public string Hidden { get; set; }
        public string Condition { get; set; }
        public string Format { get; set; }

        public virtual ICollection<ElementDefault> ElementDefaults { get; set; }
        public virtual Shop Shop { get; set; }
        public virtual ICollection<ElementLookup> ElementLookups { get; set; }
        public virtual ElementRequirement ElementRequirement { get; set; }
        public virtual ElementValidation ElementValidation { get; set; }
       
    }
}
