/*
 * Describes a work order for an account at a shop with description, optional desired total,
 * status, part number, creation date and optional start, due and end dates, plus its detail lines.
 */
namespace BRIRAVIK.Data
{
    using System;
    using System.Collections.Generic;
    
    public partial class WorkOrder
    {
        public WorkOrder()
        {
            // Details start empty so lines can be added without a null check.
            this.Details = new HashSet<WorkOrderDetail>();
        }

        public System.Guid Id { get; set; }
        public System.Guid AccountId { get; set; }
        public string AarShopCode { get; set; }
        public string Description { get; set; }
        public Nullable<int> DesiredTotal { get; set; }
        /// <summary>
        /// Non-nullable, so a new object starts at zero, which is both New and Pending.
        /// </summary>
        public WorkOrderStatus Status { get; set; }
        public Nullable<System.DateTimeOffset> StartDate { get; set; }
        public Nullable<System.DateTimeOffset> DueDate { get; set; }
        public Nullable<System.DateTimeOffset> EndDate { get; set; }
        public System.DateTimeOffset CreationDate { get; set; }
        public string PartNumber { get; set; }
    
        public virtual Shop Shop { get; set; }
        public virtual ICollection<WorkOrderDetail> Details { get; set; }
        public virtual Account Account { get; set; }
    }
}
