/*
 * Places a component in a queue and links it by id to the components before and after it. It also
 * carries an optional timestamp, so a row can hold just its neighbours.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public partial class ComponentQueue
    {
        public System.Guid QueueId { get; set; }
        public System.Guid ComponentId { get; set; }
        public Nullable<System.Guid> PreviousComponentId { get; set; }
        public Nullable<System.Guid> NextComponentId { get; set; }
        public Nullable<System.DateTimeOffset> Timestamp { get; set; }
    
        public virtual Component Component { get; set; }
        public virtual Queue Queue { get; set; }
    }
}
