/*
 * Edits one location of an account, or creates a new one when no location is passed in. Saving
 * checks the name and, for a new location, looks for a duplicate name among the account's
 * locations. It then puts the location into the account's collection, copies the edited values
 * onto it, and saves the whole account through the account service.
 */
using System;
using System.Linq;
using ALRATRA.Logging;
using SystemManager;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel.ManageAccounts {
    public class EditLocationViewModel : EditContactInfo {
        private readonly AccountViewModel _account;
        private readonly AccountLocationViewModel _location;

        public Guid AccountId { get; set; }

        public EditLocationViewModel(AccountViewModel account, AccountLocationViewModel location, SystemManagerViewModel workspace) : base(workspace) {
            _account = account;
            // When no location is given, a new one is created with the owning account's id and the
            // name "New Location". Assigning it back to the parameter lets the following lines
            // read from one object in both cases.
            _location = location ?? new AccountLocationViewModel() { AccountId = account.Id, Name = "New Location" };
            location = _location;
            AccountId = location.AccountId;
            Id = location.Id;
            Name = location.Name;
            Address = location.Address;
            City = location.City;
            State = location.State;
            ZIP = location.ZIP;
            Phone = location.Phone;
            PointOfContact = location.PointOfContact;
            Email = location.Email;
            Enabled = location.Enabled;
            Title = Name ?? "New Location";
            // Undoes the ChangesPresent flag that the setters above raised while loading the
            // initial values.
            ChangesPresent = false;
        }

        protected override bool CanSave(object obj) {
            return true;
        }

        protected override void SaveChangesExecute(object obj) {
            if (string.IsNullOrEmpty(Name)) {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Name is required.", "Failed to save");
                return;
            }

            // The cursor is turned on before the duplicate check, which sits outside the
            // try/finally. That is why the duplicate branch turns the cursor off itself before
            // returning.
            Messenger.Send(new ShowWaitCursorMessage(true));
            // Only a location without a saved id is checked. An existing location that keeps its
            // name would otherwise match itself.
            if (Id == null || Id == Guid.Empty) {
                if (_account.Locations.Any(c => c.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase))) {
                    Messenger.Send(new ShowWaitCursorMessage(false));
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("A location with this name already exists.  Please change the name and try again", "Failed to save", MessageDialogIcon.Warning);
                    return;
                }
            }

            // The location must be in the account's collection before the save, because the
            // service is given the whole account rather than the location alone.
            if (!_account.Locations.Contains(_location)) {
                _account.Locations.Add(_location);
            }
            _location.AccountId = AccountId;
            _location.Name = Name;
            _location.Address = Address;
            _location.City = City;
            _location.State = State;
            _location.ZIP = ZIP;
            _location.Phone = Phone;
            _location.PointOfContact = PointOfContact;
            _location.Email = Email;
            _location.Enabled = Enabled;
            // The location's values are already changed before this call. If the save throws, they
            // stay changed in memory and only an error message is shown.
            try {
                ServiceLocator.Instance.GetService<IAccountService>().SaveAccount(_account);
                // The id the service gave a new location: a second save is not taken for a
                // duplicate of it.
                Id = _location.Id;
                HasChanged = false;
            }
            catch (Exception ex) {
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Could not save Location.  See log file for more information.", "Failed to save", MessageDialogIcon.Warning);
            }
            finally {
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
        }
    }
}
