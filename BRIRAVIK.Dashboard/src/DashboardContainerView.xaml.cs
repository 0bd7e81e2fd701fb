using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a DashboardContainerViewModel. A grid's rows and columns can't be bound, so the
    /// dashboards' grids are given them here, and again whenever the dashboard's size changes.
    /// A dashboard that is shown, not set up (not Editable), moves on to the next one after its
    /// ScrollInterval in seconds.
    /// </summary>
    public partial class DashboardContainerView : UserControl
    {
        /// <summary>
        /// Ticks once a second and counts seconds, so a change of interval or selection takes
        /// effect on the next tick.
        /// </summary>
        private readonly DispatcherTimer _scrollTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private Dashboard _shown;
        private int _shownSeconds;

        public DashboardContainerView()
        {
            InitializeComponent();
            _scrollTimer.Tick += ScrollTick;
            Loaded += (s, e) => _scrollTimer.Start();
            Unloaded += (s, e) => _scrollTimer.Stop();
        }

        private void ScrollTick(object sender, EventArgs e)
        {
            var container = DataContext as DashboardContainerViewModel;
            var shown = container?.SelectedDashboard;
            // Any change of selection, by hand or by scrolling, restarts the count at zero.
            if (shown != _shown)
            {
                _shown = shown;
                _shownSeconds = 0;
            }
            // The count only advances once every other check passes, so time spent editable or
            // alone is not counted. With an interval of 30, it moves on at the 30th tick counted.
            if (shown == null || shown.Editable || !(shown.ScrollInterval > 0) || container.Dashboards.Count < 2 || ++_shownSeconds < shown.ScrollInterval)
                return;
            // Wraps from the last dashboard back to the first.
            container.SelectedDashboard = container.Dashboards[(container.Dashboards.IndexOf(shown) + 1) % container.Dashboards.Count];
        }

        private void RefreshClick(object sender, RoutedEventArgs e)
        {
            (DataContext as DashboardContainerViewModel)?.Refresh();
        }

        /// <summary>
        /// The handler is removed on unload so the dashboard no longer holds a reference to the
        /// grid.
        /// </summary>
        private void LayoutGridLoaded(object sender, RoutedEventArgs e)
        {
            var grid = (Grid)sender;
            var dashboard = grid.DataContext as Dashboard;
            if (dashboard == null) return;

            SetCells(grid, dashboard);
            PropertyChangedEventHandler resize = (s, args) =>
            {
                if (args.PropertyName == nameof(Dashboard.RowCount) || args.PropertyName == nameof(Dashboard.ColumnCount)) SetCells(grid, dashboard);
            };
            dashboard.PropertyChanged += resize;
            grid.Unloaded += (s, args) => dashboard.PropertyChanged -= resize;
        }

        /// <summary>
        /// Default definitions are star sized, so every cell gets an equal share of the space.
        /// </summary>
        private static void SetCells(Grid grid, Dashboard dashboard)
        {
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();
            for (var r = 0; r < dashboard.RowCount; r++) grid.RowDefinitions.Add(new RowDefinition());
            for (var c = 0; c < dashboard.ColumnCount; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        }
    }
}
