using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.ViewModels.Edit
{
    /// <summary>
    /// Edits the elements of a component in place (EditComponentDialog) and saves it; the save is
    /// offered while no element breaks its requirement or validation. A cancelled edit leaves the
    /// changed values in the component for the caller to reload.
    /// </summary>
    public class EditComponentViewModel : CloseableViewModel
    {
        private DelegateCommand _saveCommand;

        public EditComponentViewModel(ComponentViewModel component)
        {
            Component = component;
            component.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(ComponentViewModel.HasErrors)) SaveCommand.RaiseCanExecuteChanged();
            };
        }

        public ComponentViewModel Component { get; }

        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(o => CloseAfter(Save, ResourceStrings.SaveFailed), o => !Component.HasErrors));

        protected virtual void Save()
        {
            ServiceLocator.Instance.GetService<IComponentService>().Save(Component);
        }
    }
}
