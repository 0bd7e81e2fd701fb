using System;
using ALRATRA.Logging;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels
{
    /// <summary>
    /// Base of the view models of BRIRAVIK.Common's dialogs: the dialog service closes the window
    /// it showed for the view model when Close is called, with the given result; Cancel closes it
    /// with false.
    /// </summary>
    public abstract class CloseableViewModel : ViewModelBase, ICloseable
    {
        private DelegateCommand _cancelCommand;

        public event EventHandler<bool?> OnCloseDialog;

        public DelegateCommand CancelCommand => _cancelCommand ?? (_cancelCommand = new DelegateCommand(o => Close(false)));

        protected void Close(bool? result)
        {
            OnCloseDialog?.Invoke(this, result);
        }

        /// <summary>
        /// Runs the dialog's work and closes it with true; a failure leaves it open.
        /// </summary>
        protected void CloseAfter(Action work, string failure)
        {
            if (TryRun(work, failure))
                Close(true);
        }

        /// <summary>
        /// Runs a dialog's work; a failure is logged and its innermost message shown under the
        /// given caption.
        /// </summary>
        internal static bool TryRun(Action work, string failure)
        {
            try
            {
                work();
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                while (ex.InnerException != null)
                    ex = ex.InnerException;
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, failure, MessageDialogIcon.Error);
                return false;
            }
        }
    }
}
