using System.Windows;
using System.Windows.Controls;
using BRIRAVIK.Services.Search;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Settings of a pie, bar or column chart widget: its query, the field its results are
    /// grouped by, and how the groups show; the fields come from the configure dialog's view model.
    /// </summary>
    public partial class ChartWidgetConfigurationView : UserControl
    {
        public ChartWidgetConfigurationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A picked field becomes the chart's grouping; a picked group of fields changes nothing.
        /// </summary>
        private void GroupBySelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var field = e.NewValue as FieldDefinition;
            if (field == null) return;

            switch (DataContext)
            {
                case PieChartWidget pie:
                    pie.GroupBy = field;
                    break;
                case BarChartWidget bar:
                    bar.GroupBy = field;
                    break;
                case ColumnChartWidget column:
                    column.GroupBy = field;
                    break;
            }
        }
    }
}
