using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using ShopManager.System_Manager.Documents.ShopSettings;
using ShopManager.ViewModel.ManageAccounts;
using ShopManager.ViewModel;

namespace SystemManager
{
    /// <summary>
    /// The System Manager's workspace: the setup documents open in it, the tool panes that open
    /// them, and the document and tool in use. Shown in SystemManageWindow.
    /// </summary>
    public class SystemManagerViewModel : BaseViewModel
    {
        private DocumentViewModel _activeDocument;
        private IToolViewModel _activeTool;
        private DelegateCommand _closeDocumentCommand;
        private DelegateCommand _saveDocumentCommand;
        private DelegateCommand _openShopSettingsCommand;
        private DelegateCommand _openStringResourcesCommand;
        private DelegateCommand _newImageCommand;
        private DelegateCommand _generateTemplateCommand;
        private DelegateCommand _importComponentsCommand;
        private DelegateCommand _importWheelsetsCommand;
        private DelegateCommand _importReportsCommand;
        private DelegateCommand _importReportFileCommand;
        private DelegateCommand _requestLicenseCommand;

        public SystemManagerViewModel()
        {
            Title = "System Manager";
            Documents = new ObservableCollection<DocumentViewModel>();
            // A document removed from the collection (by its own cancel or by a tool) stops being
            // the active one.
            Documents.CollectionChanged += (s, e) =>
            {
                if (ActiveDocument != null && !Documents.Contains(ActiveDocument))
                {
                    ActiveDocument = Documents.LastOrDefault();
                }
            };
            SettingsViewModel = new SettingsViewModel(this);
            Tools = new ObservableCollection<ToolViewModel>(SettingsViewModel.Tools);
            ActiveTool = Tools.FirstOrDefault();
        }

        public ObservableCollection<DocumentViewModel> Documents { get; }

        public ObservableCollection<ToolViewModel> Tools { get; }

        public SettingsViewModel SettingsViewModel { get; }

        public DocumentViewModel ActiveDocument
        {
            get { return _activeDocument; }
            set
            {
                if (Equals(value, _activeDocument))
                {
                    return;
                }
                _activeDocument = value;
                OnPropertyChanged();
                SaveDocumentCommand.RaiseCanExecuteChanged();
                CloseDocumentCommand.RaiseCanExecuteChanged();
            }
        }

        public IToolViewModel ActiveTool
        {
            get { return _activeTool; }
            set
            {
                if (Equals(value, _activeTool))
                {
                    return;
                }
                _activeTool = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Saves the document passed (or the active one) through its own Save.
        /// </summary>
        public DelegateCommand SaveDocumentCommand => _saveDocumentCommand ?? (_saveDocumentCommand = new DelegateCommand(
            o => (o as DocumentViewModel ?? ActiveDocument)?.Save(),
            o => (o as DocumentViewModel ?? ActiveDocument) != null));

        /// <summary>
        /// Closes the document passed (or the active one); the document is told with a false result.
        /// </summary>
        public DelegateCommand CloseDocumentCommand => _closeDocumentCommand ?? (_closeDocumentCommand = new DelegateCommand(
            o =>
            {
                var document = o as DocumentViewModel ?? ActiveDocument;
                if (document == null)
                {
                    return;
                }
                Documents.Remove(document);
                document.InvokeDocumentClosed(false);
            },
            o => (o as DocumentViewModel ?? ActiveDocument) != null));

        public DelegateCommand OpenShopSettingsCommand => _openShopSettingsCommand ?? (_openShopSettingsCommand = new DelegateCommand(
            o => Open(Documents.OfType<ShopSettingsConfigurationViewModel>().FirstOrDefault() ?? new ShopSettingsConfigurationViewModel(this, CurrentUser.AARShopCode)),
            o => CurrentUser.HasPermission(Permission.CanManageConfiguration)));

        /// <summary>
        /// Opens the translation of the interface text into the culture named by the parameter, or
        /// the current culture.
        /// </summary>
        public DelegateCommand OpenStringResourcesCommand => _openStringResourcesCommand ?? (_openStringResourcesCommand = new DelegateCommand(
            o =>
            {
                var culture = o as string ?? CultureInfo.CurrentCulture.Name;
                Open(Documents.OfType<StringResourcesViewModel>().FirstOrDefault(d => d.CurrentCulture == culture) ?? new StringResourcesViewModel(culture, this));
            },
            o => CurrentUser.HasPermission(Permission.CanManageConfiguration)));

        public DelegateCommand NewImageCommand => _newImageCommand ?? (_newImageCommand = new DelegateCommand(
            o => Open(new ImageSetupViewModel(this)),
            o => CurrentUser.HasPermission(Permission.CanManageConfiguration)));

        /// <summary>
        /// Writes an Excel template of the component types and elements picked in its dialog.
        /// </summary>
        public DelegateCommand GenerateTemplateCommand => _generateTemplateCommand ?? (_generateTemplateCommand = new DelegateCommand(
            o => ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new TemplateGeneratorViewModel()),
            o => CurrentUser.HasPermission(Permission.CanManageConfiguration)));

        /// <summary>
        /// Imports the components of a LORRANIA 6 JSON file.
        /// </summary>
        public DelegateCommand ImportComponentsCommand => _importComponentsCommand ?? (_importComponentsCommand = new DelegateCommand(
            o =>
            {
                var import = new ShopManager.ImportComponentsViewModel();
                ShowImport(import, "LORRANIA 6 JSON|*.json", import.Read);
            },
            o => CurrentUser.HasPermission(Permission.CreateComponent)));

        /// <summary>
        /// Imports the wheelsets of a LORRANIA 5 wheelset file.
        /// </summary>
        public DelegateCommand ImportWheelsetsCommand => _importWheelsetsCommand ?? (_importWheelsetsCommand = new DelegateCommand(
            o =>
            {
                var import = new ShopManager.ImportAssemblyViewModel();
                ShowImport(import, "LORRANIA 5 wheelset format|*.xml", import.Read);
            },
            o => CurrentUser.HasPermission(Permission.CreateComponent)));

        /// <summary>
        /// Imports a report file, or every report of a folder, under a category.
        /// </summary>
        public DelegateCommand ImportReportsCommand => _importReportsCommand ?? (_importReportsCommand = new DelegateCommand(
            o => ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new ImportReportsViewModel()),
            o => CurrentUser.HasPermission(Permission.ImportReports)));

