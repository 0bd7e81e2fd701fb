/*
 * Edits a dashboard container as a closable document and saves it as XML. The constructor first
 * adjusts the shared list of widget types by machine number, then Initialize clears HasChanged and
 * routes this view model's own PropertyChanged into DashboardContainerChanged. The container's
 * events are routed into the same handler. Commands add, remove, restore, import and export
 * dashboards by working on DashboardContainer.Dashboards. Saving writes the XML to settings or to
 * the dashboard service, depending on DashboardType, then reloads settings and closes the
 * document.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Dashboard;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;

namespace SystemManager
{
    public class DashboardContainerSetupViewModel : DocumentViewModel
    {
        private DashboardContainerViewModel _dashboardContainer;
        private DelegateCommand _saveCommand;
        private DelegateCommand _addDashboardCommand;
        private DelegateCommand _removeDashboardCommand;
        private DelegateCommand _restoreDashboardCommand;
        /// <summary>
        /// Holds only the most recent removal, so a second removal replaces the first and just one
        /// dashboard can be restored.
        /// </summary>
        private Dashboard _removedDashboard;
        private DelegateCommand _importWidgetsCommand;
        private DelegateCommand _exportWidgetsCommand;
        public string AarShopCode { get; }
        public Int16 MachineNumber { get; }
        public string DashboardType { get; }
        public string DashboardOwner { get; }

        public Dashboard RemovedDashboard
        {
            get { return _removedDashboard; }
            set
            {
                if (Equals(value, _removedDashboard)) return;
                _removedDashboard = value;
                // CanRestoreDashboard reads this field, so the restore button's enabled state has
                // to be re-queried whenever it changes.
                RestoreDashboardCommand.RaiseCanExecuteChanged();
                OnPropertyChanged("RemovedDashboard");
            }
        }

        public DashboardContainerViewModel DashboardContainer
        {
            get { return _dashboardContainer; }
            set
            {
                if (Equals(value, _dashboardContainer)) return;
                // The old container is unhooked before the swap so its later changes no longer
                // mark this document as changed. ImportWidgetsExecute replaces the container
                // through this setter, so the rebuilt container is hooked here as well.
                if (_dashboardContainer != null)
                {
                    _dashboardContainer.PropertyChanged -= DashboardContainerChanged;
                }
                _dashboardContainer = value;
                if (_dashboardContainer != null)
                {
                    _dashboardContainer.PropertyChanged += DashboardContainerChanged;
                }
                OnPropertyChanged("DashboardContainer");
            }
        }

        /// <summary>
        /// MachineNumber must be set before RemoveOrAddReportWidget, because that method reads it.
        /// Initialize runs last, so HasChanged starts false even though setting DashboardContainer
        /// and Title raised change events first.
        /// </summary>
        public DashboardContainerSetupViewModel(DashboardContainerViewModel dashboardContainer, string shopCode, string dashboardType, string dashboardOwner, PocoMachine machine, SystemManagerViewModel workspace) : base(workspace)
        {
            DashboardContainer = dashboardContainer;
            AarShopCode = shopCode;
            // A null machine gives machine number 0, and Title falls back to the owner name.
            MachineNumber = machine?.MachineNumber ?? (short)0;
            DashboardType = dashboardType;
            Title = machine?.MachineName ?? dashboardOwner;
            DashboardOwner = dashboardOwner;
            RemoveOrAddReportWidget();
            Initialize();
        }

        public void Initialize()
        {
            HasChanged = false;
            PropertyChanged += DashboardContainerChanged;
        }

        public void RemoveOrAddReportWidget()
        {
            // WidgetTypes is a shared list, so this changes what every other dashboard editor
            // offers. Reports is removed for a machine (non-zero) and added back only when the
            // number is 0; the start made it a known type (ServiceInjector.ConfigureDialogServices).
            var reportWidget = AddWidgetViewModel.WidgetTypes.FirstOrDefault(w => w.Name == "Reports");

            // For machine 3 with Reports listed, Reports is removed. For machine 0 with Reports
            // missing, it is added. In the other two cases the list is left as it is.
            if (reportWidget != null && MachineNumber != 0)
            {
                AddWidgetViewModel.WidgetTypes.Remove(reportWidget);
            }
            else if (reportWidget == null && MachineNumber == 0)
            {
                AddWidgetViewModel.WidgetTypes.Add(new WidgetType()
                {
                    Name = "Reports",
                    Description = "Display a list of available reports",
                    Type = typeof(ShopManager.ViewModel.ReportListWidget),
                });
            }
        }

        #region SaveCommand

        /// <summary>
        /// SaveCommandCanExecute returns true, so Save runs the save and returns true.
        /// </summary>
        public override bool Save()
        {
            if (!SaveCommandCanExecute(null))
            {
                return false;
            }
            SaveCommandExecute(null);
            return true;
        }

        public DelegateCommand SaveCommand
        {
            get
            {
                return _saveCommand ??
                       (_saveCommand = new DelegateCommand(SaveCommandExecute, SaveCommandCanExecute));
            }
        }

        private bool SaveCommandCanExecute(object obj)
        {
            return true;
        }

        /// <summary>
        /// A "group" type saves under "DefaultDashboard/" plus the owner for this machine number,
        /// and a "user" type goes to IDashboardService for the shop code and owner. Any other type,
        /// including null, saves under "Dashboard" for the machine. Settings are saved and reloaded
        /// in every case.
        /// </summary>
        private void SaveCommandExecute(object obj)
        {
            var xml = DashboardContainer.ToXML();

            if (DashboardType == "group")
            {
                Settings.Set("DefaultDashboard/" + DashboardOwner, xml, MachineNumber);
            }
            else if (DashboardType == "user")
            {
                ServiceLocator.Instance.GetService<IDashboardService>().SetUserDashboard(AarShopCode, DashboardOwner, xml);
            }
            else
            {
                Settings.Set("Dashboard", xml, MachineNumber);
            }

            Settings.Save();
            Settings.Load(BRIRAVIK.Security.CurrentUser.AARShopCode, 0, true);
            // HasChanged is cleared before the document reports itself closed.
            HasChanged = false;
            InvokeDocumentClosed(true);
        }
        #endregion

        #region AddDashboardCommand

        public DelegateCommand AddDashboardCommand
        {
            get
            {
                return _addDashboardCommand ??
                       (_addDashboardCommand = new DelegateCommand(AddDashboardExecute, CanAddDashboard));
            }
        }

        private bool CanAddDashboard(object obj)
        {
            return true;
        }

        private void AddDashboardExecute(object obj)
        {
            // With dashboards A, B, C and B selected, the new one goes in at index 2, between B
            // and C. With nothing selected it is appended at index 3.
            var position = -1;
            if (DashboardContainer.SelectedDashboard != null)
            {
                position = DashboardContainer.Dashboards.IndexOf(DashboardContainer.SelectedDashboard) + 1;
            }
            else
            {
                position = DashboardContainer.Dashboards.Count;
            }

            var dashboard = new Dashboard()
            {
                Id = Guid.NewGuid(),
                Name = string.Format("Dashboard {0}", DashboardContainer.Dashboards.Count + 1),
                RowCount = 4,
                ColumnCount = 6,
                RemoveUnsedRowsAndColumns = false,
                Editable = true
            };
            DashboardContainer.Dashboards.Insert(position, dashboard);
            // Selecting the new dashboard sets the insert point for the next add to just after it.
            DashboardContainer.SelectedDashboard = dashboard;
        }

        #endregion

        #region RemoveDashboardCommand

        public DelegateCommand RemoveDashboardCommand
        {
            get
            {
                return _removeDashboardCommand ??
                       (_removeDashboardCommand = new DelegateCommand(RemoveDashboardExecute, CanRemoveDashboard));
            }
        }

        private bool CanRemoveDashboard(object obj)
        {
            // The command parameter must be a Dashboard; a null or any other object disables
            // removal.
            return obj is Dashboard;
        }

        private void RemoveDashboardExecute(object obj)
        {
            var dashboard = obj as Dashboard;
            if (dashboard == null)
                return;
            // The dashboard is kept before removal so it can be restored, and setting it enables
            // the restore command.
            RemovedDashboard = dashboard;
            DashboardContainer.Dashboards.Remove(dashboard);
        }
        #endregion

        #region RestoreDashboardCommand
        public DelegateCommand RestoreDashboardCommand
        {
            get
            {
                return _restoreDashboardCommand ??
                       (_restoreDashboardCommand = new DelegateCommand(RestoreDashboardExecute, CanRestoreDashboard));
            }
        }

        private bool CanRestoreDashboard(object obj)
        {
            return RemovedDashboard != null;
        }

        private void RestoreDashboardExecute(object obj)
        {
            // A restored dashboard is appended at the end, not put back at its former index.
            DashboardContainer.Dashboards.Add(RemovedDashboard);
            RemovedDashboard = null;
        }

        #endregion

        #region ImportWidgetsCommand
        public DelegateCommand ImportWidgetsCommand
        {
            get
            {
                return _importWidgetsCommand ??
                    (_importWidgetsCommand = new DelegateCommand(ImportWidgetsExecute, CanImportWidgets));
            }
            set { _importWidgetsCommand = value; }
        }

        private void ImportWidgetsExecute(object obj)
        {
            // The XML snapshot is taken before the dialog opens, because the import view model
            // gets the live Dashboards collection. A false or null dialog result rebuilds the
            // container from this snapshot.
            var originalXml = DashboardContainer.ToXML();
            var vm = new ImportWidgetsViewModel(DashboardContainer.Dashboards);
            if (!(ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm, new BRIRAVIK.Dashboard.View.ImportWidgetsDialog()) ?? false))
            {
                DashboardContainer = DashboardContainerViewModel.FromXML(originalXml);
                foreach (var dashboard in DashboardContainer.Dashboards)
                {
                    // Each restored dashboard is set editable and out of edit mode, which matches
                    // the state the editor expects.
                    dashboard.Editable = true;
                    dashboard.EditMode = false;
                }
            }
        }

        private bool CanImportWidgets(object obj)
        {
            return true;
        }
        #endregion

        #region ExportWidgetsCommand
        public DelegateCommand ExportWidgetsCommand
        {
            get
            {
                return _exportWidgetsCommand ??
                       (_exportWidgetsCommand = new DelegateCommand(ExportWidgetsExecute, CanExportWidgets));
            }
            set { _exportWidgetsCommand = value; }
        }

        private void ExportWidgetsExecute(object obj)
        {
            var vm = new ExportWidgetsViewModel(DashboardContainer.Dashboards);
            // The dialog result is ignored, because exporting changes nothing in this container.
            ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm, new BRIRAVIK.Dashboard.View.ExportWidgetsDialog());
        }

        private bool CanExportWidgets(object obj)
        {
            return true;
        }

        #endregion

        /// <summary>
        /// This handler receives events from the container and from this view model itself.
        /// Skipping HasChanged and Title stops it from re-marking itself or re-raising Title
        /// without end. For example, a change to SelectedDashboard sets HasChanged and raises
        /// Title; the follow-up events only refresh the save command.
        /// </summary>
        private void DashboardContainerChanged(object sender, PropertyChangedEventArgs e)
        {
            if(e.PropertyName != "HasChanged" && e.PropertyName != "Title")
                HasChanged = true;
            if( e.PropertyName != "Title")
                OnPropertyChanged("Title");
            SaveCommand.RaiseCanExecuteChanged();
        }
    }
}
