/*
 * Shows a dashboard widget that lists work orders for the machine's AAR shop code and offers add,
 * edit, remove and view-all commands. Add and edit open the work-order dialog through
 * ShowEditWorkOrderDialog, and the list reloads only when that dialog reports success.
 * RefreshWorkOrders queries IAssemblyService and replaces the whole WorkOrders collection. The
 * dashboard's Refresh runs that reload on a background thread, and an Interlocked flag lets only
 * one such thread run at a time. Commands, templates and the list are kept out of XML and
 * data-contract serialization, while settings such as BackgroundColor, IncludeOnlyActive,
 * NumberToShow and Title carry no such attributes.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;
using ALRATRA;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Common.ViewModels.Edit;
using BRIRAVIK.Common.Views.Dialogs;
using BRIRAVIK.Dashboard.View.Widgets;
using BRIRAVIK.Data;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Security;
using WorkOrder = BRIRAVIK.Services.ViewModels.WorkOrder;
using Query = BRIRAVIK.Services.Query.Query;

namespace BRIRAVIK.Dashboard.ViewModel.WorkOrders
{
    public class WorkOrdersWidget : Widget
    {
        /// <summary>
        /// Starts as "White"; the setter raises PropertyChanged only when the value actually
        /// changes.
        /// </summary>
        private string _backgroundColor = "White";
        public string BackgroundColor {
            get { return _backgroundColor; }
            set
            {
                if (value == _backgroundColor) return;
                _backgroundColor = value;
                OnPropertyChanged("BackgroundColor");
            }
        }
        private bool _includeOnlyActive;

        public bool IncludeOnlyActive
        {
            get { return _includeOnlyActive; }
            set
            {
                // After notifying, the setter reloads the list at once on the calling thread, so
                // toggling this flag refreshes the widget without waiting for a dashboard Refresh.
                if (Equals(value, _includeOnlyActive)) return;
                _includeOnlyActive = value;
                OnPropertyChanged("IncludeOnlyActive");
                RefreshWorkOrders();
            }
        }

        /// <summary>
        /// Each refresh replaces this collection rather than editing it in place, so bindings pick
        /// up the new rows through the WorkOrders change notification.
        /// </summary>
        private ObservableCollection<RecentWorkOrderViewModel> _workOrders;

        [XmlIgnore]
        [IgnoreDataMember]
        public ObservableCollection<RecentWorkOrderViewModel> WorkOrders
        {
            get { return _workOrders; }
            set
            {
                if (value == _workOrders) return;
                _workOrders = value;
                OnPropertyChanged("WorkOrders");
            }
        }

        private DelegateCommand _addWorkOrderCommand;

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand AddWorkOrderCommand
        {
            // Built lazily on first read; it can execute only while the current user holds the
            // AssembliesEdit permission.
            get { return _addWorkOrderCommand ?? (_addWorkOrderCommand = new DelegateCommand(AddWorkOrderExecute, CanAddWorkOrder)); }
            set { _addWorkOrderCommand = value; }
        }

        private void AddWorkOrderExecute(object obj)
        {
            // A new order takes this machine's shop code, Pending status and a placeholder
            // description; nothing is reloaded unless the dialog returns true.
            var workOrder = new WorkOrder()
            {
                AarShopCode = MachineSettings.AARShopCode,
                Status = WorkOrderStatus.Pending,
                Description = "New Work Order"

            };
            if (ShowEditWorkOrderDialog(workOrder))
            {
                RefreshWorkOrders();
            }
        }

        private bool CanAddWorkOrder(object obj)
        {
            return CurrentUser.HasPermission(Permission.AssembliesEdit);
        }
        private DelegateCommand _editWorkOrderCommand;

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand EditWorkOrderCommand
        {
            get { return _editWorkOrderCommand ?? (_editWorkOrderCommand = new DelegateCommand(EditWorkOrderExecute, CanEditWorkOrder)); }
            set { _editWorkOrderCommand = value; }
        }

        private void EditWorkOrderExecute(object obj)
        {
            var selectedWorkOrder = obj as RecentWorkOrderViewModel;
            // The command parameter must be a list row; any other value, including null, does
            // nothing.
            if (selectedWorkOrder == null) return;
            // Copies the row's fields into a separate WorkOrder, so the dialog edits its own
            // object rather than the displayed row view model.
            var workOrder = new WorkOrder()
            {
                AarShopCode = selectedWorkOrder.AarShopCode,
                CurrentQuantity = selectedWorkOrder.CurrentQuantity,
                AccountId = selectedWorkOrder.AccountId,
                AccountName = selectedWorkOrder.AccountName,
                PartNumber = selectedWorkOrder.PartNumber,
                DesiredTotal = selectedWorkOrder.DesiredTotal,
                Description = selectedWorkOrder.Description,
                DueDate = selectedWorkOrder.DueDate,
                EndDate = selectedWorkOrder.EndDate,
                Id = selectedWorkOrder.Id,
                LastSequence = selectedWorkOrder.LastSequence,
                StartDate = selectedWorkOrder.StartDate,
                Status = selectedWorkOrder.Status
            };
            if (ShowEditWorkOrderDialog(workOrder))
            {
                RefreshWorkOrders();
            }
        }

        private bool CanEditWorkOrder(object obj)
        {
            // Disabled unless the parameter is a row and the user holds AssembliesEdit.
            return (obj is RecentWorkOrderViewModel) && CurrentUser.HasPermission(Permission.AssembliesEdit);
        }
        private DelegateCommand _removeWorkOrderCommand;

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand RemoveWorkOrderCommand
        {
            get { return _removeWorkOrderCommand ?? (_removeWorkOrderCommand = new DelegateCommand(RemoveWorkOrderExecute, CanRemoveWorkOrder)); }
            set { _removeWorkOrderCommand = value; }
        }

        private void RemoveWorkOrderExecute(object obj)
        {
            var selectedWorkOrder = obj as RecentWorkOrderViewModel;
            if (selectedWorkOrder == null) return;
            // The prompt appends the row's description to the confirmation text, and the returned
            // choice is compared with the Yes caption string.
            var choice = ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
                ResourceStrings.ConfirmRemoveFromWorkOrder + " " + selectedWorkOrder.Description, 
                ResourceStrings.Confirm, 
                new[] { ResourceStrings.Yes, ResourceStrings.No },
                MessageDialogIcon.Question,
                1);

            if (choice == ResourceStrings.Yes)
            {
                // RemoveWorkOrder takes a WorkOrder, so the row is copied field by field, in the
                // same way as for editing.
                var workOrder = new WorkOrder()
                {
                    AarShopCode = selectedWorkOrder.AarShopCode,
                    CurrentQuantity = selectedWorkOrder.CurrentQuantity,
                    AccountId = selectedWorkOrder.AccountId,
                    AccountName = selectedWorkOrder.AccountName,
                    PartNumber = selectedWorkOrder.PartNumber,
                    DesiredTotal = selectedWorkOrder.DesiredTotal,
                    Description = selectedWorkOrder.Description,
                    DueDate = selectedWorkOrder.DueDate,
                    EndDate = selectedWorkOrder.EndDate,
                    Id = selectedWorkOrder.Id,
                    LastSequence = selectedWorkOrder.LastSequence,
                    StartDate = selectedWorkOrder.StartDate,
                    Status = selectedWorkOrder.Status
                };
                // A false result shows an error message, but the list is reloaded in either case
                // so it matches what the service now holds.
                if (!ServiceLocator.Instance.GetService<IAssemblyService>().RemoveWorkOrder(workOrder))
                {
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.FailedToDeleteWorkOrder, ResourceStrings.SaveFailed, MessageDialogIcon.Error);
                }
                RefreshWorkOrders();
            }
        }

        private bool CanRemoveWorkOrder(object obj)
        {
            return (obj is RecentWorkOrderViewModel) && CurrentUser.HasPermission(Permission.AssembliesEdit);
        }

        private DelegateCommand _viewWorkOrdersCommand;

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand ViewWorkOrdersCommand
        {
            // Always executable; running it opens a search rather than changing any data.
            get { return _viewWorkOrdersCommand ?? (_viewWorkOrdersCommand = new DelegateCommand(obj => ViewWorkOrderExecute(obj), obj => CanViewWorkOrder(obj))); }
            set { _viewWorkOrdersCommand = value; }
        }

        private bool CanViewWorkOrder(object obj)
        {
            return true;
        }

        private void ViewWorkOrderExecute(object obj)
        {
            var searchService = (ServiceLocator.Instance.GetService<IWorkOrderSearchService>());
            // Builds an entity query with the expression "true" for the work-order search service;
            // the widget only sends the request through the Messenger and does not display results
            // itself.
            var query = new Query(QueryType.Entity, searchService, "true", null)
            {
                QueryType = QueryType.Entity
            };

            //Send the query request.
            Messenger.Send(new SearchRequestedMessage(searchService, query, null));
        }

        private int _numberToShow;
        /// <summary>
        /// Passed as the last argument to GetWorkOrders; unlike IncludeOnlyActive, changing it does
        /// not trigger a reload.
        /// </summary>
        public int NumberToShow
        {
            get { return _numberToShow; }
            set
            {
                if (value == _numberToShow) return;
                _numberToShow = value;
                OnPropertyChanged("NumberToShow");
            }
        }
        /// <summary>
        /// Returns true only when the dialog itself returns true. A null dialog result becomes
        /// false, and so does any exception; a LicenseException also shows a message naming the
        /// required license type, while other exceptions are only logged.
        /// </summary>
        private bool ShowEditWorkOrderDialog(WorkOrder order)
        {
            try
            {
                var workOrderDialogViewModel = new EditWorkOrderViewModel(order);
                return (ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(workOrderDialogViewModel, new EditWorkOrderDialog()) ?? false);
            }
            catch (LicenseException lex)
            {
                Logger.LogException(lex);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
                    string.Format(ResourceStrings.LicenseRequiredPrompt, lex.LicenseType), 
                    ResourceStrings.LicenseRequired, 
                    MessageDialogIcon.Error);
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
            return false;
        }


        /// <summary>
        /// Leaves Dashboard, Size and every setting at their defaults.
        /// </summary>
        public WorkOrdersWidget()
        {

        }
        public WorkOrdersWidget(Dashboard dashboard)
        {
            Dashboard = dashboard;
            // This constructor links the widget to its dashboard and gives it a fixed size of 3 by
            // 1.
            Size = new WidgetSize(3, 1);
        }

        private void RefreshWorkOrders()
        {
            var assemblyService = ServiceLocator.Instance.GetService<IAssemblyService>();
            // Fetches orders for the machine's shop code, filtered by IncludeOnlyActive, with 0
            // and NumberToShow as the remaining arguments.
            var workOrders = assemblyService.GetWorkOrders(
                MachineSettings.AARShopCode,
                IncludeOnlyActive,
                0,
                NumberToShow);

            // Each result is wrapped in a RecentWorkOrderViewModel, which is the row type the edit
            // and remove commands expect.
            WorkOrders = new ObservableCollection<RecentWorkOrderViewModel>(workOrders.Select(wo => new RecentWorkOrderViewModel(wo)));
        }

        private DataTemplate _widgetDataTemplate;

        [IgnoreDataMember]
        [XmlIgnore]
        public override DataTemplate WidgetDisplayTemplate
        {
            get
            {
                // Created once on first access with WorkOrderWidgetView as its visual tree; the
                // setter can replace the cached template.
                return _widgetDataTemplate ?? (_widgetDataTemplate = new DataTemplate()
                {
                    VisualTree = new FrameworkElementFactory(typeof(WorkOrderWidgetView))
                });
            }
            set { _widgetDataTemplate = value; }
        }

        private DataTemplate _widgetConfigurationTemplate;

        [IgnoreDataMember]
        [XmlIgnore]
        public override DataTemplate WidgetConfigurationTemplate
        {
            get
            {
                // Created lazily in the same way as the display template, using
                // WorkOrderWidgetConfigurationView.
                return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate()
                {
                    VisualTree = new FrameworkElementFactory(typeof(WorkOrderWidgetConfigurationView))
                });
            }
            set { _widgetConfigurationTemplate = value; }
        }

        /// <summary>
        /// Holds 0 while no background refresh runs and 1 while one is running.
        /// </summary>
        int _status = 0;
        public void RunThread()
        {
            // CompareExchange moves the flag from 0 to 1 in one atomic step, so only the caller
            // that sees 0 starts a thread. For example, if Refresh is called twice in quick
            // succession, the first call sets 1 and starts the thread, and the second call sees 1
            // and only writes the debug line.
            if (System.Threading.Interlocked.CompareExchange(ref _status, 1, 0) == 0)
            {
                System.Threading.Thread workThread = new System.Threading.Thread(
                    () =>
                    {
                        try
                        {
                            RefreshWorkOrders();
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                        }
                        finally
                        {
                            // Resetting the flag in finally lets later Refresh calls start a new
                            // thread even when the reload throws.
                            _status = 0;
                        }
                    });
                // A background thread does not keep the process alive if the application exits
                // while a reload is still running.
                workThread.IsBackground = true;
                // The thread name includes the widget title so concurrent refreshes of different
                // widgets can be told apart.
                workThread.Name = "Refresh " + this.Title;
                workThread.Start();

            }
            else
            {
                System.Diagnostics.Debug.WriteLine("Refresh " + this.Title + " already Running.");
            }
        }
        /// <summary>
        /// No extra state is rebuilt after deserialization, and the list stays empty until a
        /// refresh runs.
        /// </summary>
        public override void AfterDeserialized()
        {
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Routes the dashboard's refresh request through the single-run background thread instead
        /// of reloading on the caller's thread.
        /// </summary>
        public override void Refresh()
        {
            RunThread();
        }

        private string _title;
        /// <summary>
        /// Besides raising change notification, the title also appears in the refresh thread's name
        /// and in the "already Running" debug message.
        /// </summary>
        public override string Title
        {
            get { return _title; }
            set
            {
                if (value == _title) return;
                _title = value;
                OnPropertyChanged("Title");
            }
        }

    }
}
