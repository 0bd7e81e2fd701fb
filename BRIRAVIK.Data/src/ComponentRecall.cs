/*
 * Ties one component to one recall by their ids and records whether the recall was acknowledged.
 */
using System;

namespace BRIRAVIK.Data
{
    public partial class ComponentRecall
    {
        public System.Guid ComponentId { get; set; }
        public int RecallId { get; set; }
        public Nullable<bool> Acknowledged { get; set; }
    
        public virtual Component Component { get; set; }
        public virtual Recall Recall { get; set; }
    }
}
