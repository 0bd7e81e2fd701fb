/*
 * Lists the scrap reasons for a named component type, each a short code with text and an optional
 * sort position.
 */
using System;

namespace BRIRAVIK.Data
{
    using System;
    
    public partial class ComponentScrapReason
    {
        public string ComponentTypeName { get; set; }
        public short ReasonCode { get; set; }
        public string Reason { get; set; }
        public Nullable<short> SortOrder { get; set; }
    
        public virtual ComponentType ComponentType { get; set; }
    }
}
