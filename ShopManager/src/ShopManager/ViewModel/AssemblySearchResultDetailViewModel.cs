using System;
using System.Collections.Generic;
using System.Linq;
using ALRATRA;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Common.ViewModels.Edit;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using ShopManager.ViewModel.Search;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// The details of an assembly picked in the assembly search: the assembly with its mounted
    /// components, its inspection, mount and audit history. Registering, unregistering and the
    /// association requests are raised to the search screen, which talks to the Railinc services.
    /// The assembly is edited, its subcomponents demounted and the components of its association
    /// picked here.
    /// </summary>
    public class AssemblySearchResultDetailViewModel : SearchResultDetailViewModel
    {
        private AssemblyViewModel _assembly;
        private AssemblyInspectionHistoryViewModel _inspectionHistory;
        private AssemblyMountHistoryViewModel _mountHistory;
        private AuditHistoryViewModel _auditHistory;
        private DelegateCommand _registerCommand;
        private DelegateCommand _unRegisterCommand;
        private DelegateCommand _submitAssociationCommand;
        private DelegateCommand _nullifyAssociationCommand;
        private DelegateCommand _nextAssemblyCommand;
        private DelegateCommand _editCommand;
        private DelegateCommand _demountCommand;
        private DelegateCommand _associateCommand;

        public AssemblyViewModel Assembly
        {
            get { return _assembly; }
            private set
            {
                _assembly = value;
                OnPropertyChanged();
            }
        }

        public AssemblyInspectionHistoryViewModel InspectionHistory
        {
            get { return _inspectionHistory; }
            private set
            {
                _inspectionHistory = value;
                OnPropertyChanged();
            }
        }

        public AssemblyMountHistoryViewModel MountHistory
        {
            get { return _mountHistory; }
            private set
            {
                _mountHistory = value;
                OnPropertyChanged();
            }
        }

        public AuditHistoryViewModel AuditHistory
        {
            get { return _auditHistory; }
            private set
            {
                _auditHistory = value;
                OnPropertyChanged();
            }
        }

        public event EventHandler AdvanceToNextAssembly;

        public event EventHandler<AssemblyViewModel> RegisterSelectedAssembly;

        public event EventHandler<AssemblyViewModel> UnRegisterSelectedAssembly;

        public event EventHandler<AssemblyViewModel> SubmitAssociation;

        public event EventHandler<AssemblyViewModel> NullifyAssociation;

        /// <summary>
        /// Loads the assembly of Key (a Guid) and rebuilds its history tabs.
        /// </summary>
        public override void Refresh()
        {
            try
            {
                Messenger.Send(new ShowWaitCursorMessage(true));
                Assembly = Key is Guid id ? ServiceLocator.Instance.GetService<IAssemblyService>().Find(id) : null;
                if (Assembly?.Id == null)
                {
                    return;
                }
                // The tab shown stays selected in the rebuilt histories, as in the component's
                // details; a history loads while its tab is selected.
                InspectionHistory = new AssemblyInspectionHistoryViewModel(Assembly) { IsSelected = InspectionHistory?.IsSelected ?? false };
                MountHistory = new AssemblyMountHistoryViewModel(Assembly.Id.Value) { IsSelected = MountHistory?.IsSelected ?? false };
                var objects = new Dictionary<Guid, string> { { Assembly.Id.Value, Assembly.ComponentType } };
                foreach (var component in Assembly.SubComponents.Where(c => c.Id.HasValue && !objects.ContainsKey(c.Id.Value)))
                {
                    objects.Add(component.Id.Value, component.ComponentType);
                }
                AuditHistory = new AuditHistoryViewModel(objects) { IsSelected = AuditHistory?.IsSelected ?? false };
            }
            finally
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
                RefreshCommands();
            }
        }

        /// <summary>
        /// Re-evaluates the commands, e.g. after the assembly's registration changed.
        /// </summary>
        public void RefreshCommands()
        {
            RegisterCommand.RaiseCanExecuteChanged();
            UnRegisterCommand.RaiseCanExecuteChanged();
            SubmitAssociationCommand.RaiseCanExecuteChanged();
            NullifyAssociationCommand.RaiseCanExecuteChanged();
            EditCommand.RaiseCanExecuteChanged();
        }

        private bool CanRegister(object obj) => Assembly != null && CurrentUser.HasPermission(Permission.COMPONENT_REGISTRATION);

        public DelegateCommand RegisterCommand => _registerCommand ?? (_registerCommand = new DelegateCommand(
            o => RegisterSelectedAssembly?.Invoke(this, Assembly), CanRegister));

        public DelegateCommand UnRegisterCommand => _unRegisterCommand ?? (_unRegisterCommand = new DelegateCommand(
            o => UnRegisterSelectedAssembly?.Invoke(this, Assembly), CanRegister));

        public DelegateCommand SubmitAssociationCommand => _submitAssociationCommand ?? (_submitAssociationCommand = new DelegateCommand(
            o => SubmitAssociation?.Invoke(this, Assembly), o => Assembly?.Association != null));

        public DelegateCommand NullifyAssociationCommand => _nullifyAssociationCommand ?? (_nullifyAssociationCommand = new DelegateCommand(
            o => NullifyAssociation?.Invoke(this, Assembly), o => Assembly?.Association != null));

        public DelegateCommand NextAssemblyCommand => _nextAssemblyCommand ?? (_nextAssemblyCommand = new DelegateCommand(
            o => AdvanceToNextAssembly?.Invoke(this, EventArgs.Empty)));

        /// <summary>
        /// Edits the assembly and its subcomponents (EditAssemblyDialog); the results and details
        /// are read again afterwards, as a cancelled edit leaves its changes in the assembly.
        /// </summary>
        public DelegateCommand EditCommand => _editCommand ?? (_editCommand = new DelegateCommand(o =>
        {
            ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new EditAssemblyViewModel(Assembly), false);
            OnSearchResultsRefreshRequired(Key as Guid?);
        }, o => Assembly != null && CurrentUser.HasPermission(Permission.SE_WRITE)));

        /// <summary>
        /// Demounts the mounted subcomponent given (a stored one) with what the operator enters in
        /// DemountDialog.
        /// </summary>
        public DelegateCommand DemountCommand => _demountCommand ?? (_demountCommand = new DelegateCommand(o =>
        {
            if (!(o is MountedComponentViewModel { Id: { } } component)) return;
            var dialog = new DemountDialogViewModel();
            if (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(dialog, false) == true)
                Demount(component, dialog);
        }, o => CurrentUser.HasPermission(Permission.DemountComponent)));

        /// <summary>
        /// Picks the component associated at the position of the subcomponent given
        /// (AssociationSearchDialog) by its CID or WIP id.
        /// </summary>
        public DelegateCommand AssociateCommand => _associateCommand ?? (_associateCommand = new DelegateCommand(o =>
        {
            if (!(o is ComponentViewModel subcomponent)) return;
            var search = new AssociationSearchViewModel(new List<SearchContext> { new CidSearchContext { Name = "CID" }, new WipIdSearchContext { Name = "WIP ID" } }, subcomponent);
            if (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(search, false) == true)
                Associate(subcomponent, search.SelectedComponent);
        }));

        private void Demount(MountedComponentViewModel component, DemountDialogViewModel dialog)
        {
            // The record the assembly service's demount writes; it ends the component's mount.
            component.DemountData = new DemountData
            {
                AarShopCode = MachineSettings.AARShopCode,
                MachineNumber = MachineSettings.MachineNumber,
                Operator = dialog.Operator,
                Timestamp = dialog.DemountDate,
                Disposition = dialog.Disposition,
                Comment = dialog.Comment,
                Position = (short)component.ComponentIndex
            };
            ServiceLocator.Instance.GetService<IAssemblyService>().Demount(component);
            OnSearchResultsRefreshRequired(Key as Guid?);
        }

        /// <summary>
        /// The picked component becomes the association's line item at the subcomponent's
        /// association position, in place of the one there; the association, new if the assembly
        /// has none, is saved and can then be submitted.
        /// </summary>
        private void Associate(ComponentViewModel subcomponent, ComponentViewModel associated)
        {
            var service = ServiceLocator.Instance.GetService<IAssemblyService>();
            var location = service.GetAssociationPosition(subcomponent);
            var association = Assembly.Association ?? (Assembly.Association = new AssociationViewModel { ComponentId = Assembly.Id.Value, Status = BRIRAVIK.Data.AssociationStatus.NotSubmitted, StartDate = DateTimeOffset.Now });
            foreach (var item in association.LineItems.OfType<ComponentLineItem>().Where(i => i.Location == location).ToList())
                association.LineItems.Remove(item);
            association.LineItems.Add(new ComponentLineItem { ItemId = associated.Id.Value, ComponentType = associated.ComponentType, Cid = associated.Cid, Location = location });
            service.SaveAssociation(association);
            RefreshCommands();
        }
    }
}
