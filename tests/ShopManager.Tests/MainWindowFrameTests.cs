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
using ShopManager.ViewModel;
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
            // The System Manager's dashboard setup offers the widget and adds it to the known types.
            if (!DashboardList.IncludeTypes.Contains(typeof(ReportListWidget)))
                DashboardList.IncludeTypes.Add(typeof(ReportListWidget));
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
    }
}
