/*
 * One selectable entry in an element's lookup list, positioned by Index, with a display name, a
 * stored value, an optional image and a condition string.
 */
using System;

namespace BRIRAVIK.Data
{
    public class ElementLookup
    {
        public string ElementID { get; set; }
        public short Index { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string AARShopCode { get; set; }
        public Nullable<int> ImageID { get; set; }
        public string Condition { get; set; }

        public virtual Image Image { get; set; }
        public virtual ElementDescription ElementDescription { get; set; }
       
    }
}
