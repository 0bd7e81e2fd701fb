using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.Linq;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using BRIRAVIK.Common;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Dashboard;
using BRIRAVIK.Plugins.Interfaces;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Navigation;
using BRIRAVIK.Services.Services.Interfaces;
using ShopManager.Annotations;
using ShopManager.ViewModel.Search;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// The main window: the screen shown (a search screen, picked from the menu or sent in a
    /// NavigationMessage), its back/forward, and the menu's dialogs.
    /// </summary>
    public class MainWindowViewModel : INotifyPropertyChanged
    {
        private object _currentViewModel;
        private DelegateCommand _navigateCommand;
        private DelegateCommand _backCommand;
        private DelegateCommand _forwardCommand;
        private DelegateCommand _refreshCommand;
        private DelegateCommand _systemManagerCommand;
        private DelegateCommand _aboutCommand;
        private DelegateCommand _getHelpCommand;
        private DelegateCommand _requestFeatureCommand;
        private DelegateCommand _getLogsCommand;
        private DelegateCommand _pluginMenuCommand;
        private DelegateCommand _logOutCommand;
        /// <summary>
        /// The System Manager while its window is open (it is shown modally).
        /// </summary>
        private global::SystemManager.SystemManagerViewModel _systemManager;

        public MainWindowViewModel()
        {
            Messenger.Register<NavigationMessage>(m => Navigate(m.ViewModel));
            Messenger.Register<SearchRequestedMessage>(OnSearchRequested);
            // A widget's configuration (LocationMapWidgetConfigurationView) asks for a custom view
            // to be edited: the System Manager's custom-view pane opens it, in the System Manager
            // open or (from View > Dashboard) in one opened for it.
            Messenger.Register<EditCustomViewMessage>(m =>
            {
                if (_systemManager != null)
                    _systemManager.SettingsViewModel.ManageCustomViewsViewModel.Edit(m.CustomViewName);
                else if (SystemManagerCommand.CanExecute(null))
                    SystemManagerCommand.Execute(m.CustomViewName);
            });
            // The plug-ins' entries of the Tools and Settings menus.
            ShipmentSearchViewModel.LoadPlugins(this);
            // The menu's commands hang on the user, who logs on after the window is shown.
            CurrentUser.LoginOccurred += (s, e) =>
            {
                OnPropertyChanged(nameof(Title));
                NavigateCommand.RaiseCanExecuteChanged();
                SystemManagerCommand.RaiseCanExecuteChanged();
                LogOutCommand.RaiseCanExecuteChanged();
            };
        }

        public string Title => string.IsNullOrEmpty(CurrentUser.Username)
            ? "Shop Manager"
            : $"Shop Manager - {CurrentUser.Username} ({CurrentUser.AARShopCode}) - {ServerManager.SelectedServer?.Name}";

        /// <summary>
        /// The screen shown in the main window.
        /// </summary>
        public object CurrentViewModel
        {
            get { return _currentViewModel; }
            private set
            {
                if (_currentViewModel is INavigateViewModel old)
                    old.Navigated -= CurrentNavigated;
                _currentViewModel = value;
                if (_currentViewModel is INavigateViewModel current)
                    current.Navigated += CurrentNavigated;
                OnPropertyChanged();
                CurrentNavigated(this, EventArgs.Empty);
            }
        }

        private void CurrentNavigated(object sender, EventArgs e)
        {
            BackCommand.RaiseCanExecuteChanged();
            ForwardCommand.RaiseCanExecuteChanged();
            RefreshCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Shows a screen, unless the one shown refuses to be left; the one left is disposed.
        /// </summary>
        public void Navigate(object viewModel)
        {
            if (viewModel == null || ReferenceEquals(viewModel, CurrentViewModel)) return;
            if (CurrentViewModel is INavigateViewModel current && !current.CanNavigateAway(viewModel as INavigateViewModel))
                return;
            (CurrentViewModel as IDisposable)?.Dispose();
            CurrentViewModel = viewModel;
        }

        /// <summary>
        /// Opens the work-order search screen with the query and search context that a dashboard
        /// widget sent (WorkOrdersWidget), and runs the search; other services have no sender.
        /// </summary>
        private void OnSearchRequested(SearchRequestedMessage message)
        {
            if (!(message.SearchService is IWorkOrderSearchService))
                return;
            var screen = new WorkOrderSearchViewModel(message.SearchContext, message.Query);
            Navigate(screen);
            if (ReferenceEquals(CurrentViewModel, screen))
                screen.SearchCommand.Execute(null);
        }

        /// <summary>
        /// Opens the screen named by the parameter: the user's Dashboard, or the search screen of
        /// Assemblies, Components, WorkOrders, Shipments, MachineInspections or Queues.
        /// </summary>
        public DelegateCommand NavigateCommand => _navigateCommand ?? (_navigateCommand = new DelegateCommand(o =>
        {
            switch (o as string)
            {
                case "Dashboard":
                    Navigate(LoadDashboard());
                    break;
                case "Assemblies":
                    Navigate(new AssemblySearchViewModel(null));
                    break;
                case "Components":
                    Navigate(new ComponentSearchViewModel(null));
                    break;
                case "WorkOrders":
                    Navigate(new WorkOrderSearchViewModel(null));
                    break;
                case "Shipments":
                    Navigate(new ShipmentSearchViewModel(null));
                    break;
                case "MachineInspections":
                    Navigate(new MachineInspectionSearchViewModel(null));
                    break;
                case "Queues":
                    Navigate(new QueueSearchViewModelSM());
                    break;
            }
        }, o => !string.IsNullOrEmpty(CurrentUser.Username)
            // Work orders are offered only with a maintenance licence for the shop, as the query
            // groups show them (QueryService.GetQueryGroups).
            && (!"WorkOrders".Equals(o) || ServiceLocator.Instance.GetService<ILicenseService>().GetAllLicenses(CurrentUser.AARShopCode)?.Any(l => l.LicenseType == BRIRAVIK.Data.LicenseType.Maintenance) == true)));

        /// <summary>
        /// The dashboards that the System Manager saves for the user, else for the user's group,
        /// else for the "Default" group; the built-in dashboard when none is saved.
        /// </summary>
        private static DashboardContainerViewModel LoadDashboard()
        {
            var xml = ServiceLocator.Instance.GetService<IDashboardService>().GetUserDashboardSetting(CurrentUser.Username);
            if (string.IsNullOrWhiteSpace(xml))
                xml = Settings.GetString("DefaultDashboard/" + CurrentUser.GroupName);
            if (string.IsNullOrWhiteSpace(xml))
                xml = Settings.GetString("DefaultDashboard/Default");
            return string.IsNullOrWhiteSpace(xml) ? new DashboardContainerViewModel(true) : DashboardContainerViewModel.FromXML(xml);
        }

        public DelegateCommand BackCommand => _backCommand ?? (_backCommand = new DelegateCommand(
            o => (CurrentViewModel as INavigateViewModel)?.Back(),
            o => (CurrentViewModel as INavigateViewModel)?.CanGoBack() == true));

        public DelegateCommand ForwardCommand => _forwardCommand ?? (_forwardCommand = new DelegateCommand(
            o => (CurrentViewModel as INavigateViewModel)?.Forward(),
            o => (CurrentViewModel as INavigateViewModel)?.CanGoForward() == true));

        public DelegateCommand RefreshCommand => _refreshCommand ?? (_refreshCommand = new DelegateCommand(
            o => (CurrentViewModel as INavigateViewModel)?.Refresh(),
            o => CurrentViewModel is INavigateViewModel));

        /// <summary>
        /// Opens the System Manager (the shop's setup) in its window; with the name of a custom
        /// view as the parameter, that custom view is open in it for editing.
        /// </summary>
        public DelegateCommand SystemManagerCommand => _systemManagerCommand ?? (_systemManagerCommand = new DelegateCommand(
            o =>
            {
                _systemManager = new global::SystemManager.SystemManagerViewModel();
                try
                {
                    if (o is string customViewName)
                        _systemManager.SettingsViewModel.ManageCustomViewsViewModel.Edit(customViewName);
                    ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(_systemManager);
                }
                finally
                {
                    _systemManager = null;
                }
            },
            o => CurrentUser.HasPermission(Permission.CanManageConfiguration)));

        public DelegateCommand AboutCommand => _aboutCommand ?? (_aboutCommand = new DelegateCommand(
            o => ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new AboutViewModel())));

        public DelegateCommand GetHelpCommand => _getHelpCommand ?? (_getHelpCommand = new DelegateCommand(UpdateHelper.GetHelpCommandExecute));

        public DelegateCommand RequestFeatureCommand => _requestFeatureCommand ?? (_requestFeatureCommand = new DelegateCommand(UpdateHelper.RequestFeatureCommandExecute));

        public DelegateCommand GetLogsCommand => _getLogsCommand ?? (_getLogsCommand = new DelegateCommand(UpdateHelper.GetLogsCommandExecute));

        /// <summary>
        /// The entries that plug-ins in the Plugins folder add to the Tools and Settings menus.
        /// </summary>
        [ImportMany(typeof(IShopManagerTools))]
        public List<IShopManagerTools> ToolsMenuPlugins { get; set; }

        [ImportMany(typeof(IShopManagerSettings))]
        public List<IShopManagerSettings> SettingsMenuPlugins { get; set; }

        /// <summary>
        /// Runs the plug-in menu entry passed, when it allows at the click (nothing tells the menu
        /// when an entry's CanExecute changes).
        /// </summary>
        public DelegateCommand PluginMenuCommand => _pluginMenuCommand ?? (_pluginMenuCommand = new DelegateCommand(o =>
        {
            if (o is IShopManagerMenuItem entry && entry.CanExecute())
                entry.Execute();
        }));

        /// <summary>
        /// Logs the user out; the program then asks for a logon again.
        /// </summary>
        public DelegateCommand LogOutCommand => _logOutCommand ?? (_logOutCommand = new DelegateCommand(o =>
        {
            (CurrentViewModel as IDisposable)?.Dispose();
            CurrentViewModel = null;
            CurrentUser.Logout();
            OnPropertyChanged(nameof(Title));
        }, o => !string.IsNullOrEmpty(CurrentUser.Username)));

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
