/*
 * Holds the contact fields shared by the account and location editors, along with their change
 * tracking and save command. Each field setter ignores a value equal to the current one. Otherwise
 * it stores the value, raises a property-changed notification, and sets ChangesPresent. Subclasses
 * supply CanSave and SaveChangesExecute. SaveChangesCommand wraps the two, and Save runs the
 * command.
 */
using System;
using SystemManager;
using BRIRAVIK.Common;
using BRIRAVIK.Services;

namespace ShopManager.ViewModel.ManageAccounts {
    public abstract class EditContactInfo : DocumentViewModel {
        private bool _enabled;
        private string _name, _address, _city, _state, _zip,
                       _phone, _pointOfContact, _email;

        /// <summary>
        /// A plain auto-property: setting it raises no notification and does not set
        /// ChangesPresent. Subclasses treat null or Guid.Empty as a record that has not been saved
        /// yet.
        /// </summary>
        public Guid? Id { get; set; }

        public bool Enabled {
            get { return _enabled; }
            set {
                // Returning early on an equal value means that assigning the current value, for
                // example Enabled true over true, neither notifies nor marks a change.
                if (value.Equals(_enabled))
                    return;
                _enabled = value;
                OnPropertyChanged("Enabled");
                ChangesPresent = true;
            }
        }

        public string Name {
            get { return _name; }
            set {
                // The string == operator compares values by ordinal, so changing "acme" to "Acme"
                // counts as a change, while assigning an equal string does not.
                if (value == _name)
                    return;
                _name = value;
                OnPropertyChanged("Name");
                ChangesPresent = true;
            }
        }

        public string Address {
            get { return _address; }
            set {
                if (value == _address)
                    return;
                _address = value;
                OnPropertyChanged("Address");
                ChangesPresent = true;
            }
        }

        public string City {
            get { return _city; }
            set {
                if (value == _city)
                    return;
                _city = value;
                OnPropertyChanged("City");
                ChangesPresent = true;
            }
        }

        public string State {
            get { return _state; }
            set {
                if (value == _state)
                    return;
                _state = value;
                OnPropertyChanged("State");
                ChangesPresent = true;
            }
        }

        public string ZIP {
            get { return _zip; }
            set {
                if (value == _zip)
                    return;
                _zip = value;
                OnPropertyChanged("ZIP");
                ChangesPresent = true;
            }
        }

        public string Phone {
            get { return _phone; }
            set {
                if (value == _phone)
                    return;
                _phone = value;
                OnPropertyChanged("Phone");
                ChangesPresent = true;
            }
        }

        public string PointOfContact {
            get { return _pointOfContact; }
            set {
                if (value == _pointOfContact)
                    return;
                _pointOfContact = value;
                OnPropertyChanged("PointOfContact");
                ChangesPresent = true;
            }
        }

        public string Email {
            get { return _email; }
            set {
                if (value == _email)
                    return;
                _email = value;
                OnPropertyChanged("Email");
                ChangesPresent = true;
            }
        }

        private bool _changesPresent;
        /// <summary>
        /// Every field setter sets this to true. It is never reset in this class, so subclasses
        /// clear it after loading their initial values.
        /// </summary>
        public bool ChangesPresent {
            get { return _changesPresent; }
            set {
                if (value.Equals(_changesPresent))
                    return;
                _changesPresent = value;
                OnPropertyChanged("ChangesPresent");
            }
        }

        public EditContactInfo(SystemManagerViewModel workspace) : base(workspace) { }

        private DelegateCommand _saveChangesCommand;

        public DelegateCommand SaveChangesCommand {
            // Built on first use and then cached, so bindings and Save share one command instance
            // tied to the subclass's CanSave and SaveChangesExecute.
            get { return _saveChangesCommand ?? (_saveChangesCommand = new DelegateCommand(SaveChangesExecute, CanSave)); }
        }

        /// <summary>
        /// Returns whether the command was allowed to run, not whether the save succeeded. If
        /// SaveChangesExecute rejects the input or catches a failure, Save still returns true.
        /// </summary>
        public override bool Save() {
            if (SaveChangesCommand.CanExecute(null)) {
                SaveChangesCommand.Execute(null);
                return true;
            }
            return false;
        }

        protected abstract bool CanSave(object obj);
        protected abstract void SaveChangesExecute(object obj);
    }
}
