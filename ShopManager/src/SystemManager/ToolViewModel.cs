/*
 * Base for tool panels of the system manager workspace. It keeps the workspace it is given, leaves
 * Refresh to subclasses, and offers a wrapper that shows the wait cursor while refreshing.
 * Visibility starts as true and notifies only on change.
 */
using System;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;

namespace SystemManager
{
    public abstract class ToolViewModel : BaseViewModel, IToolViewModel
    {
        protected SystemManagerViewModel _workspace;

        public ToolViewModel(SystemManagerViewModel workspace)
        {
            _workspace = workspace;
        }

        public abstract void Refresh();

        /// <summary>
        /// Runs Refresh under the wait cursor, which is reset whether or not Refresh returns
        /// normally; a failure is logged and told.
        /// </summary>
        protected void RefreshShowingWaitCursor()
        {
            // The cursor is shown before the try, so the finally block always pairs it with a
            // matching hide message.
            Messenger.Send(new ShowWaitCursorMessage(true));
            try
            {
                Refresh();
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                // The exception is swallowed after logging, so the caller sees no error, only the
                // message box.
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.ProblemLoadingView);
            }
            finally
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
        }

        private bool _isVisible = true;
        public bool IsVisible
        {
            get { return _isVisible; }
            set
            {
                if (_isVisible != value)
                {
                    _isVisible = value;
                    OnPropertyChanged("IsVisible");
                }
            }
        }
    }
}
