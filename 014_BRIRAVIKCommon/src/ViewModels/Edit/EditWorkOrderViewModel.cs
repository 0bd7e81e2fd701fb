using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels.Edit
{
    /// <summary>
    /// Edits a work order, new or saved (EditWorkOrderDialog): its account among the shop's
    /// accounts, status, description, part number, desired total and dates. Save writes it and
    /// closes the dialog with true.
    /// </summary>
    public class EditWorkOrderViewModel : CloseableViewModel
    {
        private DelegateCommand _saveCommand;

        public EditWorkOrderViewModel(WorkOrder workOrder)
        {
            WorkOrder = workOrder;
            Accounts = ServiceLocator.Instance.GetService<IAccountService>().GetAccounts(workOrder.AarShopCode, null).ToList();
        }

        public WorkOrder WorkOrder { get; }

        public List<AccountViewModel> Accounts { get; }

        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(o => CloseAfter(Save, ResourceStrings.SaveFailed)));

        private void Save()
        {
            if (!ServiceLocator.Instance.GetService<IAssemblyService>().SaveWorkOrder(WorkOrder))
                throw new InvalidOperationException(ResourceStrings.UnableToSave);
        }
    }
}
