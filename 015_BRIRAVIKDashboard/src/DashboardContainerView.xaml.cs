using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a DashboardContainerViewModel. A grid's rows and columns can't be bound, so the
    /// dashboards' grids are given them here, and again whenever the dashboard's size changes.
    /// </summary>
    public partial class DashboardContainerView : UserControl
    {
        public DashboardContainerView()
        {
            InitializeComponent();
        }

        private void RefreshClick(object sender, RoutedEventArgs e)
        {
            (DataContext as DashboardContainerViewModel)?.Refresh();
        }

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

        private static void SetCells(Grid grid, Dashboard dashboard)
        {
            grid.RowDefinitions.Clear();
            grid.ColumnDefinitions.Clear();
            for (var r = 0; r < dashboard.RowCount; r++) grid.RowDefinitions.Add(new RowDefinition());
            for (var c = 0; c < dashboard.ColumnCount; c++) grid.ColumnDefinitions.Add(new ColumnDefinition());
        }
    }
}
