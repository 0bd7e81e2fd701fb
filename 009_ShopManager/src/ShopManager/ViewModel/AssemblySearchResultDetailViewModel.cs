using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using ShopManager.ViewModel.Search;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// The details of an assembly picked in the assembly search: the assembly with its mounted
    /// components, its inspection, mount and audit history. Registering, unregistering and the
    /// association requests are raised to the search screen, which talks to the Railinc services.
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
    }
}
