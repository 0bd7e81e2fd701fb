/*
 * Row pairing a queue with a component, carrying optional previous and next component ids and an
 * optional level, plus a link to the component.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class v_ComponentQueues
    {
        public int NotNullWorkaround { get; set; }
        public System.Guid QueueId { get; set; }
        public System.Guid ComponentId { get; set; }
        public Nullable<System.Guid> PreviousComponentId { get; set; }
        public Nullable<System.Guid> NextComponentId { get; set; }
        public Nullable<int> Level { get; set; }
    
        public virtual Component Component { get; set; }
    }
}
