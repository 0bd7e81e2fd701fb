using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels.Edit
{
    /// <summary>
    /// Edits the values of a machine inspection (EditMachineInspectionDialog). The dialog's Save
    /// button closes it with true and saves the inspection; it is offered while no element breaks
    /// its requirement or validation.
    /// </summary>
    public class EditMachineInspectionViewModel : ViewModelBase
    {
        private DelegateCommand _saveCommand;

        public EditMachineInspectionViewModel(MachineInspectionViewModel inspection)
        {
            Inspection = inspection;
            inspection.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(InspectionViewModel.HasErrors)) SaveCommand.RaiseCanExecuteChanged();
            };
        }

        public MachineInspectionViewModel Inspection { get; }

        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(
            o => CloseableViewModel.TryRun(() => ServiceLocator.Instance.GetService<IMachineInspectionService>().SaveInspection(Inspection), ResourceStrings.SaveFailed),
            o => !Inspection.HasErrors));
    }
}
