using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Common.ExpressionEditor;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;
using ShopManager.AssemblyBuilder.ViewModels;

namespace SystemManager
{
    /// <summary>
    /// Document for one component type (EditComponentTypeView): its elements, as a tree and one by
    /// one in EditElementView, its assembly configurations and its chart settings. Save writes the
    /// type and every element that was opened in the element editor.
    /// </summary>
    public class ComponentTypeSetupViewModel : DocumentViewModel
    {
        private readonly HashSet<ComponentElementDescriptionViewModel> _edited = new HashSet<ComponentElementDescriptionViewModel>();
        private ComponentElementDescriptionViewModel _selectedElement;
        private DelegateCommand _removeElementCommand;
        private DelegateCommand _editExpressionCommand;
        private DelegateCommand _editLookupsCommand;
        private DelegateCommand _openConfigurationCommand;
        private DelegateCommand _chartSettingsCommand;

        public ComponentTypeSetupViewModel(ComponentTypeViewModel componentType, SystemManagerViewModel workspace) : base(workspace)
        {
            Title = componentType.Name;
            ComponentType = componentType;
            LoadElements();
            LoadConfigurations();
        }

        public ComponentTypeViewModel ComponentType { get; }

        public List<ComponentElementDescriptionViewModel> Elements { get; private set; }

        /// <summary>
        /// The tree of TreeView_Elements: the type, holding its elements.
        /// </summary>
        public ComponentTypeElementsViewModel[] Tree { get; private set; }

        public List<AssemblyConfiguration> Configurations { get; private set; }

        /// <summary>
        /// The element shown in EditElementView; each one shown is saved with the document.
        /// </summary>
        public ComponentElementDescriptionViewModel SelectedElement
        {
            get { return _selectedElement; }
            set
            {
                _selectedElement = value;
                if (value != null) _edited.Add(value);
                OnPropertyChanged("SelectedElement");
            }
        }

        /// <summary>
        /// Deletes the element passed through the run-rate pane's RemoveElementCommand (which keeps
        /// an element in use), then lists the elements again.
        /// </summary>
        public DelegateCommand RemoveElementCommand => _removeElementCommand ?? (_removeElementCommand = new DelegateCommand(
            o =>
            {
                if (o == null) return;
                _workspace.SettingsViewModel.ManageRunRatesViewModel.RemoveElementCommand.Execute(o);
                LoadElements();
            },
            _workspace.SettingsViewModel.ManageRunRatesViewModel.RemoveElementCommand.CanExecute));

        /// <summary>
        /// Edits a rule of the selected element in the expression editor: its "Condition" (the
        /// parameter's default), "Hidden" or "Requirement".
        /// </summary>
        public DelegateCommand EditExpressionCommand => _editExpressionCommand ?? (_editExpressionCommand = new DelegateCommand(o =>
        {
            var element = SelectedElement;
            if (element == null) return;
            var editor = new ExpressionEditorViewModel(new ComponentViewModel(CurrentUser.AARShopCode, 0, ComponentType.Name, 1),
                (string)o == "Hidden" ? element.Hidden?.Expression : (string)o == "Requirement" ? element.Requirement?.Condition : element.Condition?.Expression);
            // Passed as object: the editor closes its own window.
            if (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog((object)editor) != true) return;
            if ((string)o == "Hidden") element.Hidden.Expression = editor.BuildExpression;
            else if ((string)o == "Requirement") element.Requirement.Condition = editor.BuildExpression;
            else element.Condition.Expression = editor.BuildExpression;
            // Shown again, so that the element view reads the new rule.
            SelectedElement = null;
            SelectedElement = element;
        }));

        /// <summary>
        /// Opens the lookups of the element passed; they are saved with the element.
        /// </summary>
        public DelegateCommand EditLookupsCommand => _editLookupsCommand ?? (_editLookupsCommand = new DelegateCommand(
            o => { if (o is ElementDescriptionViewModel element) ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new ManageLookupViewModel(element)); }));

        /// <summary>
        /// Opens the assembly builder for the configuration passed, then lists the configurations
        /// again, so a cancelled edit is not kept.
        /// </summary>
        public DelegateCommand OpenConfigurationCommand => _openConfigurationCommand ?? (_openConfigurationCommand = new DelegateCommand(
            o =>
            {
                if (!(o is AssemblyConfiguration configuration)) return;
                ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new AssemblyBuilderSetupViewModel(configuration));
                LoadConfigurations();
            }));

        /// <summary>
        /// Opens the chart settings of the type for all stations.
        /// </summary>
        public DelegateCommand ChartSettingsCommand => _chartSettingsCommand ?? (_chartSettingsCommand = new DelegateCommand(
            o => ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new ShopManager.ChartSettingsViewModel(true, ComponentType))));

        public override bool Save()
        {
            try
            {
                ServiceLocator.Instance.GetService<IComponentService>().SaveComponentType(ComponentType, ComponentType.ImageId);
                foreach (var element in _edited)
                {
                    ServiceLocator.Instance.GetService<IElementDescriptionService>().SaveEditableElementDescription(element, false, element.AarShopCode);
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, ResourceStrings.SaveFailed, MessageDialogIcon.Error);
                return false;
            }
            LoadElements();
            return true;
        }

        /// <summary>
        /// Lists the type's elements of the user's shop; only those still listed stay to be saved.
        /// </summary>
        private void LoadElements()
        {
            Elements = ServiceLocator.Instance.GetService<IElementDescriptionService>()
                .GetEditableComponentElementDescriptions(CurrentUser.AARShopCode, ComponentType.Name)
                .OfType<ComponentElementDescriptionViewModel>().ToList();
            _edited.IntersectWith(Elements);
            Tree = new[]
            {
                new ComponentTypeElementsViewModel
                {
                    ComponentType = ComponentType.Name,
                    IsAssembly = ComponentType.SubComponentTypes.Any(),
                    Elements = new ObservableCollection<ComponentDataField>(Elements.Select(e => new ComponentPropertyViewModel
                    {
                        ElementId = e.ElementId,
                        DisplayName = e.DisplayName,
                        ComponentTypeName = e.ComponentType,
                        RequirementCondition = e.Requirement?.Condition
                    }))
                }
            };
            OnPropertyChanged("Elements");
            OnPropertyChanged("Tree");
        }

        private void LoadConfigurations()
        {
            Configurations = ServiceLocator.Instance.GetService<IAssemblyConfigurationService>().GetAssemblyConfigurations(CurrentUser.AARShopCode, true)
                .Where(c => c.ComponentType == ComponentType.Name).ToList();
            OnPropertyChanged("Configurations");
        }
    }
}
