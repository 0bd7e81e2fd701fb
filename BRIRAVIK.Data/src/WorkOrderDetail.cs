/*
 * Places one component in a work order at a sequence number.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class WorkOrderDetail
    {
        public System.Guid WorkOrderId { get; set; }
        /// <summary>
        /// A plain int; nothing in this class keeps values unique or gapless.
        /// </summary>
        public int Sequence { get; set; }
        public System.Guid ComponentId { get; set; }
    
        public virtual Assembly Assembly { get; set; }
        public virtual WorkOrder WorkOrder { get; set; }
    }
}
