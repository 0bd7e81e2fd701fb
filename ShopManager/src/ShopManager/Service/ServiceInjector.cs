/*
 * Fills the process-wide ServiceLocator at start-up with one concrete instance per service
 * interface, most of them Db-prefixed implementations. InjectServices registers the resource
 * service first and loads the display culture right after. It then adds the remaining services in
 * a fixed order, building the inspection, component, assembly and document services with the
 * current user's AARShopCode. The dialog service is registered and immediately set up through
 * ConfigureDialogServices, which maps dialog view models to their windows, loads dashboard
 * plug-ins and registers the Reports widget type. A Settings flag picks between the report-server
 * and the database report service.
 */
using BRIRAVIK.Services;
using ShopManager.View.Dialogs;
using ShopManager.AssemblyBuilder;
using BRIRAVIK.Common.Views;
using BRIRAVIK.Common.ViewModels.Edit;
using BRIRAVIK.Common.Views.Dialogs;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.ViewModels.Reports;
using ShopManager.AssemblyBuilder.ViewModels;
using BRIRAVIK.Common;
using ShopManager.View;
using ShopManager.ViewModel;
using ShopManager.ViewModel.Search;
using ShopManager.ViewModel.Shipments;
using ShopManager.ViewModel.ShiftScheduler;
using System.Diagnostics;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Dashboard;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.CommonServices;
using BRIRAVIK.Services.CommonServices.Implementations;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Services.Services.Interfaces;
using ShopManager.System_Manager.Documents.Components_and_Elements.ViewModels;
using ShopManager.System_Manager.Documents.Components_and_Elements.Views;
using ShopManager.System_Manager.Documents.ShopSettings;
using ShopManager.ViewModel.Reports;
using ALRATRA.Logging;

namespace ShopManager.Service {
    public static class ServiceInjector {
        /// <summary>
        /// ILicenseService is added at two points, once before the culture loads and again near the
        /// end, each time as a new DbLicenseService.
        /// </summary>
        public static void InjectServices() {
            var timer = Stopwatch.StartNew();

            // Kept in a local as well as registered, because LoadCulture below is called on this
            // same instance.
            var resourceService = new DbResourceService();
            ServiceLocator.Instance.AddService<IResourceService>(resourceService);

            timer.Restart();

            ServiceLocator.Instance.AddService<ILicenseService>(new DbLicenseService());

            timer.Restart();

            // The Settings value, falling back to resourceService.DefaultCulture, is passed as the
            // fallback to the Preferences lookup, so a user preference outranks the setting and
            // the setting outranks the default. C# evaluates the argument first, so Settings is
            // read even when a preference exists.
            resourceService.LoadCulture(Preferences.GetString("Culture", Settings.GetString("Culture", resourceService.DefaultCulture)));

            ServiceLocator.Instance.AddService<IElementDescriptionService>(new DbElementDescriptionService());

            timer.Restart();

            // LoadImages is set in the initializer before the instance goes into the locator, so
            // the registered assembly configuration service has image loading switched on from the
            // start.
            ServiceLocator.Instance.AddService<IAssemblyConfigurationService>(new DbAssemblyConfigurationService {
                LoadImages = true
            });

            timer.Restart();

            // The inspection, component, assembly and document services are constructed with the
            // current user's AARShopCode, so BRIRAVIK.Security.CurrentUser must already be set before
            // this method runs.
            ServiceLocator.Instance.AddService<IComponentInspectionService>(new DbComponentInspectionService(BRIRAVIK.Security.CurrentUser.AARShopCode));

            timer.Restart();

            ServiceLocator.Instance.AddService<IAssemblyInspectionService>(new DbAssemblyInspectionService(BRIRAVIK.Security.CurrentUser.AARShopCode));

            timer.Restart();

            ServiceLocator.Instance.AddService<IMachineInspectionService>(new DbMachineInspectionService(BRIRAVIK.Security.CurrentUser.AARShopCode));

            timer.Restart();

            ServiceLocator.Instance.AddService<IComponentService>(new DbComponentService(BRIRAVIK.Security.CurrentUser.AARShopCode));

            timer.Restart();

            ServiceLocator.Instance.AddService<IAssemblyService>(new DbAssemblyService(BRIRAVIK.Security.CurrentUser.AARShopCode));

            timer.Restart();

            ServiceLocator.Instance.AddService<IDialogService>(new DialogService());

            timer.Restart();

            // Also loads the dashboard plug-ins, so that happens here, before IUserService, the
            // report service and every later service are registered.
            ConfigureDialogServices();

            timer.Restart();

            ServiceLocator.Instance.AddService<IUserService>(new DbUserService());

            timer.Restart();

            // GetBool is given false as its fallback, so without a UseReportServer setting the
            // database report service is used. Exactly one IReportService is registered on either
            // path, and the choice is logged.
            if (Settings.GetBool("UseReportServer", false)) {
                Logger.LogInfo("Report Server Enabled", "InjectServices");
                ServiceLocator.Instance.AddService<IReportService>(new SsrsReportService());
            } else {
                Logger.LogInfo("Report Server Disabled - using Database Reports", "InjectServices");
                ServiceLocator.Instance.AddService<IReportService>(new DbReportService());
            }

            timer.Restart();

            ServiceLocator.Instance.AddService<IShopService>(new DbShopService());

            timer.Restart();

            ServiceLocator.Instance.AddService<IAccountService>(new DbAccountService());

            timer.Restart();


            ServiceLocator.Instance.AddService<IImageService>(new DbImageService());

            timer.Restart();

            ServiceLocator.Instance.AddService<IWorkOrderSearchService>(new WorkOrderSearchService());

            timer.Restart();

            ServiceLocator.Instance.AddService<IShipmentService>(new DbShipmentService());

            timer.Restart();

            ServiceLocator.Instance.AddService<IQueryService>(new QueryService());

            timer.Restart();

            ServiceLocator.Instance.AddService<IShiftSchedulingService>(new DbShiftSchedulingService());

            ServiceLocator.Instance.AddService<ICustomViewService>(new DbCustomViewService());

            timer.Restart();

            ServiceLocator.Instance.AddService<IOeeService>(new DbOeeService());

            ServiceLocator.Instance.AddService<IDocumentService>(new DbDocumentService(BRIRAVIK.Security.CurrentUser.AARShopCode));

            ServiceLocator.Instance.AddService<IXmlService>(new XmlService());

            ServiceLocator.Instance.AddService<ILocationService>(new DbLocationService());

            ServiceLocator.Instance.AddService<ILicenseService>(new DbLicenseService());

            ServiceLocator.Instance.AddService<IDowntimeService>(new DbDowntimeService());

            ServiceLocator.Instance.AddService<IDashboardService>(new DbDashboardService());

            ServiceLocator.Instance.AddService<IQueueService>(new DbQueueService());

            ServiceLocator.Instance.AddService<IEmailService>(new DbEmailService());

            ServiceLocator.Instance.AddService<IMaterialService>(new DbMaterialService());
        }

