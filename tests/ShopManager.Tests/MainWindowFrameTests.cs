using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Windows;
using BRIRAVIK.Dashboard;
using BRIRAVIK.Plugins.Interfaces;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.ViewModels.Reports;
using BRIRAVIK.ViewModels;
using ShopManager.Service;
using ShopManager.ViewModel;
using SystemManager;
using Xunit;

namespace ShopManager.Tests
{
    /// <summary>
    /// A Tools menu entry of a plug-in; Execute leaves its name in the app domain, since the copy
    /// loaded from the Plugins folder may be another type than this one.
    /// </summary>
    [Export(typeof(IShopManagerTools))]
    public class ResetCounterTool : IShopManagerTools
    {
        public string DisplayName => "Reset press counter";
        public bool CanExecute() => true;
        public void Execute() => AppDomain.CurrentDomain.SetData("ExecutedPluginEntry", DisplayName);
    }

    [Export(typeof(IShopManagerSettings))]
    public class LockedSetting : IShopManagerSettings
    {
        public string DisplayName => "Press limits";
        public bool CanExecute() => false;
        public void Execute() => AppDomain.CurrentDomain.SetData("ExecutedPluginEntry", DisplayName);
    }

    public class MainWindowFrameTests
    {
        /// <summary>
        /// A layout with the program's Reports widget, as the System Manager saves it, opens from
        /// View > Dashboard with the widget in place and its reports listed.
        /// </summary>
        [WpfFact]
        public void ADashboardWithAReportsWidgetIsSavedAndLoadedBack()
        {
            if (Application.Current == null)
                new Application();
            ServiceLocator.Instance.AddService(Fake<IDialogService>.Of(call => null));
            ServiceLocator.Instance.AddService(Fake<IReportService>.Of(call => new List<ReportDetailsViewModel> { new ReportDetailsViewModel { Name = "Scrap by reason" } }));
            ServiceInjector.ConfigureDialogServices();
            var saved = new DashboardContainerViewModel(true);
            var dashboard = saved.SelectedDashboard;
            dashboard.Widgets.Add(new ReportListWidget(dashboard) { Title = "Reports", Size = new WidgetSize(2, 1), Position = new WidgetPosition(1, 0) });
            dashboard.Widgets.Add(new StaticTextWidget(dashboard) { Text = "Safety first", Position = new WidgetPosition(0, 0) });
            var xml = saved.ToXML();
            ServiceLocator.Instance.AddService(Fake<IDashboardService>.Of(call => xml));
            var window = new MainWindowViewModel();

            window.NavigateCommand.Execute("Dashboard");

            var widgets = ((DashboardContainerViewModel)window.CurrentViewModel).Dashboards.Single().Widgets;
            var reports = Assert.IsType<ReportListWidget>(widgets[0]);
            Assert.Equal(("Reports", 1, 2), (reports.Title, reports.Position.Column, reports.Size.ColumnSpan));
            Assert.Equal("Scrap by reason", reports.Reports.Single().Name);
            Assert.Equal("Safety first", Assert.IsType<StaticTextWidget>(widgets[1]).Text);
        }

