using System;
using BRIRAVIK.Data;
using WorkOrder = BRIRAVIK.Services.ViewModels.WorkOrder;

namespace BRIRAVIK.Dashboard.ViewModel.WorkOrders
{
    /// <summary>
    /// One row of the work orders widget: the fields of a work order as the service returned it.
    /// </summary>
    public class RecentWorkOrderViewModel
    {
        /// <summary>
        /// Every property reads through to this object on each get, so the row shows its current
        /// values. A null workOrder fails on the first property read, not in the constructor.
        /// </summary>
        private readonly WorkOrder _workOrder;

        public RecentWorkOrderViewModel(WorkOrder workOrder)
        {
            _workOrder = workOrder;
        }

        public Guid? Id => _workOrder.Id;
        public string AarShopCode => _workOrder.AarShopCode;
        public WorkOrderStatus Status => _workOrder.Status;
        public Guid AccountId => _workOrder.AccountId;
        public string AccountName => _workOrder.AccountName;
        public string Description => _workOrder.Description;
        public string PartNumber => _workOrder.PartNumber;
        public int? DesiredTotal => _workOrder.DesiredTotal;
        public int CurrentQuantity => _workOrder.CurrentQuantity;
        public int LastSequence => _workOrder.LastSequence;
        public DateTimeOffset? StartDate => _workOrder.StartDate;
        public DateTimeOffset? DueDate => _workOrder.DueDate;
        public DateTimeOffset? EndDate => _workOrder.EndDate;
    }
}
