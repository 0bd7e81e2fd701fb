/*
 * Shows one shipment picked from search results and offers commands that act on it: view its
 * items, edit, remove, complete, review, print a report and add items. The constructor loads
 * plug-in assemblies from a Plugins folder beside the executing assembly and composes them into
 * the ImportMany lists. Refresh then loads the shipment named by Key, an attachments view and the
 * shipment type's configuration. In that configuration, plug-in name strings select which imported
 * plug-in, matched on its "Name" metadata, runs at each step. Handlers that change the shipment
 * save it through the shipment service and call Refresh, which reloads the shipment and
 * re-evaluates every command's enabled state.
 */
using ALRATRA.Logging;
using Microsoft.Win32;
using ShopManager.ViewModel.Shipments;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using BRIRAVIK.Common.Exceptions;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Plugins;
using BRIRAVIK.RailincProxy.Clients;
using BRIRAVIK.Security;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Navigation;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.ViewModel.Search
{
    /// <summary>
    /// Command handlers read Shipment and Config, so Refresh must have run with a Guid Key before
    /// they can act; until then Shipment is null and the handlers either return early or fall back
    /// to their no-plug-in paths.
    /// </summary>
    public class ShipmentSearchResultDetailViewModel : SearchResultDetailViewModel
    {
        private DelegateCommand _editCommand;
        private DelegateCommand _viewDetailsCommand;
        private DelegateCommand _removeCommand;
        private DelegateCommand _completeCommand;
        private DelegateCommand _reviewCommand;
        private ManageAttachmentsViewModel _manageAttachments;
        /// <summary>
        /// Configuration for the current shipment's type. Refresh replaces it only when loading
        /// succeeds, so after a failed load it keeps its previous value, or null on first load;
        /// null-conditional reads then treat every plug-in name as not configured.
        /// </summary>
        private ShipmentConfiguration _config;
        private ShipmentViewModel _shipment;
        private DelegateCommand _printReportCommand;
        private DelegateCommand _addItemCommand;

        /// <summary>
        /// Refresh builds a new instance for each load and passes its selection state on from the
        /// previous instance.
        /// </summary>
        public ManageAttachmentsViewModel ManageAttachments
        {
            get { return _manageAttachments; }
            set
            {
                if (Equals(value, _manageAttachments)) return;
                _manageAttachments = value;
                OnPropertyChanged("ManageAttachments");
            }
        }

        /// <summary>
        /// ComposeParts in LoadPlugins fills these lists. Each export's metadata must carry a
        /// string "Name" entry, which the handlers compare with the matching plug-in name in
        /// Config. If the Plugins folder is missing, composition never runs and the lists stay
        /// null, which is why every handler checks them for null before looping.
        /// </summary>
        [ImportMany(typeof(IShipmentOnManipulate))]
        public List<Lazy<IShipmentOnManipulate, IDictionary<string, object>>> ShipmentOnManipulate { get; set; }

        [ImportMany(typeof(IShipmentOnEdit))]
        public List<Lazy<IShipmentOnEdit, IDictionary<string, object>>> ShipmentOnEdit { get; set; }

        [ImportMany(typeof(IShipmentBeforeComplete))]
        public List<Lazy<IShipmentBeforeComplete, IDictionary<string, object>>> ShipmentBeforeComplete { get; set; }

        [ImportMany(typeof(IShipmentAfterComplete))]
        public List<Lazy<IShipmentAfterComplete, IDictionary<string, object>>> ShipmentAfterComplete { get; set; }

        [ImportMany(typeof(IShipmentBeforeReview))]
        public List<Lazy<IShipmentBeforeReview, IDictionary<string, object>>> ShipmentBeforeReview { get; set; }

        [ImportMany(typeof(IShipmentAfterReview))]
        public List<Lazy<IShipmentAfterReview, IDictionary<string, object>>> ShipmentAfterReview { get; set; }

        [ImportMany(typeof(IShipmentOnRemoved))]
        public List<Lazy<IShipmentOnRemoved, IDictionary<string, object>>> ShipmentOnRemoved { get; set; }

        /// <summary>
        /// Every instance scans the Plugins folder and composes its own container, so plug-in parts
        /// are created per view model and not shared between them.
        /// </summary>
        public ShipmentSearchResultDetailViewModel()
        {
            LoadPlugins();
        }

        private void LoadPlugins()
        {
            // The folder path is the directory of this assembly plus "\Plugins". If that folder
            // does not exist, the method returns before composition and every ImportMany list
            // stays null.
            var pluginFolder = new DirectoryInfo(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\Plugins");
            if (!pluginFolder.Exists) return;

            //plugins
            Logger.LogInfo("Loading Plugins");

            // The search pattern is matched only in the folder itself, not in its subfolders.
            var pluginsInfo = pluginFolder.GetFileSystemInfos("*.dll");
            var pluginsCatalog = new AggregateCatalog();
            foreach (var pluginInfo in pluginsInfo)
            {
                // Each file is loaded in its own try block, so a file that fails only drops its
                // own parts and the remaining files are still added.
                try
                {
                    var assembly = Assembly.LoadFile(pluginInfo.FullName);
                    var assemblyCatalog = new AssemblyCatalog(assembly);
                    assemblyCatalog.Parts.ToArray(); //this is to check for a bad import it will throw an execption if not avaialble
                    // A catalog is added only after its part scan on the line above succeeded.
                    pluginsCatalog.Catalogs.Add(assemblyCatalog);
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // Raised when types in the assembly cannot be loaded; the file is logged and
                    // skipped.
                    Logger.LogException(ex);
                }
                catch (BadImageFormatException ex)
                {
                    // LoadFile raises this for a .dll that is not a loadable managed assembly;
                    // that file is logged and skipped.
                    Logger.LogException(ex);
                }
            }
            // ComposeParts satisfies the ImportMany properties on this instance from every catalog
            // collected above. Exceptions from composition are not caught here and reach the
            // caller of the constructor.
            var container = new CompositionContainer(pluginsCatalog);
            container.ComposeParts(this);
        }

        /// <summary>
        /// The wait cursor is turned on first and cleared in finally, so it is cleared on the early
        /// return, after a failed load and after a thrown exception alike.
        /// </summary>
        public override void Refresh()
        {
            try
            {
                Messenger.Send(new ShowWaitCursorMessage(true));
                // A Key that is not a Guid gives null, and the method returns with Shipment,
                // Config and the command states unchanged.
                var shipmentId = Key as Guid?;
                if (shipmentId == null)
                    return;
                Shipment = ServiceLocator.Instance.GetService<IShipmentService>().GetShipment(shipmentId.Value);

                // The new attachments view copies IsSelected from the one it replaces, so a reload
                // keeps the current selection; on the first load there is no previous view and the
                // value is false.
                ManageAttachments = new ManageAttachmentsViewModel("Shipment", Shipment.Id.GetValueOrDefault(), true) { IsSelected = (ManageAttachments?.IsSelected ?? false) };

                // Configuration errors are caught separately, so the shipment and attachments
                // still load and the commands below are still re-evaluated.
                try
                {
                    Config = ServiceLocator.Instance.GetService<IShipmentService>().GetShipmentConfiguration(Shipment?.ShipmentType);
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error retrieving shipment configuration.");
                    Logger.LogException(ex);
                    // The dialog shows the message of the innermost exception, while the whole
                    // chain was logged above; the same unwrapping is used by the other handlers'
                    // catch blocks.
                    while (ex.InnerException != null)
                    {
                        ex = ex.InnerException;
                    }
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Unable to retrieve shipment configuration. \n\n " + ex.Message);
                }

                // PrintReportCommand is missing from this list because the Config setter already
                // raises its change notification.
                ViewDetailsCommand.RaiseCanExecuteChanged();
                EditCommand.RaiseCanExecuteChanged();
                AddItemCommand.RaiseCanExecuteChanged();
                RemoveCommand.RaiseCanExecuteChanged();
                CompleteCommand.RaiseCanExecuteChanged();
                ReviewCommand.RaiseCanExecuteChanged();
            }
            finally
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
        }

        public ShipmentViewModel Shipment
        {
            get { return _shipment; }
            set
            {
                // Change notification is raised only when Equals reports a different value, so
                // assigning the same instance again does nothing.
                if (Equals(value, _shipment)) return;
                _shipment = value;
                OnPropertyChanged("Shipment");
            }
        }

        public DelegateCommand ViewDetailsCommand
        {
            // Created on first read; the setter lets a caller replace the command.
            get { return _viewDetailsCommand ?? (_viewDetailsCommand = new DelegateCommand(ViewDetailsExecute, CanViewDetails)); }
            set { _viewDetailsCommand = value; }
        }

        /// <summary>
        /// Builds a component or an assembly search for this shipment's items and sends a
        /// navigation message to show it.
        /// </summary>
        private void ViewDetailsExecute(object obj)
        {
            var key = Key;
            var shipment = Shipment;
            if (shipment == null) return;

            // Items are fetched fresh from the service and are not taken from the loaded Shipment.
            var shipmentItems = ServiceLocator.Instance.GetService<IShipmentService>().GetShipmentItems(shipment.Id.GetValueOrDefault());
            // The distinct ComponentType values among the items. For example, items of types A, A
            // and B give [A, B], a count of 2, so the general query below is used.
            var cTypeGroups = shipmentItems.GroupBy(i => i.ComponentType).Select(g => g.Key).ToList();
            SearchViewModel searchVm;
            // ShipmentItemType.Components chooses a component search; every other item type gets
            // an assembly search.
            if (shipment.ItemType == ShipmentItemType.Components)
            {
                var componentService = ServiceLocator.Instance.GetService<IComponentService>();
                var queryType = QueryType.Components;
                IQuery query = null;
                // With exactly one component type, the first top-level query (Parent null) of this
                // query type whose ComponentTypeName matches is used. If no saved query matches,
                // query stays null and is passed to the search view model as null.
                if (cTypeGroups.Count() == 1)
                {
                    query = ServiceLocator.Instance.GetService<IQueryService>().Queries.FirstOrDefault(q => q.Parent == null && q.QueryType == queryType && q.ComponentTypeName == cTypeGroups.FirstOrDefault());
                }
                else
                {
                    // With zero or several component types, a new query is created from a constant
                    // condition string and named for the item kind.
                    var queryString = String.Format(@"true");
                    query = ServiceLocator.Instance.GetService<IQueryService>().CreateQuery(queryType, queryString);
                    query.ShortName = "Components";
                    query.LongName = "Components";
                }
                searchVm = new ComponentSearchViewModel(new ShipmentSearchContext(), query);
            }
            else
            {
                var assemblyService = ServiceLocator.Instance.GetService<IAssemblyService>();
                var queryType = QueryType.Assemblies;
                IQuery query = null;
                if (cTypeGroups.Count() == 1)
                {
                    // Same rule as the component branch, applied to assembly queries.
                    query = ServiceLocator.Instance.GetService<IQueryService>().Queries.FirstOrDefault(q => q.Parent == null && q.QueryType == queryType && q.ComponentTypeName == cTypeGroups.FirstOrDefault());
                }
                else
                {
                    var queryString = string.Format(@"true");
                    query = ServiceLocator.Instance.GetService<IQueryService>().CreateQuery(queryType, queryString);
                    query.ShortName = "Assemblies";
                    query.LongName = "Assemblies";
                }

                // Both branches hand the search view model a new ShipmentSearchContext, so the
                // cast below gets a non-null context as long as SearchContext returns the one that
                // was passed in.
                searchVm = new AssemblySearchViewModel(new ShipmentSearchContext(), query);
            }
            var searchContext = searchVm.SearchContext as ShipmentSearchContext;
            // The load number and direction carry this shipment into the search.
            searchContext.LoadNumber = shipment.LoadNumber;
            searchContext.Direction = shipment.Direction;
            var navMessage = new NavigationMessage
            {
                ViewModel = searchVm
            };
            Messenger.Send(navMessage);
        }

        private bool CanViewDetails(object obj)
        {
            var shipment = Shipment;
            // Enabled only when a shipment is loaded and its ItemCount is above zero. ItemCount
            // comes from the loaded view model, while the execute handler reads the items from the
            // service.
            return shipment != null && shipment.ItemCount > 0;
        }

        public DelegateCommand EditCommand
        {
            get
            {
                if (_editCommand == null) _editCommand = new DelegateCommand(EditCommandExecute, EditCommandCanExecute);
                return _editCommand;
            }
        }

        protected virtual bool EditCommandCanExecute(object obj)
        {
            // Only the permission is checked; the method is virtual, so subclasses can add
            // conditions.
            return (CurrentUser.HasPermission(Permission.AccessInventory));
        }

        protected virtual void EditCommandExecute(object obj)
        {
            // The command parameter must be a ShipmentViewModel, or nothing happens. The dialog
            // edits that parameter, while the plug-in call and the save below use the Shipment
            // property.
            var shipment = obj as ShipmentViewModel;
            if (shipment == null) return;
            var result = false;
            // When an edit plug-in is named in Config, the built-in dialog is skipped. If no
            // loaded plug-in carries that name, result stays false and nothing is saved.
            if (!string.IsNullOrEmpty(Config?.IShipmentOnEdit))
            {
                if (ShipmentOnEdit != null)
                {
                    Logger.LogInfo("Executing IShipmentOnEdit plugins.");
                    // The loop does not stop at the first match, so every plug-in whose name
                    // matches runs, and the last one that returns decides result.
                    foreach (var plugin in ShipmentOnEdit)
                    {
                        try
                        {
                            if (Config.IShipmentOnEdit == (string)plugin.Metadata["Name"])
                            {
                                result = plugin.Value.OnEdit(Shipment);
                            }
                        }
                        catch (Exception ex)

                        {
                            // A failing plug-in is logged and reported, and the loop goes on to
                            // the remaining plug-ins; result keeps whatever value it had before.
                            Logger.LogError(string.Format("Error executing IShipmentOn plugin: {0}", plugin?.Metadata["Name"]));
                            Logger.LogException(ex);
                            while ((ex.InnerException) != null)
                            {
                                ex = ex.InnerException;
                            }
                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format("Error executing IShipmentOn plugin: {0}\n\n{1}", plugin?.Metadata["Name"], ex.Message));
                        }
                    }
                }
            }
            else
            {
                var dialogSvc = ServiceLocator.Instance.GetService<IDialogService>();
                var maintenanceVm = new EditShipmentDetailsViewModel(shipment);
                // A null dialog result counts as cancel through GetValueOrDefault.
                result = dialogSvc.ShowDialog(maintenanceVm).GetValueOrDefault();
            }
            // A confirmed edit is saved under the current user's name and then reloaded, so the
            // view shows the stored state.
            if (result)
            {
                ServiceLocator.Instance.GetService<IShipmentService>().SaveShipment(Shipment, CurrentUser.Username);
                Refresh();
            }
        }

        public DelegateCommand RemoveCommand
        {
            get { return _removeCommand ?? (_removeCommand = new DelegateCommand(RemoveCommandExecute, RemoveCommandCanExecute)); }
        }

        private void RemoveCommandExecute(object obj)
        {
            // Any answer other than No continues to the removal.
            if (string.Equals(ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(@"Are you sure you want to delete this shipment? This action will remove all information associated with the shipment, including components.", @"Remove Shipment", new[] { ResourceStrings.Yes, ResourceStrings.No }, MessageDialogIcon.Question, 1), ResourceStrings.No)) return;
            try
            {
                Messenger.Send(new ShowWaitCursorMessage(true));
                // When a removal plug-in is named, the plug-in replaces DeleteShipment entirely:
                // the first plug-in whose name matches handles the removal and the method returns,
                // with the outer finally still clearing the cursor.
                if (!string.IsNullOrEmpty(Config?.IShipmentOnRemoved))
                {
                    if (ShipmentOnRemoved != null)
                    {
                        Logger.LogInfo("Executing IShipmentOnRemoved plugins.");
                        foreach (var plugin in ShipmentOnRemoved)
                        {
                            try
                            {
                                if (Config?.IShipmentOnRemoved == (string)plugin.Metadata["Name"])
                                {
                                    plugin.Value.OnRemoved(Shipment);
                                    // Refresh is not called after a removal; the search results
                                    // are asked to refresh instead.
                                    OnSearchResultsRefreshRequired();
                                    return;
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.LogError(string.Format("Error executing IShipmentOn plugin: {0}", plugin?.Metadata["Name"]));
                                Logger.LogException(ex);
                                while ((ex.InnerException) != null)
                                {
                                    ex = ex.InnerException;
                                }
                                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format("Error executing IShipmentOn plugin: {0}\n\n{1}", plugin?.Metadata["Name"], ex.Message));
                                // A plug-in failure ends the removal without falling back to
                                // DeleteShipment.
                                return;
                            }
                        }
                    }
                    // Reached when no loaded plugin carries the configured name, or none was loaded.
                    // Removal is refused instead of deleting without the plugin.
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Plugin " + Config?.IShipmentOnRemoved + " is configured but cannot be found. Cannot remove shipment");
                    return;
                }
                // Reached when no removal plugin is configured.
                ServiceLocator.Instance.GetService<IShipmentService>().DeleteShipment(Shipment.Id.GetValueOrDefault());
                // Called after a successful delete; an exception from DeleteShipment skips it and
                // goes to the handlers below.
                OnSearchResultsRefreshRequired();
            }
            catch (DataConflictException ex)
            {
                // A DataConflictException's own message is shown as it is; every other exception
                // is logged and shown after a general error text.
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("An unknown error occurred.  If you continue to receive this message, please contact support.\n" + ex.Message);
            }
            finally
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
        }

        private bool RemoveCommandCanExecute(object obj)
        {
            var shipment = Shipment;
            // Needs the AccessInventory permission and a loaded shipment.
            return CurrentUser.HasPermission(Permission.AccessInventory) && shipment != null;
        }

        public DelegateCommand CompleteCommand
        {
            get { return _completeCommand ?? (_completeCommand = new DelegateCommand(CompleteCommandExecute, CompleteCommandCanExecute)); }
        }

        private void CompleteCommandExecute(object obj)
        {
            //plugin for complete command, if present we execute here
            if (!string.IsNullOrEmpty(Config?.IShipmentBeforeComplete))
            {
                if (ShipmentBeforeComplete != null)
                {
                    Logger.LogInfo("Executing IShipmentBeforeComplete plugins.");
                    // Every plug-in whose name matches must return true for completion to
                    // continue.
                    foreach (var plugin in ShipmentBeforeComplete)
                    {
                        try
                        {
                            if (Config?.IShipmentBeforeComplete == (string)plugin.Metadata["Name"])
                            {
                                // A before-complete plugin that returns false or throws cancels the
                                // completion before the status changes.
                                if (!plugin.Value.BeforeComplete(Shipment)) return;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(string.Format("Error executing IShipmentBeforeComplete plugin: {0}", plugin?.Metadata["Name"]));
                            Logger.LogException(ex);
                            while ((ex.InnerException) != null)
                            {
                                ex = ex.InnerException;
                            }
                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format("Error executing IShipmentBeforeComplete plugin: {0}\n\n{1}", plugin?.Metadata["Name"], ex.Message));
                            return;
                        }
                    }
                }
            }

            // The status is set on the in-memory Shipment before saving. A failed save shows a
            // message, but the after-complete plug-ins and the Refresh below still run.
            Shipment.Status = ShipmentStatus.Completed;
            if (!ServiceLocator.Instance.GetService<IShipmentService>().SaveShipment(Shipment))
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Failed to save shipment.  See log file for more information", "Save Failed", new[] { ResourceStrings.Ok }, MessageDialogIcon.Error);
            }
            //plugin for complete command, if present we execute it here
            if (!string.IsNullOrEmpty(Config?.IShipmentAfterComplete))
            {
                if (ShipmentAfterComplete != null)
                {
                    Logger.LogInfo("Executing IShipmentAfterComplete plugins.");
                    // Errors from after-complete plug-ins are reported one at a time; they stop
                    // neither the remaining plug-ins nor the Refresh, and the saved status stays
                    // as it is.
                    foreach (var plugin in ShipmentAfterComplete)
                    {
                        try
                        {
                            if (Config?.IShipmentAfterComplete == (string)plugin.Metadata["Name"])
                            {
                                plugin.Value.AfterComplete(Shipment);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(string.Format("Error executing IShipmentAfterComplete plugin: {0}", plugin?.Metadata["Name"]));
                            Logger.LogException(ex);
                            while ((ex.InnerException) != null)
                            {
                                ex = ex.InnerException;
                            }
                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format("Error executing IShipmentAfterComplete plugin: {0}\n\n{1}", plugin?.Metadata["Name"], ex.Message));
                        }
                    }
                }
            }
            // Reloads the shipment from the service, so the view and command states reflect what
            // was stored.
            Refresh();
        }

        private bool CompleteCommandCanExecute(object obj)
        {
            return true;
        }

        public DelegateCommand PrintReportCommand
        {
            get
            {
                return _printReportCommand ?? (_printReportCommand = new DelegateCommand(PrintReportExecute, CanPrintReport));
            }
        }

        private void PrintReportExecute(object obj)
        {
            var reportName = Config?.ReportName;
            // PrintShipmentReport ignores a null or empty name, so a missing Config prints
            // nothing.
            PrintShipmentReport(reportName);
        }

        private bool CanPrintReport(object obj)
        {
            // Enabled only when Config has a non-blank report name. The Config setter raises
            // CanExecuteChanged, so this check is re-evaluated after each configuration load.
            return !string.IsNullOrWhiteSpace(Config?.ReportName);
        }

        public DelegateCommand ReviewCommand
        {
            get { return _reviewCommand ?? (_reviewCommand = new DelegateCommand(ReviewCommandExecute, ReviewCommandCanExecute)); }
        }

        private void ReviewCommandExecute(object obj)
        {
            //plugin for review command, if present we execute here
            if (!string.IsNullOrEmpty(Config?.IShipmentBeforeReview))
            {
                if (ShipmentBeforeReview != null)
                {
                    Logger.LogInfo("Executing IShipmentBeforeReview plugins.");
                    // Same gating as completion: every matching before-review plug-in must return
                    // true, and one that throws cancels the review before the status changes.
                    foreach (var plugin in ShipmentBeforeReview)
                    {
                        try
                        {
                            if (Config?.IShipmentBeforeReview == (string)plugin.Metadata["Name"])
                            {
                                if (!plugin.Value.BeforeReview(Shipment)) return;
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(string.Format("Error executing IShipmentBeforeReview plugin: {0}", plugin?.Metadata["Name"]));
                            Logger.LogException(ex);
                            while ((ex.InnerException) != null)
                            {
                                ex = ex.InnerException;
                            }
                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format("Error executing IShipmentBeforeReiew plugin: {0}\n\n{1}", plugin?.Metadata["Name"], ex.Message));
                            return;
                        }
                    }
                }
            }
            // Unlike completion, a failed save returns here, so the after-review plug-ins, the
            // Refresh, printing and registration are all skipped.
            Shipment.Status = ShipmentStatus.Reviewed;
            if (!ServiceLocator.Instance.GetService<IShipmentService>().SaveShipment(Shipment))
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Failed to save shipment.  See log file for more information", "Save Failed", new[] { ResourceStrings.Ok }, MessageDialogIcon.Error);
                return;
            }
            //plugin for review command, if present we execute here
            if (!string.IsNullOrEmpty(Config?.IShipmentAfterReview))
            {
                if (ShipmentAfterReview != null)
                {
                    Logger.LogInfo("Executing IShipmentAfterReview plugins.");
                    // Errors from after-review plug-ins are reported but do not stop the remaining
                    // plug-ins or the steps after the loop.
                    foreach (var plugin in ShipmentAfterReview)
                    {
                        try
                        {
                            if (Config?.IShipmentAfterReview == (string)plugin.Metadata["Name"])
                            {
                                plugin.Value.AfterReview(Shipment);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError(string.Format("Error executing IShipmentAfterReview plugin: {0}", plugin?.Metadata["Name"]));
                            Logger.LogException(ex);
                            while ((ex.InnerException) != null)
                            {
                                ex = ex.InnerException;
                            }
                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format("Error executing IShipmentAfterReview plugin: {0}\n\n{1}", plugin?.Metadata["Name"], ex.Message));
                        }
                    }
                }
            }
            // Refresh runs before printing and registration, so both use the reloaded shipment and
            // configuration.
            Refresh();
            if (Config != null)
            {
                // Printing on review uses the same report name as PrintReportCommand.
                if (Config.PrintOnReview)
                {
                    PrintShipmentReport(Config.ReportName);
                }
                // Registration and export options exist only on the outbound configuration type.
                if (Config is OutboundShipmentConfiguration)
                {
                    if ((Config as OutboundShipmentConfiguration).RegisterOnReview)
                    {
                        // RegisterComponents returns false only when no registration client could
                        // be obtained; failures in its background call are reported from within
                        // that call.
                        if (!RegisterComponents())
                        {
                            ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(@"There was a problem registering the shipment items.  See log file for more details.");
                        }
                    }
                    if ((Config as OutboundShipmentConfiguration).ExportOnReview)
                    {
                        ExportShipment();
                    }
                }
            }
        }

        private void ExportShipment()
        {

        }

        private void PrintShipmentReport(string reportName)
        {
            if (!string.IsNullOrEmpty(reportName))
            {
                var report = ServiceLocator.Instance.GetService<IReportService>().GetReport(reportName);
                if (report != null)
                {
                    // Keys are compared without regard to case, so the report can look up its
                    // parameters under any casing of these names.
                    var parameters = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase);
                    // ShipmentId goes in as the nullable Guid from the view model, boxed into the
                    // dictionary.
                    parameters.Add("ShipmentId", Shipment.Id);
                    parameters.Add("LoadNumber", Shipment?.LoadNumber);
                    parameters.Add("AARShopCode", CurrentUser.AARShopCode);
                    // The report runs through its own ShowReportCommand with these parameters; if
                    // GetReport returns null, nothing happens.
                    report.ShowReportCommand.Execute(parameters);
                }
            }
        }

        /// <summary>
        /// Gets the client and the shipment's item ids on the calling thread and calls
        /// RegisterMultiple on the assembly service with them, synchronously. It then sends the
        /// result to the client on a thread-pool task and returns true once that task has been
        /// started, so the outcome of the remote call never changes the return value.
        /// </summary>
        private bool RegisterComponents()
        {
            var client = RailincServiceHelper.GetRegistrationClient();
            if (client == null) return false;
            var assemblyService = ServiceLocator.Instance.GetService<IAssemblyService>();

            // Id.Value throws InvalidOperationException if the shipment has no id; nothing on this
            // path catches it.
            var shipmentIds = ServiceLocator.Instance.GetService<IShipmentService>().GetShipmentItemIds(Shipment.Id.Value);

            // The list returned here is the one passed to the client in the background task.
            var toBeRegistered = assemblyService.RegisterMultiple(shipmentIds, true);

            Task.Run(() =>
            {
                try
                {
                    // The wait-cursor messages and the failure dialog are sent from the
                    // thread-pool thread, not from the thread that started the review.
                    Messenger.Send(new ShowWaitCursorMessage(true));
                    client?.RegisterMultiple(toBeRegistered.ToArray());
                    Messenger.Send(new ShowWaitCursorMessage(false));
                }
                catch (Exception ex)
                {
                    Messenger.Send(new ShowWaitCursorMessage(false));
                    Logger.LogException(ex);
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
                        @"Cannot connect to the registration service at this time." +
                        "Your request has been recorded and should be processed automatically when the service is back online.",
                        "Registration Failed", new[] { ResourceStrings.Ok }, MessageDialogIcon.Question);
                }
            });
            return true;
        }

        private bool ReviewCommandCanExecute(object obj)
        {
            // Review needs MaintainInventory, a different permission from the AccessInventory
            // required by edit and remove.
            return CurrentUser.HasPermission(Permission.MaintainInventory);
        }

        public DelegateCommand AddItemCommand
        {
            get { return _addItemCommand ?? (_addItemCommand = new DelegateCommand(AddItemExecute, CanAddItem)); }
        }

        public ShipmentConfiguration Config
        {
            get { return _config; }
            set
            {
                if (Equals(value, _config)) return;
                _config = value;
                OnPropertyChanged("Config");
                // CanPrintReport reads Config, so the print command is re-evaluated whenever the
                // configuration changes.
                PrintReportCommand.RaiseCanExecuteChanged();
            }
        }

        private bool CanAddItem(object obj)
        {
            var shipment = Shipment;
            if (shipment == null) return false;
            // Items can be added only while the shipment's status is Created; once completed or
            // reviewed, the command is disabled after the next Refresh.
            return shipment.Status == ShipmentStatus.Created;
        }

        private void AddItemExecute(object obj)
        {
            var shipment = Shipment;
            if (shipment == null) return;

            // A named manipulate plug-in replaces the built-in add entirely. Unlike the other
            // hooks, only the first plug-in whose name matches is used.
            if (!string.IsNullOrEmpty(Config?.IShipmentOnManipulate))
            {
                var shipmentPlugin = ShipmentOnManipulate?.FirstOrDefault(p => (string)p.Metadata["Name"] == Config?.IShipmentOnManipulate);
                // A configured plug-in that is not loaded is logged and shown, and nothing is
                // added; there is no fallback to the built-in add.
                if (shipmentPlugin == null)
                {
                    Logger.LogInfo("IShipmentOnManipulate plugin " + Config?.IShipmentOnManipulate + " is specified but it cannot be found.");
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Plugin " + Config?.IShipmentOnManipulate + " is required but cannot be found.  Please verify the required plugin is present.");
                }
                else
                {
                    try
                    {
                        var components = ServiceLocator.Instance.GetService<IShipmentService>().GetShipmentItems(shipment.Id.GetValueOrDefault());
                        // The plug-in receives the shipment, the configuration and the current
                        // items. If it returns false, Refresh is skipped.
                        if (!shipmentPlugin.Value.OnManipulate(Shipment, Config, components.ToArray())) return;
                        Refresh();
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError(string.Format("Error executing IShipmentOnManiplate plugin: {0}", shipmentPlugin?.Metadata["Name"]));
                        Logger.LogException(ex);
                        while ((ex.InnerException) != null)
                        {
                            ex = ex.InnerException;
                        }
                        ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format("Error executing IShipmentOnManiplate plugin: {0}\n\n{1}", shipmentPlugin?.Metadata["Name"], ex.Message));
                    }
                    // Returning here after both success and failure keeps the built-in add below
                    // from running once a plug-in is configured.
                    return;
                }
            }

            // Only Inbound uses the inbound dialog; every other direction goes through the
            // outbound search.
            if (shipment.Direction == ShipmentDirection.Inbound)
            {
                if (!AddInboundItem()) return;
            }
            else
            {
                if (!AddOutboundItem()) return;
            }
            Refresh();
        }

        private bool AddInboundItem()
        {
            try
            {
                // Config is cast directly to InboundShipmentConfiguration, so a null or different
                // configuration type throws here. The catch below shows that error as a failed
                // add.
                var vm = new InboundShipmentViewModel(Shipment) { Configuration = (InboundShipmentConfiguration)Config };
                // The dialog result is not checked, so the method returns true and the caller
                // refreshes even when the dialog is cancelled.
                ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                while ((ex.InnerException) != null)
                {
                    ex = ex.InnerException;
                }
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, "Add to inbound failed", MessageDialogIcon.Error);
                return false;
            }
            return true;
        }

        private bool AddOutboundItem()
        {
            var shipment = Shipment;

            var searchVm = new SearchPopupViewModel();
            // Returns false when the popup is cancelled, when the search text is empty, or when
            // the shipment's item type is neither Assemblies nor Components.
            if (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(searchVm).GetValueOrDefault())
            {
                if (string.IsNullOrEmpty(searchVm.SearchText)) return false;
                switch (shipment?.ItemType)
                {
                    case ShipmentItemType.Assemblies:
                        return AddOutboundWheelset(shipment, searchVm.SearchText);
                    case ShipmentItemType.Components:
                        return AddOutboundComponent(shipment, searchVm.SearchText);
                }
            }
            return false;
        }

        private static bool AddOutboundComponent(ShipmentViewModel shipment, string searchText)
        {
            // The three conditions are joined with Or and match a component whose cid, one of
            // whose WIP ids, or whose SerialNumber element value contains the search text.
            var conditions = new[]
            {
                new WhereCondition("cid", "Cid.Contains(@cid)", new Dictionary<string, object> {{"@cid", searchText}}, JoinType.Or),
                new WhereCondition("wipid", "WipIds.Any(WipId.Contains(@wipid))", new Dictionary<string, object> {{"@wipid", searchText}}, JoinType.Or),
                new WhereCondition("sn", "ComponentElements.Any(ElementDescription.PropertyName == \"SerialNumber\" && Value.Contains(@sn))", new Dictionary<string, object> {{"@sn", searchText}}, JoinType.Or)
            };
            Messenger.Send(new ShowWaitCursorMessage(true));
            // The match count is checked before anything is added: for example, text that matches
            // two components gives a count of 2, and the user is asked to narrow the search. Only
            // a count of exactly 1 goes on to the add.
            var count = ServiceLocator.Instance.GetService<IComponentService>().Count(conditions);
            Messenger.Send(new ShowWaitCursorMessage(false));
            if (count <= 0)
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("No component found matching your search criteria.", "No matches found", MessageDialogIcon.Question);
                return false;
            }
            if (count > 1)
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format("{0} components found matching your search criteria.  Narrow your search criteria and try again.", count), "Too many matches found", MessageDialogIcon.Question);
                return false;
            }
            try
            {
                Messenger.Send(new ShowWaitCursorMessage(true));
                // Find uses the same conditions as the count, so it returns the single component
                // that was counted.
                var item = ServiceLocator.Instance.GetService<IComponentService>().Find(conditions);
                ServiceLocator.Instance.GetService<IShipmentService>().AddComponentToShipment(shipment.Id.GetValueOrDefault(), item, CurrentUser.Username);
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
            catch (Exception ex)
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
                Logger.LogException(ex);
                while ((ex.InnerException) != null)
                {
                    ex = ex.InnerException;
                }
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, "Add to outbound failed", MessageDialogIcon.Error);
                return false;
            }
            return true;
        }

        private static bool AddOutboundWheelset(ShipmentViewModel shipment, string searchText)
        {
            // Same matching as for components, reached through the assembly's own Component and
            // through any of its subcomponents' WIP ids and serial numbers.
            var conditions = new[]
                {
                    new WhereCondition("cid", "Component.Cid.Contains(@cid)", new Dictionary<string, object> {{"@cid", searchText}}, JoinType.Or),
                    new WhereCondition("wipid", "AssemblySubcomponents.Any(Component.WipIds.Any(WipId.Contains(@wipid)))", new Dictionary<string, object> {{"@wipid", searchText}}, JoinType.Or),
                    new WhereCondition("sn", "AssemblySubcomponents.Any(Component.ComponentElements.Any(ElementDescription.PropertyName == \"SerialNumber\" && Value.Contains(@sn)))", new Dictionary<string, object> {{"@sn", searchText}}, JoinType.Or)
                };
            Messenger.Send(new ShowWaitCursorMessage(true));
            var count = ServiceLocator.Instance.GetService<IAssemblyService>().Count(conditions);
            Messenger.Send(new ShowWaitCursorMessage(false));
            if (count <= 0)
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("No assembly found matching your search criteria.", "No matches found", MessageDialogIcon.Question);
                return false;
            }
            if (count > 1)
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(string.Format("{0} assemblies found matching your search criteria.  Narrow your search criteria and try again.", count), "Too many matches found", MessageDialogIcon.Question);
                return false;
            }
            try
            {
                Messenger.Send(new ShowWaitCursorMessage(true));
                var item = ServiceLocator.Instance.GetService<IAssemblyService>().Find(conditions);
                // The matched assembly is added through the same AddComponentToShipment call that
                // is used for single components.
                ServiceLocator.Instance.GetService<IShipmentService>().AddComponentToShipment(shipment.Id.GetValueOrDefault(), item, CurrentUser.Username);
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
            catch (Exception ex)
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
                Logger.LogException(ex);
                while ((ex.InnerException) != null)
                {
                    ex = ex.InnerException;
                }
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ex.Message, "Add to outbound failed", MessageDialogIcon.Error);
                return false;
            }
            return true;
        }
    }
}
