/*
 * Lists the shipping carriers of one shop code and lets permitted users add, edit or delete them.
 * Add and Edit open an EditShippingCarrier document in the workspace and subscribe to its
 * DocumentClosed event, so the list reloads from IShipmentService after a successful save. Delete
 * calls the service directly and then reloads. EditShippingCarrier marks itself changed through
 * its property setters, which enables its save command, and validates the name before saving.
 * SearchType is a plain holder of a display name, a service type and a query type.
 */
using SystemManager;
using System;
using System.Collections.Generic;
using System.Linq;
using ALRATRA.Logging;
using BRIRAVIK.Security;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;
using DocumentViewModel = SystemManager.DocumentViewModel;

namespace ShopManager.ViewModel
{
    public class ManageShippingCarriersViewModel : ToolViewModel
    {
        /// <summary>
        /// The current selection; its setter re-evaluates the edit and delete commands, which need
        /// a non-null selection.
        /// </summary>
        private ShippingCarrier _selectedCarrier;

        private DelegateCommand _addCarrierCommand;
        private DelegateCommand _editCarrierCommand;
        private DelegateCommand _deleteCarrierCommand;

        /// <summary>
        /// Fixed at construction; it picks which carriers are loaded and is the shop code given to
        /// new carriers.
        /// </summary>
        private string _aarShopCode;
        private List<ShippingCarrier> _carriers;

        public ManageShippingCarriersViewModel(SystemManagerViewModel workspace, string aarShopCode) : base(workspace)
        {
            _aarShopCode = aarShopCode;

            RefreshCarriers();
            // With no carriers this is null, and the Equals check in the setter returns before any
            // command is touched.
            SelectedCarrier = Carriers.FirstOrDefault();
        }

        public List<ShippingCarrier> Carriers
        {
            get => _carriers;
            set
            {
                // Equals compares list references, and RefreshCarriers builds a new list with
                // ToList each time, so every reload raises PropertyChanged.
                if (Equals(value, _carriers)) return;
                _carriers = value;
                OnPropertyChanged();
            }
        }

        public ShippingCarrier SelectedCarrier
        {
            get => _selectedCarrier;
            set
            {
                if (Equals(value, _selectedCarrier)) return;
                _selectedCarrier = value;
                OnPropertyChanged();

                // Edit and delete are enabled only with a selection, so they must be re-queried
                // whenever it changes.
                DeleteCarrierCommand.RaiseCanExecuteChanged();
                EditCarrierCommand.RaiseCanExecuteChanged();
            }
        }

        public void RefreshCarriers()
        {
            var shipmentService = ServiceLocator.Instance.GetService<IShipmentService>();

            Carriers = shipmentService.GetShippingCarriers(_aarShopCode).OrderBy(c => c.Name).ToList();
        }

        /// <summary>
        /// Created on first access and reused, so its CanExecute state can be refreshed later.
        /// </summary>
        public DelegateCommand AddCarrierCommand => _addCarrierCommand ?? (_addCarrierCommand = new DelegateCommand(AddCarrierExecute, CanAddCarrier));

        private bool CanAddCarrier(object obj)
        {
            return CurrentUser.HasPermission(Permission.CanManageConfiguration);
        }

        private void AddCarrierExecute(object obj)
        {
            // A null id and name mark a new carrier, so the editor's title becomes "New Carrier";
            // the method starts as Shipment.
            var viewModel = new EditShippingCarrier(null, null, ShippingMethod.Shipment, _aarShopCode, _workspace);

            _workspace.Documents.Add(viewModel);
            _workspace.ActiveDocument = viewModel;

            // Reloads the list when the editor signals it has saved.
            viewModel.DocumentClosed += DocumentClosed;
        }

        public DelegateCommand EditCarrierCommand => _editCarrierCommand ?? (_editCarrierCommand = new DelegateCommand(EditCarrierExecute, CanEditCarrier));

        private bool CanEditCarrier(object obj)
        {
            if (!CurrentUser.HasPermission(Permission.CanManageConfiguration)) return false;

            return SelectedCarrier != null;
        }

        private void EditCarrierExecute(object obj)
        {
            // Passes copies of the selected carrier's values, so edits stay inside the editor
            // until a save and reload.
            var viewModel = new EditShippingCarrier(SelectedCarrier.Id, SelectedCarrier.Name, SelectedCarrier.Method, SelectedCarrier.AarShopCode, _workspace);

            _workspace.Documents.Add(viewModel);
            _workspace.ActiveDocument = viewModel;

            viewModel.DocumentClosed += DocumentClosed;
        }

        /// <summary>
        /// Sender and flag are ignored; any signal reloads from the service.
        /// </summary>
        private void DocumentClosed(object sender, bool e)
        {
            RefreshCarriers();
        }

        public DelegateCommand DeleteCarrierCommand => _deleteCarrierCommand ?? (_deleteCarrierCommand = new DelegateCommand(DeleteCarrierExecute, CanDeleteCarrier));

