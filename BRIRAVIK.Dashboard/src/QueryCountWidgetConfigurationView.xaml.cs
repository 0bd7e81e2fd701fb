using System.Windows;
using System.Windows.Controls;
using BRIRAVIK.Services.Query;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Settings of a query widget: its query, parameters and date range; the queries come from
    /// the configure dialog's view model.
    /// </summary>
    public partial class QueryCountWidgetConfigurationView : UserControl
    {
        public QueryCountWidgetConfigurationView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A picked query becomes the widget's, with its parameters; a picked group changes nothing.
        /// </summary>
        private void QuerySelected(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            var widget = DataContext as QueryWidget;
            var query = e.NewValue as PocoQuery;
            if (widget == null || query == null) return;

            widget.QueryId = query.ID;
            widget.UpdateParameters();
        }
    }
}
