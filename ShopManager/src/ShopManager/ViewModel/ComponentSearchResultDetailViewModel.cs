/*
 * Shows and edits one component picked from search results. Refresh loads the component for the
 * Guid in Key, then rebuilds the history, inspection, material, attachment, audit and mount
 * panels, keeping each panel's IsSelected flag. It also turns registration on when the
 * registration table can be queried and the component type is listed in settings. Setting
 * Component reloads the inspection definitions for its type and picks the first one, which in turn
 * re-checks AddInspectionCommand. Many commands open a dialog or raise an event and then call
 * Refresh or OnSearchResultsRefreshRequired, so the view shows what is stored. The note commands
 * all go through one shared ManageNotes instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRATRA.Logging;
using ShopManager.Helpers;
using ShopManager.ManageComponentNotes;
using ShopManager.ViewModel.Search;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Common.ViewModels.Edit;
using BRIRAVIK.Common.ViewModels.Search;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Navigation;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using DelegateCommand = BRIRAVIK.Common.DelegateCommand;
using ShipmentSearchViewModel = ShopManager.ViewModel.Search.ShipmentSearchViewModel;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// Key is expected to hold the component's Guid; any other value makes Refresh load no
    /// component.
    /// </summary>
    public class ComponentSearchResultDetailViewModel : SearchResultDetailViewModel
    {

        private DelegateCommand _registerComponentCommand;
        private DelegateCommand _nullifyComponentCommand;
        private DelegateCommand _dontRegisterComponentCommand;
        private DelegateCommand _editCommand;
        private DelegateCommand _splitCommand;
        private DelegateCommand _mergeCommand;
        /// <summary>
        /// Created once in the constructor and shared by the add, edit and remove note commands.
        /// </summary>
        ManageNotes manageNotes;
        MaterialHistoryViewModel _materialHistory;

        /// <summary>
        /// Component stays null until Refresh runs, so the commands that test Component stay
        /// disabled until then.
        /// </summary>
        public ComponentSearchResultDetailViewModel()
        {
            manageNotes = new ManageNotes();
        }

        private AuditHistoryViewModel _auditHistory;
        private BRIRAVIK.Services.ViewModels.MountData _mountData;
        private ComponentViewModel _component;

        private InspectionDefinitionViewModel selectedInspection;

        private BRIRAVIK.Common.DelegateCommand _addInspectionCommand;

        private bool _isRegistrationEnable;

        private DelegateCommand _showRegistrationCommand;

        private DelegateCommand _deleteCommand;

        private InspectionHistoryViewModel _inspectionHistory;

        private DelegateCommand _editInspectionCommand;
        private DelegateCommand _navigateToShipmentCommand;
        private DelegateCommand _removeFromShipmentCommand;
        private bool _hasInspections;
        ManageAttachmentsViewModel _manageAttachment;
        public ManageAttachmentsViewModel ManageAttachment
        {
            get { return _manageAttachment; }
            set
            {
                if (Equals(value, _manageAttachment)) return;
                _manageAttachment = value;
                OnPropertyChanged(nameof(ManageAttachment));
            }
        }

        

        /// <summary>
        /// Derived rather than stored: it is false when the inspection history, its list of
        /// previous inspections, or that list's contents are missing. Because it has no backing
        /// field, the InspectionHistory setter raises its change notice.
        /// </summary>
        public bool HasInspections
        {
            get
            {
                return InspectionHistory?.PreviousInspections?.Any() ?? false;
            }

        }

        

        private DelegateCommand _addNoteCommand;


        private ComponentHistoryViewModel _componentHistory;
        private QueueViewModel _selectedQueue;
        public QueueViewModel SelectedQueue
        {
            get { return _selectedQueue; }
            set
            {
                if (Equals(value, _selectedQueue)) return;
                _selectedQueue = value;
                OnPropertyChanged(nameof(SelectedQueue));
            }
        }

        public ComponentHistoryViewModel ComponentHistory
        {
            get { return _componentHistory; }
            set
            {
                if (Equals(value, _componentHistory)) return;
                _componentHistory = value;
                OnPropertyChanged(nameof(ComponentHistory));
            }
        }

        public InspectionHistoryViewModel InspectionHistory
        {
            get { return _inspectionHistory; }
            set
            {
                if (Equals(value, _inspectionHistory)) return;
                _inspectionHistory = value;
                OnPropertyChanged(nameof(InspectionHistory));
                // HasInspections is computed from InspectionHistory, so bindings to it must be
                // told whenever the history object is replaced.
                OnPropertyChanged(nameof(HasInspections));
            }
        }

        public MaterialHistoryViewModel MaterialHistory
        {
            get { return _materialHistory; }
            set
            {
                if (Equals(value, _materialHistory)) return;
                _materialHistory = value;
                OnPropertyChanged(nameof(MaterialHistory));
            }
        }

        /// <summary>
        /// Reloads everything from the services. Exceptions are logged and not rethrown, so a
        /// failed refresh keeps whatever properties were assigned before the failure.
        /// </summary>
        public override void Refresh()
        {

            try
            {
                // The finally block turns the wait cursor off on every path, including when a
                // service call throws.
                Messenger.Send(new ShowWaitCursorMessage(true));

                // When Key is not a Guid, Component becomes null. The block below is then skipped,
                // and the panel view models keep their previous instances.
                Component = Key is Guid? ServiceLocator.Instance.GetService<IComponentService>().Find((Guid)Key): null;

                // Runs only for a loaded component with an Id, so the Id.Value reads below cannot
                // fail.
                if (Component?.Id.HasValue ?? false)
                {
                    SelectedQueue = BRIRAVIK.Services.ServiceLocator.Instance.GetService<IQueueService>().GetQueueFromComponent(Component.Id.Value);;
                    // A new history object is built on each refresh. Copying IsSelected from the
                    // old one keeps the open tab open; on the first refresh the old one is null,
                    // so the flag is false.
                    ComponentHistory = new ComponentHistoryViewModel(Component.Id.Value)
                    {
                        IsSelected = ComponentHistory?.IsSelected ?? false
                    };

                    // EditAllowed is fixed when this object is built; a permission change is
                    // picked up on the next Refresh.
                    InspectionHistory = new InspectionHistoryViewModel(Component)
                    {
                        IsSelected = InspectionHistory?.IsSelected ?? false,
                        EditAllowed = CurrentUser.HasPermission((BRIRAVIK.Security.Permission.SE_WRITE))
                    };

                    // Set only when the feature is installed; otherwise MaterialHistory keeps its
                    // earlier value, which is null until first set.
                    if (FeatureHelper.MaterialsFeatureInstalled)
                    {
                        MaterialHistory = new MaterialHistoryViewModel(Component);
                    }

                    var notevm = Component.Notes.ToList();

                    // Attachments are keyed by component type and id; GetValueOrDefault never
                    // falls back here because the enclosing check already proved Id has a value.
                    ManageAttachment = new ManageAttachmentsViewModel(Component.ComponentType,Component.Id.GetValueOrDefault(),true)
                    {
                        IsSelected = ManageAttachment?.IsSelected ?? false
                    };

                    // The chart shows the current mount: the component's latest mount or demount
                    // as a part of an assembly (not an inspection of that assembly), when that was a mount.
                    var lastMount = ServiceLocator.Instance.GetService<IComponentService>().GetCompleteHistory(Component.Id)
                        .Where(h => h.ParentId != null && h.TransactionType != "inspected").OrderBy(h => h.Timestamp).LastOrDefault();
                    // Example: the history mounted at t1 and demounted at t2 gives "demounted" as
                    // the last entry, so MountData is null. Mounted at t1 and then inspected at t2
                    // ignores the inspection, so the t1 mount record is loaded.
                    MountData = lastMount?.TransactionType == "mounted" ? ServiceLocator.Instance.GetService<IComponentService>().GetMountData(lastMount.TransactionId) : null;

                    // The audit view takes a map from id to type; here it holds the single entry
                    // for this component.
                    var guids = new Dictionary<Guid, string> { { Component.Id.Value, Component.ComponentType } };

                    AuditHistory = new AuditHistoryViewModel(guids,true)
                    {
                        IsSelected = AuditHistory?.IsSelected ?? false
                    };

                    // Each read of ComponentRegistrationExist opens a context and probes the
                    // table. When the probe fails, IsRegistrationEnable keeps its previous value.
                    if (ComponentRegistrationExist)
                    {
                        // The setting is a comma list whose entries are trimmed and uppercased,
                        // and empty entries are dropped. Example: " ab, Cd ," gives "AB" and "CD",
                        // and the case-insensitive match below then accepts a ComponentType of
                        // "cd". The empty default gives no entries, so registration is off.
                        var componentTypes = Settings.GetString("Registration/ComponenTypes", "")
                            .Split(new[] {',' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(c => c.Trim().ToUpper()).ToList();

                        if (componentTypes.Any(c => string.Equals(c.Trim(),Component.ComponentType,StringComparison.OrdinalIgnoreCase)))
                        {
                            IsRegistrationEnable = true;
                            // The registration commands' CanExecute rules read Component and its
                            // Registration, so they are re-queried after the component has been
                            // reloaded.
                            RegisterComponentCommand.RaiseCanExecuteChanged();
                            ShowRegistrationCommand.RaiseCanExecuteChanged();
                            NullifyComponentCommand.RaiseCanExecuteChanged();
                        }
                        else
                        {
                            IsRegistrationEnable = false;
                        }
                    }

                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            finally
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
            }

        }

        /// <summary>
        /// Replacing the component also replaces its inspection choices. A null component passes a
        /// null type to the inspection service.
        /// </summary>
        public ComponentViewModel Component
        {
            get { return _component; }
            set
            {
                if (Equals(value, _component)) return;
                _component = value;
                OnPropertyChanged(nameof(Component));

                AvailableInspections = ServiceLocator.Instance.GetService<IComponentInspectionService>().GetInspectionDefinitionsByComponentType(_component?.ComponentType);
                // AvailableInspections is an auto-property with no notification of its own, so the
                // notice is raised here.
                OnPropertyChanged(nameof(AvailableInspections));

                // Picks the first definition, or null when there are none. Going through the
                // SelectedInspection setter re-checks AddInspectionCommand.
                SelectedInspection = AvailableInspections.FirstOrDefault();

            }
        }



        /// <summary>
        /// The press record of the component's current mount, which the mounting chart draws; null
        /// while it is not mounted.
        /// </summary>
        public BRIRAVIK.Services.ViewModels.MountData MountData
        {
            get { return _mountData; }
            set
            {
                if (Equals(value, _mountData)) return;
                _mountData = value;
                OnPropertyChanged(nameof(MountData));
            }
        }

        public AuditHistoryViewModel AuditHistory
        {
            get { return _auditHistory; }
            set
            {
                if (Equals(value, _auditHistory)) return;
                _auditHistory = value;
                OnPropertyChanged(nameof(AuditHistory));
            }
        }

        /// <summary>
        /// Filled only by the Component setter, which raises its change notice.
        /// </summary>
        public IEnumerable<InspectionDefinitionViewModel> AvailableInspections { get; set; }

        public InspectionDefinitionViewModel SelectedInspection
        {
            get { return selectedInspection; }
            set
            {
                // A reference comparison; assigning the same definition again does nothing and
                // raises no notice.
                if (value == selectedInspection)
                    return;
                selectedInspection = value;
                OnPropertyChanged(nameof(SelectedInspection));
                // AddInspectionCommand needs a non-null selection, so its enabled state follows
                // this property.
                AddInspectionCommand.RaiseCanExecuteChanged();
            }
        }

        public BRIRAVIK.Common.DelegateCommand AddInspectionCommand
        {
            get
            {
                return _addInspectionCommand ?? (_addInspectionCommand = new BRIRAVIK.Common.DelegateCommand(AddInspectionCommandExecute, AddInspectionCommandCanExecute));
            }
        }

        /// <summary>
        /// Needs SE_WRITE and a chosen inspection definition.
        /// </summary>
        private bool AddInspectionCommandCanExecute(object obj)
        {
            return CurrentUser.HasPermission(Permission.SE_WRITE) && SelectedInspection != null;
        }

        /// <summary>
        /// Builds a new inspection for the chosen definition, lets the user fill it in, and then
        /// applies the result to the component's disposition before reloading.
        /// </summary>
        private void AddInspectionCommandExecute(object obj)
        {
            var dialog = ServiceLocator.Instance.GetService<IDialogService>();

            // The definition is passed with an "as" cast, so a definition of another type arrives
            // as null.
            var inspection = new ComponentInspectionViewModel(ALRATRA.MachineSettings.AARShopCode, ALRATRA.MachineSettings.MachineNumber, CurrentUser.Username, SelectedInspection as ComponentInspectionDefinitionViewModel,
            _component, false);

            var editComponentInspectionViewModel = new EditComponentInspectionViewModel(inspection);

            dialog.ShowDialog(editComponentInspectionViewModel, false);

            // Only a positive status changes the component. Zero or below skips straight to
            // Refresh.
            if(inspection.Status > 0)
            {
                
                // For an assembly, the inspection applies to the subcomponent whose type and index
                // match the inspection's type and position; when none matches, nothing is saved. A
                // plain component is updated itself.
                var component = (_component is AssemblyViewModel ? (_component as AssemblyViewModel)
                    .SubComponents.FirstOrDefault( s => s.ComponentType == inspection.ComponentType && s.ComponentIndex == inspection.ComponentPosition) : _component);
                if(component != null)
                {
                    if (inspection.Status == InspectionStatus.RescrapNotOk)
                    {
                        // A RescrapNotOk result sets Disposition to -1. The scrap value comes from
                        // the first status element whose value is "2", or -1 when there is no such
                        // element.
                        component.Disposition = -1;

                        var inspectionStatus = inspection.Elements.OfType<InspectionElementViewModel>()
                            .FirstOrDefault(e => e.IsStatusElement && e.Value == "2");

                        component.ComponentScrapValue = inspectionStatus?.ScrapCode ?? -1;
                    }
                    else if (inspection.Status == InspectionStatus.Ok)
                    {
                        //put the disposition back to what it was before
                        component.Disposition = component.PreviousDisposition == 0 ? (short) 1 : component.PreviousDisposition;
                    }

                    // Any other positive status is still saved, with the disposition unchanged.
                    ServiceLocator.Instance.GetService<IComponentService>().Save(component);
                }
            }

            // Runs whether the dialog was saved or not, so the panels reflect what is stored.
            Refresh();
        }

        

        /// <summary>
        /// This class only raises these events; the subscriber does the registration work. The
        /// command handlers call Refresh after the handlers return.
        /// </summary>
        public event EventHandler<ComponentViewModel> RegisterSelectedComponent;
        public event EventHandler<ComponentViewModel> UnRegisterSelectedComponent;



        public bool IsRegistrationEnable
        {
            get { return _isRegistrationEnable; }
            set
            {
                if (Equals(value, _isRegistrationEnable)) return;
                _isRegistrationEnable = value;
                OnPropertyChanged(nameof(IsRegistrationEnable));
            }
        }

        /// <summary>
        /// Each read opens a context and probes the registration table. The command is created once
        /// and reused. When the probe throws, the current field is returned, which is null if the
        /// command was never created.
        /// </summary>
        public DelegateCommand ShowRegistrationCommand
        {

            get
            {
                using (var context = Database.getEntities())
                {

                    try
                    {
                        // The query only serves to throw when the table cannot be queried; its
                        // result is not read.
                        var result = context.ComponentRegistrations.FirstOrDefault();
                        return _showRegistrationCommand ?? (_showRegistrationCommand = new DelegateCommand(ShowRegistrationExecute, CanShowRegistration));
                    }
                    catch (System.Data.Entity.Core.EntityCommandExecutionException ex)
                    {
                        Logger.LogInfo("ComponentRegistrations table does not exist.");
                        Logger.LogException(ex);
                        return _showRegistrationCommand;
                    }
                    

                }
            }
        }

        /// <summary>
        /// Queries the database each time CanExecute is evaluated. The command is enabled only when
        /// a record exists for this component with status Registered or Rejected.
        /// </summary>
        private bool CanShowRegistration(object obj)
        {
            if (Component == null) return false;

            using (var context = Database.getEntities())
            {
                var cr = context.ComponentRegistrations.FirstOrDefault(r => r.ComponentID == Component.Id);

                return cr != null && (cr.Status == RegistrationStatus.Registered || cr.Status == RegistrationStatus.Rejected);
            }
        }

        /// <summary>
        /// Reloads the record rather than using Component.Registration. When there is no record, it
        /// returns without showing a dialog or refreshing.
        /// </summary>
        private void ShowRegistrationExecute(object obj)
        {
            using (var context = Database.getEntities())
            {
                var cr = context.ComponentRegistrations.FirstOrDefault(r => r.ComponentID == Component.Id);

                if (cr == null) return;

                var vm = new RegistrationStatusViewModel(cr.ComponentID, cr.CID, cr.Status, cr.DateRegistered, cr.Response);

                ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm);

                Refresh();
            }
        }

        public DelegateCommand RegisterComponentCommand
        {
            get
            {
                return _registerComponentCommand ?? (_registerComponentCommand = new DelegateCommand(RegisterComponentExecute, CanRegisterComponent));
            }
        }

        /// <summary>
        /// Needs the registration permission and a component without validation errors. Any
        /// registration status other than UnRegistered, Rejected or Registered blocks it; no
        /// registration at all allows it.
        /// </summary>
        private bool CanRegisterComponent(object obj)
        {
            return CurrentUser.HasPermission(Permission.COMPONENT_REGISTRATION) && Component != null && 
                    Component.HasErrors == false &&
                    (Component.Registration == null || Component.Registration.Status == RegistrationStatus.UnRegistered || Component.Registration.Status == RegistrationStatus.Rejected || Component.Registration.Status == RegistrationStatus.Registered);
        }

        private void RegisterComponentExecute(object obj)
        {

            // Multicast handlers run before Refresh, so anything they save is what the reload
            // shows.
            RegisterSelectedComponent?.Invoke(this,Component);

            Refresh();

            

        }

        public DelegateCommand NullifyComponentCommand
        {
            get
            {
                return _nullifyComponentCommand ?? (_nullifyComponentCommand = new DelegateCommand(NullifyComponentExecute, CanNullifyComponent));
            }
        }

        /// <summary>
        /// Allowed only for a component that is currently Registered, with no validation errors.
        /// </summary>
        private bool CanNullifyComponent(object obj)
        {
            return CurrentUser.HasPermission(Permission.COMPONENT_NULLIFY) && Component != null && Component.HasErrors == false  && 
                    Component.Registration != null && (Component.Registration.Status == RegistrationStatus.Registered);
        }

        private void NullifyComponentExecute(object obj)
        {
            // As with registering, the subscriber does the work and Refresh then reloads the
            // result.
            UnRegisterSelectedComponent?.Invoke(this,Component);


            Refresh();
        }

        public DelegateCommand DontRegisterComponentCommand
        {
            get
            {
                return _dontRegisterComponentCommand ?? (_dontRegisterComponentCommand = new DelegateCommand(DontRegisterComponentExecute, CanDontRegisterComponent));
            }
        }

        /// <summary>
        /// Offered only after a rejection.
        /// </summary>
        private bool CanDontRegisterComponent(object obj)
        {
            return CurrentUser.HasPermission(Permission.COMPONENT_REGISTRATION) && Component?.Registration?.Status == RegistrationStatus.Rejected;
        }

        private void DontRegisterComponentExecute(object obj)
        {
            if (Component?.Registration == null) return;

            // Resetting to UnRegistered and clearing the response makes CanRegisterComponent
            // accept the component again after the refresh.
            Component.Registration.Status = RegistrationStatus.UnRegistered;
            Component.Registration.Response = null;

            ServiceLocator.Instance.GetService<IComponentService>().SaveRegistration(Component.Registration);

            Refresh();
        }

        /// <summary>
        /// Probes the table with a single query. The specific EntityCommandExecutionException is
        /// read as "the table is absent" and gives false; other exceptions propagate.
        /// </summary>
        public bool ComponentRegistrationExist
        {
            get
            {
                using (var context = Database.getEntities())
                {
                    try
                    {
                        var result = context.ComponentRegistrations.FirstOrDefault();
                        return true;
                    }
                    catch (System.Data.Entity.Core.EntityCommandExecutionException ex)
                    {
                        Logger.LogInfo("ComponentRegistrations table does not exist.");
                        Logger.LogException(ex);
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// The command is created on first read and reused.
        /// </summary>
        public DelegateCommand DeleteCommand => _deleteCommand ?? (_deleteCommand = new DelegateCommand(DeleteComponentExecute, CanDeleteComponent));

        /// <summary>
        /// Checks only the permission and not Component, so the execute handler guards against a
        /// null component itself.
        /// </summary>
        bool CanDeleteComponent(object obj) =>  CurrentUser.HasPermission(Permission.SE_DELETE);

        void DeleteComponentExecute(object obj)
        {
            // The permission is checked again because the handler can be invoked without
            // CanExecute being consulted.
            if (!CanDeleteComponent(obj)) return;
            if (Component == null)
                return;

            var resourceService = ServiceLocator.Instance.GetService<IResourceService>();
            var yes = resourceService.GetValue(ResourceStrings.Yes, ResourceStrings.Yes);
            var no = resourceService.GetValue(ResourceStrings.No, ResourceStrings.No);
            
            // The button captions come from resources, and the answer is compared with the "no"
            // caption below.
            var result = ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
                            resourceService.GetValue("ConfirmDeleteComponent", "Are you sure you want to delete this component?  This cannot be undone."),
                            resourceService.GetValue("ConfirmDeletePrompt", "Delete?"),
                            new[] {yes, no},
                            MessageDialogIcon.Confirm, 1);

            // Only the exact "no" caption stops here; any other returned value goes on to the
            // authorization step.
            if (result == no) 
                return;




            try
            {

                string message = "An authorized user is required to delete this component.";



                // A second gate: the delete happens only when this dialog returns true. False or
                // null skips it silently.
                if (ServiceLocator.Instance.GetService<IDialogService>()
                    .ShowDialog(new PermissionIsRequiredViewModel(message, Permission.SE_DELETE)) == true)
                {
                    Messenger.Send(new ShowWaitCursorMessage(true));

                    ServiceLocator.Instance.GetService<IComponentService>().Delete(Component);
                    Logger.LogInfo($"Component {Component.Id} Deleted by user {CurrentUser.Username}.");

                    // Send the refresh even out to the search view the user initiated the search from.
                    OnSearchResultsRefreshRequired(null);
                }

            }
            catch (Exception ex)
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
                Logger.LogException(ex);
                var exception = ex;
                // Walks down to the innermost exception so that the message box shows the root
                // cause. For example, an update exception wrapping a database exception shows the
                // database message.
                while (exception.InnerException != null)
                    exception = exception.InnerException;

                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
                    $"{resourceService.GetValue("DeleteErrorOccurred", "An error occurred while trying to delete.")}\n\n{exception.Message}",
                    resourceService.GetValue("ErrorOccurred", "Error Occurred"),
                    new[] { ResourceStrings.Ok },
                    MessageDialogIcon.Error, 0);
            }
            finally
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
        }

        public DelegateCommand EditCommand
        {
            get
            {
                return _editCommand ?? (_editCommand = new DelegateCommand(EditCommandExecute, EditCommandCanExecute));
            }
        }

        /// <summary>
        /// Also serves as the CanExecute for SplitCommand and MergeCommand, so overriding it
        /// changes all three commands.
        /// </summary>
        protected virtual bool EditCommandCanExecute(object obj)
        {
            return CurrentUser.HasPermission(Permission.SE_WRITE);
        }

        protected virtual void EditCommandExecute(object obj)
        {
            // Edits the component passed as the command parameter, not necessarily Component; any
            // other parameter does nothing.
            var viewModel = obj as ComponentViewModel;
            if (viewModel == null)
                return;

            var dialog = ServiceLocator.Instance.GetService<IDialogService>();

            var editViewModel = new EditComponentViewModel(viewModel);
            // The search results are refreshed whether the edit is saved or cancelled, as a
            // cancelled edit leaves its changes in the component.
            dialog.ShowDialog(editViewModel, false);
            // Passes the Guid from Key, or null when Key is not a Guid.
            OnSearchResultsRefreshRequired(Key is Guid ? (Guid?)Key : null);

        }

        /// <summary>
        /// Splits the component off the assembly that holds it (SplitComponentDialog).
        /// </summary>
        public DelegateCommand SplitCommand => _splitCommand ?? (_splitCommand = new DelegateCommand(o =>
        {
            if (Component == null) return;
            // Looks up the key of the assembly whose subcomponent list contains this component's
            // id. When none is found, the dialog receives the default key value.
            var assemblyId = ServiceLocator.Instance.GetService<IAssemblyService>().FindKeys(new[] { new WhereCondition("subcomponent", "AssemblySubcomponents.Any(ComponentID == @id)",
                new Dictionary<string, object> { { "@id", Component.Id.Value } }) }).FirstOrDefault();
            // The search results are refreshed only when the dialog returns true.
            if (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new SplitComponentViewModel(assemblyId, Component), false) == true)
                OnSearchResultsRefreshRequired(Key as Guid?);
        }, EditCommandCanExecute));

        /// <summary>
        /// Merges another component, given by its CID, into this one (MergeComponentDialog).
        /// </summary>
        public DelegateCommand MergeCommand => _mergeCommand ?? (_mergeCommand = new DelegateCommand(o =>
        {
            // Gated by EditCommandCanExecute, so merging needs SE_WRITE. The refresh happens only
            // when the dialog returns true.
            if (Component != null && ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new MergeComponentViewModel(Component), false) == true)
                OnSearchResultsRefreshRequired(Key as Guid?);
        }, EditCommandCanExecute));

        public DelegateCommand EditInspectionCommand
        {
            get
            {
                return _editInspectionCommand ?? (_editInspectionCommand = 
                    new DelegateCommand(EditInspectionCommandExecute, EditInspectionCommandCanExecute));
            }
        }

        bool EditInspectionCommandCanExecute(object obj)
        {
            return CurrentUser.HasPermission (Permission.SE_WRITE);
        }

        /// <summary>
        /// Reopens a stored inspection picked from the history. Unlike AddInspectionCommandExecute,
        /// the result is always applied to Component itself and not to a matching subcomponent.
        /// </summary>
        void EditInspectionCommandExecute(object obj)
        {

            // The parameter must be the history row; its Id is used to load the full inspection.
            if (!(obj is HistoryInspection)) return;
            
            var dialog = ServiceLocator.Instance.GetService<IDialogService>();

            var inspection =
                ServiceLocator.Instance.GetService<IComponentService>()
                    .FindComponentInspection((obj as HistoryInspection).Id);


            var editComponentInspectionViewModel = new EditComponentInspectionViewModel(inspection);

            dialog.ShowDialog(editComponentInspectionViewModel, false);

            var component = _component;

            // As when adding, only a positive status changes the disposition and saves the
            // component.
            if (editComponentInspectionViewModel.Inspection.Status > 0)
            {
                if (inspection.Status == InspectionStatus.RescrapNotOk)
                {
                    component.Disposition = -1;

                    // Elements are cast with "as" inside the predicate; the same rule applies as
                    // when adding, so the first status element whose value is "2" gives the scrap
                    // code.
                    var inspectionStatus =
                        editComponentInspectionViewModel.Inspection.Elements.FirstOrDefault(
                            e => (e as InspectionElementViewModel).IsStatusElement && e.Value == "2") as InspectionElementViewModel;

                    component.ComponentScrapValue = inspectionStatus?.ScrapCode ?? -1;
                }
                else if (inspection.Status == InspectionStatus.Ok)
                {
                    //put the disposition back to what it was before
                    component.Disposition = component.PreviousDisposition == 0 ? (short)1 : component.PreviousDisposition;
                }

                ServiceLocator.Instance.GetService<IComponentService>()
                    .Save(component);

            }


            // Runs even when the dialog was cancelled or the status was not positive.
            Refresh();
        }

        public DelegateCommand NavigateToShipmentCommand => _navigateToShipmentCommand ?? (_navigateToShipmentCommand = new DelegateCommand(NavigateToShipmentExecute, CanNavigateToShipment));

        /// <summary>
        /// Enabled once a component is loaded; the parameter is checked in the execute handler.
        /// </summary>
        bool CanNavigateToShipment(object obj) => Component != null;

        void NavigateToShipmentExecute(object obj)
        {
            // Only a shipment detail row navigates; it opens a shipment search filtered to that
            // shipment id.
            if ( obj is ComponentShipmentDetails)
            {
                var shipmentDetail = obj as ComponentShipmentDetails;
                Messenger.Send(new NavigationMessage
                {
                    ViewModel = new ShipmentSearchViewModel(null, null, shipmentDetail.Id)
                });
            }
        }

        public DelegateCommand RemoveFromShipmentCommand => _removeFromShipmentCommand ?? (_removeFromShipmentCommand = new DelegateCommand(RemoveFromShipmentCommandExecute, RemoveFromShipmentCommandCanExecute));

        bool RemoveFromShipmentCommandCanExecute(object obj) => CurrentUser.HasPermission(Permission.SE_WRITE);

        /// <summary>
        /// Removes this component from the shipment given by the row parameter, after the user
        /// confirms.
        /// </summary>
        void RemoveFromShipmentCommandExecute(object obj)
        {
            if (obj is ComponentShipmentDetails)
            {
                // Only the exact No answer cancels, and that return also skips the Refresh below.
                if (ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("This will remove the selected item from this shipment.\nAre you sure?",
                        "Confirm", new[]{ResourceStrings.Yes,ResourceStrings.No}, MessageDialogIcon.Question, 1) == ResourceStrings.No)
                    return;

                var shipmentDetail = obj as ComponentShipmentDetails;
                ServiceLocator.Instance.GetService<IShipmentService>().RemoveComponentFromShipment(shipmentDetail.Id, Component.Id.Value);
            }
            // Also runs when the parameter is not a shipment row, which leaves a plain reload.
            Refresh();
        }

        public DelegateCommand AddNoteCommand
        {
            get
            {
                // Created without a CanExecute, so it is always enabled. The parameter is cast
                // directly, so it must be a ComponentViewModel or null.
                return _addNoteCommand ?? (_addNoteCommand = new DelegateCommand(AddNoteExecute));
            }
        }

        void AddNoteExecute(object obj)
        {
            manageNotes.AddNewNote((ComponentViewModel)obj);
        }

        /// <summary>
        /// A private auto-property used as the command's lazy backing store.
        /// </summary>
        DelegateCommand _editNoteCommand { get; set; }

        public DelegateCommand EditNoteCommand
        {
            get
            {
                return _editNoteCommand ?? (_editNoteCommand = new DelegateCommand(EditNoteExecute, CanEditNote));
            }
        }

        /// <summary>
        /// The author of a note may edit it; anyone else needs SE_WRITE. A parameter that is not a
        /// note disables the command.
        /// </summary>
        bool CanEditNote(object obj)
        {
            var note = obj as NoteViewModel;
            return note != null && (note.Username == CurrentUser.Username || CurrentUser.HasPermission(Permission.SE_WRITE));
        }

        void EditNoteExecute(object obj)
        {
            // Passes the loaded Component along with the note, as RemoveNoteExecute does.
            manageNotes.EditNote((NoteViewModel)obj, Component);
        }

        DelegateCommand _removeNoteCommand { get; set; }
        public DelegateCommand RemoveNoteCommand
        {
            get
            {
                return _removeNoteCommand ?? (_removeNoteCommand = new DelegateCommand(RemoveNoteExecute, CanRemoveNote));
            }
        }

        /// <summary>
        /// Uses the same rule as CanEditNote: the note's author, or a user with SE_WRITE.
        /// </summary>
        bool CanRemoveNote(object obj)
        {
            var note = obj as NoteViewModel;
            return note != null && (note.Username == CurrentUser.Username || CurrentUser.HasPermission(Permission.SE_WRITE));
        }

        void RemoveNoteExecute(object obj)
        {
            manageNotes.RemoveNote((NoteViewModel)obj, Component);
        }
    }
}
