/*
 * Names a queue for one component type and holds its component entries.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class Queue
    {
        /// <summary>
        /// The entry set starts empty so entries can be added at once.
        /// </summary>
        public Queue()
        {
            this.ComponentQueues = new HashSet<ComponentQueue>();
        }
    
        public System.Guid Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public string ComponentType { get; set; }
    
        public virtual ICollection<ComponentQueue> ComponentQueues { get; set; }
    }
}
