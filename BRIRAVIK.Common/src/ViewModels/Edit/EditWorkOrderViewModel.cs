using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Security;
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
            // Work orders are a maintenance feature: without that licence for the shop the dialog
            // is refused, and its callers tell the user which licence is missing.
            if (!ServiceLocator.Instance.GetService<ILicenseService>().GetAllLicenses(CurrentUser.AARShopCode).Any(l => l.LicenseType == BRIRAVIK.Data.LicenseType.Maintenance))
                throw new LicenseException(BRIRAVIK.Data.LicenseType.Maintenance);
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
