/*
 * Shows the inspection history of one assembly and lets the user add a new inspection or edit an
 * old one, each in a dialog. The history is reloaded in the constructor, whenever IsSelected
 * changes, and after each dialog closes. Both commands work on the shared _assembly. After a
 * dialog they may change its disposition, or a sub-component's, and save it through
 * IAssemblyService. A new inspection uses SelectedInspection, which starts as the first definition
 * available for the assembly's component type.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;
using BRIRAVIK.Common.ViewModels.Edit;
using BRIRAVIK.Security;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using ALRATRA;

namespace ShopManager.ViewModel.Search
{
    /// <summary>
    /// Bound view model for the assembly inspection history. PropertyChanged is raised by the
    /// property setters below.
    /// </summary>
    public class AssemblyInspectionHistoryViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Replaced wholesale on each refresh rather than changed in place, so the binding sees a
        /// new collection every time.
        /// </summary>
        private ObservableCollection<HistoryInspection> _previousInspections;
        private DelegateCommand _editInspectionCommand;
        private DelegateCommand _addInspectionCommand;


        /// <summary>
        /// Runs with the assembly it is given. With no definitions for the component type,
        /// SelectedInspection stays null, which keeps the Add command disabled. History is loaded
        /// right away, whatever IsSelected is.
        /// </summary>
        public AssemblyInspectionHistoryViewModel([NotNull] AssemblyViewModel assembly)
        {
            _assembly = assembly;
            AvailableInspections = ServiceLocator.Instance.GetService<IAssemblyInspectionService>().GetInspectionDefinitionsByComponentType(assembly.ComponentType);
            SelectedInspection = AvailableInspections.FirstOrDefault();
            RefreshPreviousInspections();
        }

        private AssemblyViewModel _assembly;

        private bool _isSelected;

        public IEnumerable<InspectionDefinitionViewModel> AvailableInspections { get; set; }


        private InspectionDefinitionViewModel selectedInspection;
        public InspectionDefinitionViewModel SelectedInspection
        {
            get => selectedInspection;
            set
            {
                // Setting the same value again raises no notification.
                if (value == selectedInspection)
                {
                    return;
                }
                selectedInspection = value;
                OnPropertyChanged(nameof(SelectedInspection));
            }
        }

        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (value == _isSelected)
                {
                    return;
                }
                _isSelected = value;
                OnPropertyChanged(nameof(IsSelected));
                // Reloads on both selection and deselection.
                RefreshPreviousInspections();
            }
        }

        public ObservableCollection<HistoryInspection> PreviousInspections
        {
            get => _previousInspections;
            set
            {
                // ObservableCollection compares by reference, so each refresh, which builds a new
                // collection, always raises the notification.
                if (Equals(value, _previousInspections))
                {
                    return;
                }
                _previousInspections = value;
                OnPropertyChanged(nameof(PreviousInspections));
            }
        }



        private void RefreshPreviousInspections()
        {
            Stopwatch sw1 = Stopwatch.StartNew();

            var assemblyService = ServiceLocator.Instance.GetService<IAssemblyService>();

            // An assembly without an Id sends the default value of its type to the service. Rows
            // are sorted by Timestamp, oldest first.
            PreviousInspections = new ObservableCollection<HistoryInspection>(
                assemblyService.GetInspections(_assembly.Id.GetValueOrDefault())
                .OrderBy(i => i.Timestamp));
            
        }

        public DelegateCommand AddInspectionCommand
        {
            // Created on first access and cached.
            get { return _addInspectionCommand ?? (_addInspectionCommand = new DelegateCommand(AddInspectionCommandExecute, AddInspectionCommandCanExecute)); }
        }

        private bool AddInspectionCommandCanExecute(object obj)
        {
            // Needs the permission and a chosen definition.
            return CurrentUser.HasPermission(Permission.AddInspectionHistory) && SelectedInspection != null;
        }

        private void AddInspectionCommandExecute(object obj)
        {
            var dialogService = ServiceLocator.Instance.GetService<IDialogService>();
            // A selected definition that is not an AssemblyInspectionDefinitionViewModel is passed
            // as null.
            var inspection = new AssemblyInspectionViewModel(MachineSettings.AARShopCode, MachineSettings.MachineNumber, CurrentUser.Username, SelectedInspection as AssemblyInspectionDefinitionViewModel, _assembly);
            EditAssemblyInspectionViewModel vm = new EditAssemblyInspectionViewModel(inspection, _assembly);
            // Status is read afterwards from the same inspection instance given to the dialog, so
            // what the dialog set on it decides what follows. Only a status above zero leads to a
            // save; any other status just reloads the list.
            dialogService.ShowDialog(vm);

            // Fix status
            if ((inspection.Status > 0) && (_assembly != null))
            { 
                // RescrapNotOk sets Disposition to -1 and a scrap value. Ok restores
                // PreviousDisposition, or 1 when it is 0 (so 0 gives 1, 3 stays 3). Any other
                // positive status saves the assembly unchanged.
                if (inspection.Status == InspectionStatus.RescrapNotOk)
                {
                    // Set assembly status
                    _assembly.Disposition = -1;
                    // Scrap
                    var scrapElement = inspection.Elements.OfType<InspectionElementViewModel>().FirstOrDefault(e => e.IsStatusElement && e.Value == "2");
                    // Takes the ScrapCode of the first status element whose Value is "2", or -1
                    // when there is none.
                    _assembly.ComponentScrapValue = scrapElement?.ScrapCode ?? -1;
                }
                else if (inspection.Status == InspectionStatus.Ok)
                {
                    // Set assembly status
                    _assembly.Disposition = _assembly.PreviousDisposition == 0 ? (short)1 : _assembly.PreviousDisposition;
                }

                // Update table
                ServiceLocator.Instance.GetService<IAssemblyService>().Save(_assembly);
            }

            // Refresh
            RefreshPreviousInspections();
        }

        public DelegateCommand EditInspectionCommand
        {
            // Created on first access and cached.
            get { return _editInspectionCommand ?? (_editInspectionCommand = new DelegateCommand(EditInspectionCommandExecute, EditInspectionCommandCanExecute)); }
        }

        private bool EditInspectionCommandCanExecute(object obj)
        {
            // Unlike Add, it needs no selected definition, only the permission.
            return CurrentUser.HasPermission(Permission.AddInspectionHistory);
        }

        private void EditInspectionCommandExecute(object obj)
        {
            // The command parameter must be the clicked history row; anything else does nothing.
            if (!(obj is HistoryInspection))
            {
                return;
            }
            var dialogService = ServiceLocator.Instance.GetService<IDialogService>();

            // The full inspection is fetched again by the row's Id through the component service,
            // not taken from the list.
            var inspection = ServiceLocator.Instance.GetService<IComponentService>().FindComponentInspection((obj as HistoryInspection).Id);
            EditComponentInspectionViewModel vm = new EditComponentInspectionViewModel(inspection);
            dialogService.ShowDialog(vm);

            // Fix status
            if ((inspection.Status > 0) && (_assembly != null))
            { 
                // Only the inspected sub-component gets the new status (the reloaded inspection
                // carries its id, not the component); with no match nothing is saved, though the
                // list still reloads.
                var component = _assembly.SubComponents.FirstOrDefault(s => s.Id == inspection.ComponentId);
                if (component != null)
                { 
                    // Same status handling as in the add path, applied to the matched
                    // sub-component.
                    if (inspection.Status == InspectionStatus.RescrapNotOk)
                    {
                        // Set component status
                        component.Disposition = -1;
                        // Scrap
                        var scrapElement = inspection.Elements.FirstOrDefault(e => (e as InspectionElementViewModel).IsStatusElement && e.Value == "2") as InspectionElementViewModel;
                        component.ComponentScrapValue = scrapElement?.ScrapCode ?? -1;
                    }
                    else if (inspection.Status == InspectionStatus.Ok)
                    {
                        // Set component status
                        component.Disposition = component.PreviousDisposition == 0 ? (short)1 : component.PreviousDisposition;
                    }

                    // Update table
                    ServiceLocator.Instance.GetService<IAssemblyService>().Save(_assembly);
                }
            }

            // Refresh
            RefreshPreviousInspections();
        }
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }


        #endregion
    }
}
