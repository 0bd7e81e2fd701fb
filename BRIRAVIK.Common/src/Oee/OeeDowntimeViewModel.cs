using System;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Oee
{
    /// <summary>
    /// The prompt shown when a machine's downtime has started (OeeDowntimePopup): the machine
    /// stays down (the dialog closes with true), or returns to service, which ends the downtime
    /// now (false).
    /// </summary>
    public class OeeDowntimeViewModel : CloseableViewModel
    {
        private DelegateCommand _stayDownCommand;
        private DelegateCommand _returnToServiceCommand;

        public OeeDowntimeViewModel(Downtime downtime)
        {
            Downtime = downtime;
        }

        public Downtime Downtime { get; }

        public DelegateCommand StayDownCommand => _stayDownCommand ?? (_stayDownCommand = new DelegateCommand(o => Close(true)));

        public DelegateCommand ReturnToServiceCommand => _returnToServiceCommand ?? (_returnToServiceCommand = new DelegateCommand(o => ReturnToService()));

        private void ReturnToService()
        {
            Downtime.EndTime = DateTime.Now;
            Downtime.EndedBy = CurrentUser.Username;
            if (TryRun(() => ServiceLocator.Instance.GetService<IDowntimeService>().SaveDowntime(Downtime), ResourceStrings.SaveFailed))
                Close(false);
        }
    }
}
