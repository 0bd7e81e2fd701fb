using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace SystemManager
{
    /// <summary>
    /// Tool pane that lists the component types and opens a setup document for the one chosen.
    /// </summary>
    public class ManageComponentTypesViewModel : ToolViewModel
    {
        private List<ComponentTypeViewModel> _componentTypes;
        private DelegateCommand _manageComponentTypeCommand;

        public ManageComponentTypesViewModel(SystemManagerViewModel workspace) : base(workspace)
        {
            Refresh();
        }

        public List<ComponentTypeViewModel> ComponentTypes
        {
            get { return _componentTypes; }
            set
            {
                _componentTypes = value;
                OnPropertyChanged("ComponentTypes");
            }
        }

        /// <summary>
        /// Opens the setup document of the type passed, or shows the one already open for it.
        /// </summary>
        public DelegateCommand ManageComponentTypeCommand => _manageComponentTypeCommand ?? (_manageComponentTypeCommand = new DelegateCommand(
            o =>
            {
                if (o is ComponentTypeViewModel type)
                    _workspace.Open(_workspace.Documents.OfType<ComponentTypeSetupViewModel>().FirstOrDefault(d => d.ComponentType.Name == type.Name)
                                    ?? new ComponentTypeSetupViewModel(type, _workspace));
            }));

        public override void Refresh()
        {
            ComponentTypes = ServiceLocator.Instance.GetService<IComponentService>().GetComponentTypes().ToList();
        }
    }
}