        /// <summary>
        /// Imports one report file with its description (the Reports library's own dialog).
        /// </summary>
        public DelegateCommand ImportReportFileCommand => _importReportFileCommand ?? (_importReportFileCommand = new DelegateCommand(
            o => ServiceLocator.Instance.GetService<IDialogService>().ShowImportReportDialog(),
            o => CurrentUser.HasPermission(Permission.ImportReports)));

        /// <summary>
        /// Tells how to request a licence; it grants none.
        /// </summary>
        public DelegateCommand RequestLicenseCommand => _requestLicenseCommand ?? (_requestLicenseCommand = new DelegateCommand(
            o => ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new RequestLicenseViewModel())));

        /// <summary>
        /// Reads the file picked into the import's view model and shows its dialog.
        /// </summary>
        private static void ShowImport(object import, string filter, System.Action<string> read)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog { Filter = filter };
            if (dialog.ShowDialog() != true)
            {
                return;
            }
            read(dialog.FileName);
            ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(import);
        }

        /// <summary>
        /// Shows a document, adding it when it is not open yet.
        /// </summary>
        public void Open(DocumentViewModel document)
        {
            if (!Documents.Contains(document))
            {
                Documents.Add(document);
            }
            ActiveDocument = document;
        }
    }

    /// <summary>
    /// The setup tool panes of the System Manager, each reachable by name for the documents that
    /// refresh it after a save.
    /// </summary>
    public class SettingsViewModel
    {
        public SettingsViewModel(SystemManagerViewModel workspace)
        {
            ManageQueuesViewModel = new ManageQueuesViewModel(workspace) { Title = "Queues" };
            ManageRunRatesViewModel = new ManageRunRatesViewModel(workspace) { Title = "Run Rates" };
            ManageCustomViewsViewModel = new ManageCustomViewsViewModel(workspace, null);
            ManageDashboardContainersViewModel = new ManageDashboardContainersViewModel(workspace) { Title = "Dashboards" };
            ManageShippingCarriersViewModel = new ManageShippingCarriersViewModel(workspace, CurrentUser.AARShopCode) { Title = "Shipping Carriers" };
            ManageAccountsViewModel = new ManageAccountsViewModel(workspace, CurrentUser.AARShopCode) { Title = "Accounts" };
            ManageImagesViewModel = new ManageImagesViewModel(workspace) { Title = "Images" };
            ManageComponentTypesViewModel = new ManageComponentTypesViewModel(workspace) { Title = "Component Types" };
        }

        public ManageQueuesViewModel ManageQueuesViewModel { get; }

        public ManageRunRatesViewModel ManageRunRatesViewModel { get; }

        public ManageCustomViewsViewModel ManageCustomViewsViewModel { get; }

        public ManageDashboardContainersViewModel ManageDashboardContainersViewModel { get; }

        public ManageShippingCarriersViewModel ManageShippingCarriersViewModel { get; }

        public ManageAccountsViewModel ManageAccountsViewModel { get; }

        public ManageComponentTypesViewModel ManageComponentTypesViewModel { get; }

        /// <summary>
        /// The saved images; ImageSetupViewModel refreshes it after a save.
        /// </summary>
        public ManageImagesViewModel ManageImagesViewModel { get; }

        public ToolViewModel[] Tools => new ToolViewModel[]
        {
            ManageQueuesViewModel, ManageRunRatesViewModel, ManageCustomViewsViewModel,
            ManageAccountsViewModel, ManageImagesViewModel,
            ManageComponentTypesViewModel,
            ManageDashboardContainersViewModel, ManageShippingCarriersViewModel
        };
    }
}
