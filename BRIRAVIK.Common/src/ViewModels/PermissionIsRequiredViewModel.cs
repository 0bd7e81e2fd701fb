using System;
using BRIRAVIK.Security;

namespace BRIRAVIK.Common.ViewModels
{
    /// <summary>
    /// Asks for a user who holds a permission to approve an action (PermissionIsRequiredDialog):
    /// the dialog closes with true once a user name and password of such a user are given; a wrong
    /// user, password or permission is told in ErrorMessage and the dialog stays open.
    /// </summary>
    public class PermissionIsRequiredViewModel : CloseableViewModel
    {
        private readonly Permission _permission;
        private string _password;
        private string _username;
        private string _errorMessage;
        private DelegateCommand _approveCommand;

        public PermissionIsRequiredViewModel(string message, Permission permission)
        {
            Message = message;
            _permission = permission;
        }

        public string Message { get; }

        public string Username
        {
            get => _username;
            set => SetProperty(ref _username, value);
        }

        /// <summary>
        /// The password typed; a PasswordBox can't be bound, so its view sets it.
        /// </summary>
        public string SetPassword
        {
            set => _password = value;
        }

        public string ErrorMessage
        {
            get => _errorMessage;
            private set => SetProperty(ref _errorMessage, value);
        }

        public DelegateCommand ApproveCommand => _approveCommand ?? (_approveCommand = new DelegateCommand(o => Approve()));

        private void Approve()
        {
            try
            {
                // Throws with the reason when the user can't approve
                CurrentUser.LoginToApprove(Username, _password, _permission);
                Close(true);
            }
            catch (Exception ex)
            {
                ErrorMessage = ex.Message;
            }
        }
    }
}