        /// <summary>
        /// Maps each dialog view model type to the window type that displays it, and makes the
        /// program's Reports widget a known dashboard type. It requires the IDialogService to
        /// already be in the locator, which InjectServices ensures by registering it first.
        /// </summary>
        public static void ConfigureDialogServices() {
            // Fetched once from the locator and reused for every Register call below.
            var dialogService = ServiceLocator.Instance.GetService<IDialogService>();

            // each consumer of IDialogService must have a 1-1 mapping for
            // viewmodel/view:
            dialogService.Register(typeof(ManageUsersViewModel), typeof(View.ManageUsersDialog));
            // Each call links one view model type to one view type. A new dialog needs its own
            // pair added to this list.
            dialogService.Register(typeof(AboutViewModel), typeof(AboutDialog));
            dialogService.Register(typeof(DisplayReportViewModel), typeof(View.ReportView));
            dialogService.Register(typeof(EditComponentViewModel), typeof(EditComponentDialog));
            dialogService.Register(typeof(EditAssemblyViewModel), typeof(EditAssemblyDialog));
            dialogService.Register(typeof(EditMountDataViewModel), typeof(EditMountDataDialog));
            dialogService.Register(typeof(AssemblyBuilderSetupViewModel), typeof(AssemblyBuilderDialog));
            dialogService.Register(typeof(EditWorkOrderViewModel), typeof(EditWorkOrderDialog));
            dialogService.Register(typeof(ManageSearchServiceSettingsViewModel), typeof(ManageSearchServiceSettingsDialog));
            dialogService.Register(typeof(QueriesSetupViewModel), typeof(View.ManageQueriesDialog));
            dialogService.Register(typeof(DemountDialogViewModel), typeof(View.Dialogs.DemountDialog));
            // Some views are written with their full namespace and others rely on the using
            // directives; either way the type is fixed at compile time.
            dialogService.Register(typeof(MountDataDetailsViewModel), typeof(ShopManager.View.Dialogs.MountDataDetailsView));
            dialogService.Register(typeof(RegistrationStatusViewModel), typeof(ViewRegistrationDialog));
            // View models in the SystemManager namespace are paired with window types as well as
            // dialogs, such as SystemManageWindow and ManageExceptionWindow.
            dialogService.Register(typeof(SystemManager.SystemManagerViewModel), typeof(SystemManageWindow));
            dialogService.Register(typeof(ManageServersViewModel), typeof(ManageServersDialog));
            dialogService.Register(typeof(EditComponentInspectionViewModel), typeof(EditComponentInspectionDialog));
            dialogService.Register(typeof(EditAssemblyInspectionViewModel), typeof(EditAssemblyInspectionDialog));
            dialogService.Register(typeof(EditShipmentDetailsViewModel), typeof(EditShipmentDialog));
            dialogService.Register(typeof(EditMachineInspectionViewModel), typeof(EditMachineInspectionDialog));
            dialogService.Register(typeof(InboundShipmentViewModel), typeof(ShopManager.View.Dialogs.InboundShipmentView));
            dialogService.Register(typeof(NoteViewModel), typeof(ShopManager.View.Dialogs.EditNoteDialog));
            dialogService.Register(typeof(SearchPopupViewModel), typeof(ShopManager.View.Dialogs.SearchPopupDialog));
            dialogService.Register(typeof(ImportReportsViewModel), typeof(ImportReportsDialog));
            dialogService.Register(typeof(ShopManager.ViewModel.DocumentManagerViewModel), typeof(ShopManager.View.Dialogs.DocumentManagerDialog));
            dialogService.Register(typeof(ShopManager.ViewModel.ShiftScheduler.ShiftSchedulerSetupViewModel), typeof(ShopManager.View.Dialogs.ShiftSchedulerDialog));
            dialogService.Register(typeof(TestBusinessRuleViewModel), typeof(TestBusinessRuleDialog));
            dialogService.Register(typeof(EditComponentRecallViewModel), typeof(EditComponentRecallView));
            dialogService.Register(typeof(TestConditionViewModel), typeof(TestConditionView));
            dialogService.Register(typeof(SelectBusinessRulesViewModel), typeof(SelectBusinessRulesView));
            dialogService.Register(typeof(ShowDownloadReportsViewModel), typeof(ShowDownloadReportsView));
            dialogService.Register(typeof(ShowImportRecallsViewModel), typeof(ShowImportRecallsView));
            dialogService.Register(typeof(LicenseSetupViewModel), typeof(LicenseManagerView));
            dialogService.Register(typeof(ChartSettingsViewModel), typeof(ChartSettingsDialog));
            dialogService.Register(typeof(AuditArchiveViewModel), typeof(AuditArchiveDialog));
            dialogService.Register(typeof(PermissionIsRequiredViewModel), typeof(PermissionIsRequiredDialog));
            dialogService.Register(typeof(SharedWidgetsSetupViewModel), typeof(ManageSharedWidgets));
            dialogService.Register(typeof(DowntimeManagerViewModel), typeof(DowntimeManagerDialog));
            dialogService.Register(typeof(MaterialsSetupViewModel), typeof(ManageMaterialsDialog));
            dialogService.Register(typeof(ScrapReasonDialogViewModel), typeof(ScrapReasonDialog));
            dialogService.Register(typeof(ComponentNotesViewModel), typeof(ComponentNotes));
            dialogService.Register(typeof(SystemManager.TemplateGeneratorViewModel), typeof(SystemManager.TemplateGeneratorDialog));
            dialogService.Register(typeof(SystemManager.ManageExceptionViewModel), typeof(SystemManager.ManageExceptionWindow));
            dialogService.Register(typeof(ImportComponentsViewModel), typeof(ImportComponentsDialog));
            // ImportAssemblyViewModel opens ImportWheelsetDialog, because the pairing follows the
            // types given here and not any likeness of names.
            dialogService.Register(typeof(ImportAssemblyViewModel), typeof(ImportWheelsetDialog));
            dialogService.Register(typeof(ReportsSetupViewModel), typeof(View.ManageReportsView));
            dialogService.Register(typeof(RequestLicenseViewModel), typeof(RequestLicenseDialog));
            dialogService.Register(typeof(SplitComponentViewModel), typeof(SplitComponentDialog));
            dialogService.Register(typeof(MergeComponentViewModel), typeof(MergeComponentDialog));
            dialogService.Register(typeof(CopyMachineFromShopViewModel), typeof(CopyMachineFromShopDialog));
            dialogService.Register(typeof(RequestFeatureViewModel), typeof(RequestFeatureDialog));
            dialogService.Register(typeof(AssociationSearchViewModel), typeof(AssociationSearchDialog));
            dialogService.Register(typeof(ShopSettingsConfigurationViewModel), typeof(ShopSettingsConfigurationView));
            dialogService.Register(typeof(AssociationHistoryViewModel), typeof(AssociationHistoryDialog));
            dialogService.Register(typeof(EditReportsViewModel), typeof(EditReportsView));
            dialogService.Register(typeof(SystemManager.ManageLookupViewModel), typeof(SystemManager.ManageLookupWindow));
            // The expression editor pair comes from BRIRAVIK.Common and is written with full
            // names. It is the last dialog mapping before the dashboard setup.
            dialogService.Register(typeof(BRIRAVIK.Common.ExpressionEditor.ExpressionEditorViewModel), typeof(BRIRAVIK.Common.ExpressionEditor.ExpressionEditorDialog));
            // The System Manager offers the Reports widget on the dashboards that it and View >
            // Dashboard read; it reads back only as a known type, added after the plug-ins' (as
            // FromXML loads them) at the start, before either reads one.
            DashboardPluginManager.Instance.LoadPlugins();
            // The Contains check keeps ReportListWidget from being added twice if this method runs
            // more than once.
            if (!DashboardList.IncludeTypes.Contains(typeof(ReportListWidget)))
                DashboardList.IncludeTypes.Add(typeof(ReportListWidget));
        }
    }
}