        /// <summary>
        /// In a session that opens the System Manager before View > Dashboard, a user's dashboard
        /// with the Reports widget opens for editing and is saved with the widget.
        /// </summary>
        [WpfFact]
        public void ADashboardWithAReportsWidgetOpenedFirstInTheSystemManagerIsSaved()
        {
            if (Application.Current == null)
                new Application();
            ServiceLocator.Instance.AddService(Fake<IDialogService>.Of(call => null));
            ServiceLocator.Instance.AddService(Fake<IReportService>.Of(call => new List<ReportDetailsViewModel>()));
            // A new session: the program's start alone has made the widget a known type.
            DashboardList.IncludeTypes.Remove(typeof(ReportListWidget));
            ServiceInjector.ConfigureDialogServices();
            var stored = new DashboardContainerViewModel(true);
            stored.SelectedDashboard.Widgets.Add(new ReportListWidget(stored.SelectedDashboard) { Title = "Reports", Size = new WidgetSize(1, 1), Position = new WidgetPosition(0, 0) });
            var xml = stored.ToXML();
            string saved = null;
            ServiceLocator.Instance.AddService(Fake<IShopService>.Of(call => new List<Machine>()));
            ServiceLocator.Instance.AddService(Fake<IUserService>.Of(call => call.MethodName == nameof(IUserService.GetUsers)
                ? new List<UserViewModel> { new UserViewModel { Name = "jsmith" } }
                : call.MethodName == nameof(IUserService.GetUserGroupNames) ? (object)new List<string>() : null));
            ServiceLocator.Instance.AddService(Fake<IDashboardService>.Of(call =>
            {
                if (call.MethodName == nameof(IDashboardService.SetUserDashboard))
                    saved = (string)call.Args[2];
                return call.MethodName == nameof(IDashboardService.GetUserDashboardSetting) ? xml : (object)new List<string> { "jsmith" };
            }));
            var workspace = SystemManagerTests.Workspace();
            var pane = new ManageDashboardContainersViewModel(workspace);

            pane.EditDashboardCommand.Execute(((PocoShopManagerApplicationGroup)pane.ApplicationGroups.Last()).Existing.Single());
            // Saving goes on to the shop's settings in the database, which isn't here.
            Record.Exception(() => workspace.ActiveDocument.Save());

            Assert.Single(DashboardContainerViewModel.FromXML(saved).Dashboards.SelectMany(d => d.Widgets).OfType<ReportListWidget>());
        }

        /// <summary>
        /// The entries of a plug-in DLL in the Plugins folder beside the program are in the Tools
        /// and Settings menus; an entry runs only when it allows.
        /// </summary>
        [Fact]
        public void APluginMenuEntryInThePluginsFolderIsFoundAndRunWhenItAllows()
        {
            var plugins = Path.Combine(Path.GetDirectoryName(typeof(MainWindowViewModel).Assembly.Location), "Plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(ResetCounterTool).Assembly.Location, Path.Combine(plugins, "PressTools.dll"), true);
            try
            {
                var window = new MainWindowViewModel();

                var tool = window.ToolsMenuPlugins.Single();
                var setting = window.SettingsMenuPlugins.Single();
                Assert.Equal(("Reset press counter", "Press limits"), (tool.DisplayName, setting.DisplayName));
                window.PluginMenuCommand.Execute(tool);
                window.PluginMenuCommand.Execute(setting);
                Assert.Equal("Reset press counter", AppDomain.CurrentDomain.GetData("ExecutedPluginEntry"));
            }
            finally
            {
                // The loaded copy stays locked until the process ends.
                try { Directory.Delete(plugins, true); } catch (Exception) { }
            }
        }

        /// <summary>
        /// A DLL in the Plugins folder that is no .NET assembly (a native library) is skipped:
        /// the window is still built and the plug-ins beside it still add their entries.
        /// </summary>
        [Fact]
        public void ADllInThePluginsFolderThatIsNoAssemblyIsSkipped()
        {
            var plugins = Path.Combine(Path.GetDirectoryName(typeof(MainWindowViewModel).Assembly.Location), "Plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(ResetCounterTool).Assembly.Location, Path.Combine(plugins, "PressTools.dll"), true);
            File.WriteAllBytes(Path.Combine(plugins, "Native.dll"), new byte[] { 0x4D, 0x5A, 0, 0, 1, 2, 3, 4 });
            try
            {
                var window = new MainWindowViewModel();

                Assert.Equal("Reset press counter", window.ToolsMenuPlugins.Single().DisplayName);
            }
            finally
            {
                try { Directory.Delete(plugins, true); } catch (Exception) { }
            }
        }
    }
}
