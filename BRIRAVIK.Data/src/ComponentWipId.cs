/*
 * Records a WipId string for a component, stamped with a DateTime that, unlike the DateTimeOffset
 * fields elsewhere, stores no offset.
 */
using System;

namespace BRIRAVIK.Data
{
    public partial class ComponentWipId
    {
        public System.Guid ComponentId { get; set; }
        public string WipId { get; set; }
        public System.DateTime Timestamp { get; set; }
    
        public virtual Component Component { get; set; }
    }
}
