/*
 * Validation limits for an element: value bounds kept as strings, optional length bounds, a
 * regular expression and an optional lookup flag. Nothing in this class applies them; they are
 * data only.
 */
using System;
using System.Linq;

namespace BRIRAVIK.Data
{
    public class ElementValidation
    {
        public string ElementID { get; set; }
        public string AARShopCode { get; set; }
        public string MinValue { get; set; }
        public string MaxValue { get; set; }
        public Nullable<short> MinLength { get; set; }
        public Nullable<short> MaxLength { get; set; }
        public string RegularExpression { get; set; }
        public Nullable<bool> Lookup { get; set; }

        public virtual ElementDescription ElementDescription { get; set; }
       
    }
}