        private bool CanDeleteCarrier(object obj)
        {
            if (!CurrentUser.HasPermission(Permission.CanManageConfiguration)) return false;

            return SelectedCarrier != null;
        }

        private void DeleteCarrierExecute(object obj)
        {
            // If the delete throws, RefreshCarriers is skipped and the list stays as it was.
            try
            {
                ServiceLocator.Instance.GetService<IShipmentService>()
                    .DeleteShippingCarrier(SelectedCarrier.Id.GetValueOrDefault());
                RefreshCarriers();
            }
            catch (Exception ex)
            {
                // The message combines the resource text, formatted with the carrier name, with
                // the exception text on a new line.
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
                    string.Format(ResourceStrings.FailedToDeleteShippingCarrier, SelectedCarrier?.Name) +
                    "\n" + ex.Message, ResourceStrings.DeleteFailed, MessageDialogIcon.Error);
            }
        }

        public override void Refresh()
        {
            RefreshCarriers();
        }
    }

    /// <summary>
    /// Edits one carrier as a workspace document. Setters set HasChanged, which enables
    /// SaveChangesCommand, and a successful save clears the flag and raises DocumentClosed.
    /// </summary>
    public class EditShippingCarrier : DocumentViewModel
    {
        private string _name;

        private ShippingMethod _method;

        private DelegateCommand _saveChangesCommand;

        public Guid? Id { get; set; }

        public string Name
        {
            get => _name;
            set
            {
                if (value == _name) return;
                _name = value;
                // Setting HasChanged and re-querying the command here is what enables saving after
                // any edit.
                HasChanged = true;
                SaveChangesCommand.RaiseCanExecuteChanged();
                OnPropertyChanged();
            }
        }

        public ShippingMethod Method
        {
            get => _method;
            set
            {
                if (value == _method) return;
                _method = value;
                HasChanged = true;
                SaveChangesCommand.RaiseCanExecuteChanged();
                OnPropertyChanged();
            }
        }

        public string AarShopCode { get; set; }

        public EditShippingCarrier(Guid? id, string name, ShippingMethod method, string aarShopCode,
            SystemManagerViewModel workspace) : base(workspace)
        {
            Id = id;
            Name = name;
            Method = method;
            AarShopCode = aarShopCode;
            Title = Name ?? "New Carrier";
            HasChanged = false;
        }

        public DelegateCommand SaveChangesCommand => _saveChangesCommand ?? (_saveChangesCommand = new DelegateCommand(SaveChangesExecute, CanSaveChanges));

        private bool CanSaveChanges(object obj)
        {
            return HasChanged;
        }

        private void SaveChangesExecute(object obj)
        {
            // Null or empty names are rejected before the service is called.
            if (string.IsNullOrEmpty(Name))
            {
                ServiceLocator.Instance.GetService<IDialogService>()
                   .ShowMessageBox("Name is required.", "Failed to save");
                return;
            }

            var shipmentService = ServiceLocator.Instance.GetService<IShipmentService>();

            // Runs only for carriers without an Id and matches names ignoring case, so "north"
            // clashes with an existing "NORTH".
            if (!Id.HasValue && shipmentService.GetShippingCarriers(AarShopCode).Any(c => c.Name.Equals(Name, StringComparison.InvariantCultureIgnoreCase)))
            {
                ServiceLocator.Instance.GetService<IDialogService>()
                   .ShowMessageBox("A carrier with this name already exists.  Please change the name and try again","Failed to save");
                return;
            }

            try
            {
                var carrier = new ShippingCarrier { AarShopCode = AarShopCode, Id = Id, Name = Name, Method = Method };
                shipmentService.SaveShippingCarrier(carrier);
                // Copies the Id back from the saved object, so if the service assigned one, later
                // saves are treated as existing and skip the duplicate-name check.
                Id = carrier.Id;
                Title = carrier.Name;
                HasChanged = false;

                // The true flag is passed to listeners such as the carrier list, which reloads in
                // response.
                DocumentClosed?.Invoke(this, true);
            }
            catch (Exception ex)
            {
                // HasChanged stays true on failure, so the save command remains enabled for
                // another attempt.
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>()
                    .ShowMessageBox("Could not save carrier " + Name + ".  See log file for more information.",
                        "Failed to save");
            }
        }

        /// <summary>
        /// Returns whether the save command ran, not whether it stored anything; it returns false
        /// only when nothing has changed.
        /// </summary>
        public override bool Save()
        {
            if (SaveChangesCommand.CanExecute(null))
            {
                SaveChangesCommand.Execute(null);
                return true;
            }

            return false;
        }
    }

    public class SearchType
    {
        public string DisplayName { get; set; }

        public Type SearchServiceType { get; set; }

        public QueryType QueryType { get; set; }
    }

}
