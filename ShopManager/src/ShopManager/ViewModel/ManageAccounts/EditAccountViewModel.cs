/*
 * Edits one account from a shared account list and writes the edits back when saved. The
 * constructor copies the account's values into the editable properties inherited from
 * EditContactInfo and adds the account type and number. Saving first checks that a name is
 * present, that a new account's name is not already in the list, and that an account type is
 * chosen. It then copies the values back onto the same account object, hands it to the account
 * service, and adds it to the list if it is not already there. A wait cursor is shown while the
 * save runs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using ALRATRA.Logging;
using SystemManager;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel.ManageAccounts {
    public class EditAccountViewModel : EditContactInfo {
        private readonly ObservableCollection<AccountViewModel> _accountList;
        private readonly AccountViewModel _account;

        /// <summary>
        /// Every property setter called here sets ChangesPresent to true, so the constructor clears
        /// the flag again at its end; otherwise a freshly opened, unedited account would look
        /// modified.
        /// </summary>
        public EditAccountViewModel(ObservableCollection<AccountViewModel> accounts, AccountViewModel account, SystemManagerViewModel workspace) : base(workspace) {
            _accountList = accounts;
            _account = account;
            AccountType = account.AccountType;
            AccountNumber = account.AccountNumber;
            ChangesPresent = false;
            Id = account.Id;
            Name = account.Name;
            Address = account.Address;
            City = account.City;
            State = account.State;
            ZIP = account.ZIP;
            Phone = account.Phone;
            PointOfContact = account.PointOfContact;
            Email = account.Email;
            Enabled = account.Enabled;
            // An account with a null Name shows "New Account" as its title. An empty Name is not
            // null, so it gives an empty title.
            Title = Name ?? "New Account";
            ChangesPresent = false;
        }

        /// <summary>
        /// Null means no type has been chosen yet; SaveChangesExecute refuses to save in that case.
        /// </summary>
        private AccountType? _accountType;
        public AccountType? AccountType {
            get { return _accountType; }
            set {
                if (value == _accountType)
                    return;
                _accountType = value;
                OnPropertyChanged("AccountType");
                ChangesPresent = true;
            }
        }

        private string _accountNumber;
        public string AccountNumber {
            get { return _accountNumber; }
            set {
                if (value == _accountNumber)
                    return;
                _accountNumber = value;
                OnPropertyChanged("AccountNumber");
                ChangesPresent = true;
            }
        }

        /// <summary>
        /// The checks run in a fixed order, and the first one that fails shows a message and
        /// returns before the wait cursor or the account object is touched. If a check fails, the
        /// account keeps its old values.
        /// </summary>
        protected override void SaveChangesExecute(object obj) {
            if (string.IsNullOrEmpty(Name)) {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Name is required.", "Failed to save");
                return;
            }
            // Only new accounts (Id null or empty) are checked for duplicate names, using a
            // case-insensitive comparison against the whole list.
            if ((Id == null || Id == Guid.Empty) && _accountList.Any(c => c.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase))) {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("An account with this name already exists.  Please change the name and try again", "Failed to save", MessageDialogIcon.Warning);
                return;
            }
            if (AccountType == null) {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("An account type must be selected.", "Failed to save", MessageDialogIcon.Warning);
                return;
            }

            Messenger.Send(new ShowWaitCursorMessage(true));

            // An account that arrives with no locations gets an empty collection.
            // EditLocationViewModel calls Any, Contains and Add on Locations without a null check.
            if (_account.Locations == null) {
                _account.Locations = new ObservableCollection<AccountLocationViewModel>();
            }
            // AccountType cannot be null here because of the check above, so GetValueOrDefault
            // returns the chosen type.
            _account.AccountType = AccountType.GetValueOrDefault();
            _account.AccountNumber = AccountNumber;
            _account.Name = Name;
            _account.Address = Address;
            _account.City = City;
            _account.State = State;
            _account.ZIP = ZIP;
            _account.Phone = Phone;
            _account.PointOfContact = PointOfContact;
            _account.Email = Email;
            _account.Enabled = Enabled;
            try {
                ServiceLocator.Instance.GetService<IAccountService>().SaveAccount(_account);
                // The id the service gave a new account: a second save updates it.
                Id = _account.Id;
                HasChanged = false;
                // The list is only added to when the object is not already in it. Saving an
                // existing account, or saving a new one twice, leaves a single entry.
                if (!_accountList.Contains(_account))
                    _accountList.Add(_account);
            }
            catch (Exception ex) {
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Could not save Account.  See log file for more information.", "Failed to save");
            }
            finally {
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
        }

        /// <summary>
        /// Always true, so the inherited Save always runs the command and returns true. Problems
        /// with the input are reported through the message boxes in SaveChangesExecute.
        /// </summary>
        protected override bool CanSave(object obj) {
            return true;
        }
    }
}
