/*
 * Checks the dashboard view models: saving and loading dashboards as XML, including older type
 * names and plugin widgets, leaving a dashboard that is in edit mode, copying dashboards,
 * importing widgets onto taken cells, production totals, takt-time station matching and the
 * count-up/down timer. A WPF Application with a running dispatcher is started once, on a
 * background STA thread kept in a static field. Each test instance first registers a dialog
 * service whose lambda returns null. Tests that need other service answers register their own
 * fakes in ServiceLocator.Instance.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml.Serialization;
using BRIRAVIK.Dashboard.ViewModel.Widgets;
using BRIRAVIK.Plugins.Interfaces;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Xunit;

namespace BRIRAVIK.Dashboard.Tests
{
    public class WidgetTests
    {
        /// <summary>
        /// Started is filled once, when the class's statics are initialized. The constructor reads
        /// it so that initialization is certain to happen before any test body runs.
        /// </summary>
        private static readonly object Started = StartApplication();

        public WidgetTests()
        {
            GC.KeepAlive(Started);
            // Loading a container looks for plugins and reports their errors in a message box.
            ServiceLocator.Instance.AddService(Fake<IDialogService>.Of(call => null));
        }

        /// <summary>
        /// The program's WPF application, with its dispatcher running on a thread of its own, as
        /// the widgets' change notifications need.
        /// </summary>
        private static object StartApplication()
        {
            // The thread creates the Application, signals, then runs the dispatcher loop. Waiting
            // on ready means the caller goes on only after the Application exists.
            var ready = new ManualResetEventSlim();
            var thread = new Thread(() =>
            {
                // OnExplicitShutdown keeps the application running with no window open.
                new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
                ready.Set();
                Dispatcher.Run();
            }) { IsBackground = true };
            // WPF needs its UI thread to be STA, and that must be set before Start.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
            // The thread is returned only so that the static field holds on to it.
            return thread;
        }

        /// <summary>
        /// Calls value up to 100 times, 100 ms apart (about 10 seconds), and returns the first
        /// non-null result, or null if none comes.
        /// </summary>
        private static T WaitFor<T>(Func<T> value) where T : class
        {
            T result = null;
            for (var i = 0; i < 100 && (result = value()) == null; i++) Thread.Sleep(100);
            return result;
        }

        [WpfFact]
        public void ADashboardSavedAsXmlLoadsBackWithItsWidgetsKindsPlacesAndSettings()
        {
            var container = new DashboardContainerViewModel(true);
            var dashboard = container.SelectedDashboard;
            dashboard.Widgets.Add(new StaticTextWidget(dashboard) { Title = "Notice", Text = "Safety first", FontSize = 30, Position = new WidgetPosition(0, 0) });
            dashboard.Widgets.Add(new CountUpDownTimerWidget(dashboard) { Title = "Shutdown", Prefix = "Shutdown in", TargetDate = new DateTime(2030, 1, 2), CountDown = true, Position = new WidgetPosition(1, 0) });
            dashboard.Widgets.Add(new PieChartWidget(dashboard) { Title = "Scrap", OtherThresholdPercent = 5, Position = new WidgetPosition(2, 0) });
            dashboard.Widgets.Add(new ProductionTotalsWidget(dashboard)
            {
                Title = "Output",
                DisplayType = "Bar Chart",
                // As adding a widget gives it, the one size it has no default for.
                Size = new WidgetSize(1, 1),
                Position = new WidgetPosition(4, 1),
                Groups = new List<ProductionTotalsGroup> { Group("Presses", 3) }
            });

            // Saved and loaded in one step, so every value checked below has passed through the
            // XML.
            var loaded = DashboardContainerViewModel.FromXML(container.ToXML()).Dashboards.Single();

            // The container's default dashboard comes back under its name "Main".
            Assert.Equal("Main", loaded.Name);
            Assert.Equal(new[] { typeof(StaticTextWidget), typeof(CountUpDownTimerWidget), typeof(PieChartWidget), typeof(ProductionTotalsWidget) },
                loaded.Widgets.Select(w => w.GetType()));
            // The totals widget's 1x1 is set explicitly; the other sizes are the widgets'
            // defaults, 2x2 for the pie chart and 1x1 for the text and timer.
            Assert.Equal(new[] { "0,0 1x1", "1,0 1x1", "2,0 2x2", "4,1 1x1" },
                loaded.Widgets.Select(w => $"{w.Position.Column},{w.Position.Row} {w.Size.ColumnSpan}x{w.Size.RowSpan}"));
            // Each loaded widget points back to the loaded dashboard, not to the one that was
            // saved.
            Assert.All(loaded.Widgets, w => Assert.Same(loaded, w.Dashboard));
            var text = (StaticTextWidget)loaded.Widgets[0];
            Assert.Equal(("Notice", "Safety first", 30.0), (text.Title, text.Text, text.FontSize));
            var timer = (CountUpDownTimerWidget)loaded.Widgets[1];
            Assert.Equal(("Shutdown in", new DateTime(2030, 1, 2), true), (timer.Prefix, timer.TargetDate, timer.CountDown));
            Assert.Equal(5, ((PieChartWidget)loaded.Widgets[2]).OtherThresholdPercent);
            var totals = (ProductionTotalsWidget)loaded.Widgets[3];
            Assert.Equal("Bar Chart", totals.DisplayType);
            Assert.Equal("Presses", totals.Groups.Single().Label);
            // Stations are kept by machine; only the machine number, 3, is checked.
            Assert.Equal(new short[] { 3 }, totals.Groups.Single().Stations.Select(s => s.Machine.MachineNumber));
        }

        [WpfFact]
        public void LeavingADashboardInEditModeAsksFirstAndEndsItsEditingOnlyWhenContinued()
        {
            var answer = "Cancel";
            // The lambda reads answer when the dialog is shown, so changing answer later changes
            // the reply.
            ServiceLocator.Instance.AddService(Fake<IDialogService>.Of(call => answer));
            var container = new DashboardContainerViewModel(true);
            var main = container.SelectedDashboard;
            var line2 = new Dashboard { Name = "Line 2" };
            container.Dashboards.Add(line2);
            main.EditMode = true;

            // With "Cancel" the switch is refused: the selection stays on main and edit mode stays
            // on.
            container.SelectedDashboard = line2;
            Assert.Same(main, container.SelectedDashboard);
            Assert.True(main.EditMode);

            answer = "Continue";
            // With "Continue" the switch goes ahead and main's editing is ended.
            container.SelectedDashboard = line2;
            Assert.Same(line2, container.SelectedDashboard);
            Assert.False(main.EditMode);
        }

        [WpfFact]
        public void ACopiedDashboardHasWidgetsOfItsOwn()
        {
            var container = new DashboardContainerViewModel(true);
            var main = container.SelectedDashboard;
            main.Widgets.Add(new StaticTextWidget(main) { Text = "Safety first", Position = new WidgetPosition(1, 0) });

            // The command copies the given dashboard into a new one at index 1.
            container.CopyDashboardsCommand.Execute(main);

            var copy = (StaticTextWidget)container.Dashboards[1].Widgets.Single();
            // NotSame and the Dashboard check together show the widget was copied and re-parented,
            // not shared.
            Assert.NotSame(main.Widgets[0], copy);
            Assert.Same(container.Dashboards[1], copy.Dashboard);
            Assert.Equal(("Safety first", 1, 0), (copy.Text, copy.Position.Column, copy.Position.Row));
        }

        [WpfFact]
        public void AnOldSavedLayoutWithTheOldTypeNamesLoads()
        {
            var list = new DashboardList { new Dashboard { Name = "Line 1" } };
            list[0].Widgets.Add(new CountUpDownTimerWidget(list[0]) { Title = "Since the last accident", TargetDate = new DateTime(2020, 5, 1), Position = new WidgetPosition(2, 1) });
            // As an older version saved it: under the program's namespace, and the timer under its
            // former name.
            var xml = list.ToXML().Replace("BRIRAVIK.Dashboard", "ShopManager.ViewModel").Replace("CountUpDownTimerWidget", "CountdownTimerWidget");

            // Both the old namespace and the old type name have to map onto the current types for
            // this to load.
            var dashboard = DashboardContainerViewModel.FromXML(xml).Dashboards.Single();

            Assert.Equal("Line 1", dashboard.Name);
            var timer = Assert.IsType<CountUpDownTimerWidget>(dashboard.Widgets.Single());
            Assert.Equal(("Since the last accident", new DateTime(2020, 5, 1), 2, 1), (timer.Title, timer.TargetDate, timer.Position.Column, timer.Position.Row));
            // The loaded timer points back to its own loaded dashboard.
            Assert.Same(dashboard, timer.Dashboard);
        }

        [WpfFact]
        public void AWidgetPluginInThePluginsFolderIsFoundAndCreated()
        {
            // The Plugins folder beside the entry assembly gets this test assembly, which exports
            // GaugePlugin, copied in as Gauge.dll.
            var plugins = Path.Combine(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location), "Plugins");
            Directory.CreateDirectory(plugins);
            File.Copy(typeof(GaugePlugin).Assembly.Location, Path.Combine(plugins, "Gauge.dll"), true);
            try
            {
                // LoadPlugins scans that folder; the plugin is then known by its exported metadata
                // name, "Test gauge".
                DashboardPluginManager.Instance.LoadPlugins();

                Assert.Contains("Test gauge", DashboardPluginManager.Instance.PluginNames);
                var dashboard = new Dashboard { Name = "Gauges" };
                var widget = new PluginWidget(dashboard) { Title = "Press gauge", PluginName = "Test gauge", Position = new WidgetPosition(0, 0) };
                // Compared by full name, since a plugin loaded from the copied file comes from
                // another assembly and so is a different Type object.
                Assert.Equal(typeof(GaugePlugin).FullName, widget.Plugin.GetType().FullName);
                Assert.Equal("Press gauge", widget.Plugin.Title);
                // Refresh sets Description to "refreshed", showing calls reach the loaded plugin
                // instance.
                widget.Refresh();
                Assert.Equal("refreshed", widget.Plugin.Description);

                // Its saved layout loads in a new session, where nothing has loaded the plugins yet.
                dashboard.Widgets.Add(widget);
                var xml = new DashboardList { dashboard }.ToXML();
                // Clearing DashboardWidgetPlugins leaves the load below to find the plugin again
                // by itself.
                DashboardPluginManager.Instance.DashboardWidgetPlugins = null;
                var loaded = (PluginWidget)DashboardContainerViewModel.FromXML(xml).Dashboards.Single().Widgets.Single();
                Assert.Equal((typeof(GaugePlugin).FullName, "Press gauge"), (loaded.Plugin.GetType().FullName, loaded.Plugin.Title));
            }
            finally
            {
                // The loaded copy stays locked until the process ends.
                try { Directory.Delete(plugins, true); } catch (Exception) { }
            }
        }

        [WpfFact]
        public void AWidgetImportedOntoATakenCellMovesToTheNextFreeCellOfItsTargetDashboard()
        {
            var file = new Dashboard { Name = "Line" };
            var imported = new StaticTextWidget(file) { Position = new WidgetPosition(0, 0) };
            file.Widgets.Add(imported);
            file.Widgets.Add(new StaticTextWidget(file) { Position = new WidgetPosition(0, 1) });
            var line1 = new Dashboard { Name = "Line 1" };
            line1.Widgets.Add(new StaticTextWidget(line1) { Position = new WidgetPosition(0, 0) });
            var import = new ImportWidgetsViewModel(new DashboardList { line1 }) { WidgetsToImport = new List<ImportWidget> { new ImportWidget { Widget = imported, Dashboard = "Line 1" } } };

            import.ImportCommand.Execute(null);

            Assert.Same(line1, imported.Dashboard);
            Assert.Equal((0, 1), (imported.Position.Column, imported.Position.Row));
            Assert.Equal(2, line1.Widgets.Count);
        }

        [WpfFact]
        public void ProductionTotalsAddUpEachGroupsStations()
        {
            // Machine 9 can't be counted: its station adds nothing.
            ServiceLocator.Instance.AddService(Fake<IOeeService>.Of(call =>
            {
                // Each machine counts ten times its number, and machine 9 throws. Presses (1, 2)
                // gives 10 + 20 = 30. Inspection (3, 9) gives 30 + 0 = 30. The total is 60.
                var machine = (Machine)call.Args[0];
                if (machine.MachineNumber == 9) throw new InvalidOperationException("machine 9 is offline");
                return machine.MachineNumber * 10;
            }));
            var widget = new ProductionTotalsWidget(new Dashboard())
            {
                DisplayType = "Pie Chart",
                Groups = new List<ProductionTotalsGroup> { Group("Presses", 1, 2), Group("Inspection", 3, 9) }
            };

            widget.Refresh();
            // The totals are computed in the background, so ChartData is polled until it is set.
            var pie = WaitFor(() => widget.ChartData);

            Assert.Equal(new[] { ("Presses - 30", 30), ("Inspection - 30", 30) }, pie.Select(p => (p.Label, p.Count)));
            Assert.Equal(60, widget.Count);

            // A bar chart draws its first bar at the bottom, so the groups come last to first. (A
            // refresh asked for while the last one still runs is dropped: asked again until it runs.)
            widget.DisplayType = "Bar Chart";
            var bars = WaitFor(() =>
            {
                // A new ChartData object shows the bar-chart refresh has run; until then Refresh
                // is asked for again.
                if (widget.ChartData != pie) return widget.ChartData;
                widget.Refresh();
                return null;
            });
            Assert.Equal(new[] { "Inspection", "Presses" }, bars.Select(p => p.Label));
        }

        [WpfFact]
        public void AnOldTaktTimeWidgetTakesTheStationOfItsMachineAndKind()
        {
            var inspection = Guid.NewGuid();
            var widget = new TaktTimeWidget(new Dashboard())
            {
                AvailableStations = new List<TaktTimeStation>
                {
                    new TaktTimeStation { MachineNumber = 5, StationType = StationType.Mount },
                    new TaktTimeStation { MachineNumber = 9, StationType = StationType.Demount },
                    new TaktTimeStation { MachineNumber = 7, StationType = StationType.ComponentInspection, InspectionId = inspection },
                    new TaktTimeStation { MachineNumber = 7, StationType = StationType.ComponentInspection, InspectionId = Guid.NewGuid() }
                },
                // As an older version saved it: the machine and kind, no station.
                MachineNumber = 7,
                StationType = StationType.ComponentInspection
            };

            // AfterDeserialized picks the station from MachineNumber and StationType. Of the two
            // machine-7 inspection stations, the first listed wins, with the first Guid.
            widget.AfterDeserialized();

            // Of the machine's inspection options, the first.
            Assert.Equal(inspection, widget.Station.InspectionId);
            // A station of the same machine and inspection in a list read again is the same one.
            widget.AvailableStations = new List<TaktTimeStation> { new TaktTimeStation { MachineNumber = 7, StationType = StationType.ComponentInspection, InspectionId = inspection } };
            // The new list's station equals the chosen one by machine and inspection, so the
            // widget takes the instance from the new list.
            Assert.Same(widget.AvailableStations[0], widget.Station);
        }

        [WpfFact]
        public void ACountDownTimerShowsTheTimeLeftAndACountUpTimerTheTimeSince()
        {
            // Today plus 10 days gives a DayCount of 10.
            var timer = new CountUpDownTimerWidget(new Dashboard()) { CountDown = true, TargetDate = DateTime.Today.AddDays(10) };
            Assert.Equal(10, timer.DayCount);
            // The extra hour keeps the count at 10 whole days even though time passes between this
            // line and the check.
            timer.TargetDate = DateTime.Now.AddDays(10).AddHours(1);
            Assert.Equal("10", timer.FormattedValue);

            timer.CountDown = false;
            // Counting up, the same future target shows as a negative count.
            Assert.Equal("-10", timer.FormattedValue);
            // The format puts days and two-digit hours on separate lines: 10 days 1 hour shows as
            // "-10", a new line, then "01".
            timer.FormatString = @"d\nhh";
            Assert.Equal("-10" + Environment.NewLine + "01", timer.FormattedValue);
            timer.TargetDate = DateTime.Today.AddDays(10);
            Assert.Equal(-10, timer.DayCount);
        }

        /// <summary>
        /// Builds a group with one station per machine number; the other Machine arguments are the
        /// same for each.
        /// </summary>
        private static ProductionTotalsGroup Group(string label, params short[] machineNumbers)
        {
            return new ProductionTotalsGroup
            {
                Label = label,
                Stations = machineNumbers.Select(n => new ProductionTotalsStation { Machine = new Machine("TS", "Test shop", n, "Machine " + n, "Wheel Press Recorder") }).ToList()
            };
        }
    }

    /// <summary>
    /// A dashboard widget plugin, as a plugin library exports one.
    /// </summary>
    [Export(typeof(IDashboardWidgetPlugin))]
    [ExportMetadata("Name", "Test gauge")]
    public class GaugePlugin : DashboardWidgetPlugin
    {
        /// <summary>
        /// The widget sets Title and Refresh overwrites Description, and the plugin test checks
        /// both.
        /// </summary>
        public override string Title { get; set; } = "Gauge";

        public override string Description { get; set; } = "A test gauge";

        public override void Refresh()
        {
            Description = "refreshed";
        }

        /// <summary>
        /// Both templates are always null and are left out of XML and data-contract serialization,
        /// so a saved layout never tries to write a DataTemplate.
        /// </summary>
        [XmlIgnore, IgnoreDataMember]
        public override DataTemplate WidgetDataTemplate { get => null; set { } }

        [XmlIgnore, IgnoreDataMember]
        public override DataTemplate WidgetConfigurationTemplate { get => null; set { } }
    }
}
