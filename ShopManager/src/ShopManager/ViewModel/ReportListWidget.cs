using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Xml.Serialization;
using BRIRAVIK.Common;
using BRIRAVIK.Dashboard;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels.Reports;

namespace ShopManager.ViewModel
{
    /// <summary>
    /// Dashboard widget of the program's own dashboards: the list of the reports the report service
    /// offers; double-clicking one shows it.
    /// </summary>
    public class ReportListWidget : Widget
    {
        private DataTemplate _widgetDisplayTemplate;
        private DataTemplate _widgetConfigurationTemplate;
        private List<ReportDetailsViewModel> _reports;
        private DelegateCommand _showReportCommand;

        /// <summary>
        /// XmlSerializer needs a public parameterless constructor to recreate the widget; Reports
        /// is then loaded in AfterDeserialized.
        /// </summary>
        public ReportListWidget()
        {
        }

        // The dashboard editor creates its widgets with the dashboard they join (Dashboard.AddWidgetExecute).
        public ReportListWidget(Dashboard dashboard) : base(dashboard)
        {
        }

        [XmlIgnore, IgnoreDataMember]
        public override DataTemplate WidgetDisplayTemplate
        {
            get
            {
                // Built once and cached, so the double-click handler is attached a single time.
                if (_widgetDisplayTemplate != null) return _widgetDisplayTemplate;
                var list = new FrameworkElementFactory(typeof(ListBox));
                // The binding has no source, so it reads Reports from the list's DataContext.
                list.SetBinding(ItemsControl.ItemsSourceProperty, new Binding(nameof(Reports)));
                list.SetValue(ItemsControl.DisplayMemberPathProperty, "Name");
                // SelectedItem is null when nothing is selected; the command ignores anything that
                // is not a report.
                list.AddHandler(Control.MouseDoubleClickEvent, new MouseButtonEventHandler((sender, e) => ShowReportCommand.Execute(((ListBox)sender).SelectedItem)));
                return _widgetDisplayTemplate = new DataTemplate { VisualTree = list };
            }
            set { _widgetDisplayTemplate = value; }
        }

        [XmlIgnore, IgnoreDataMember]
        public override DataTemplate WidgetConfigurationTemplate
        {
            // An empty template: this widget has nothing to configure.
            get { return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate()); }
            set { _widgetConfigurationTemplate = value; }
        }

        [XmlIgnore, IgnoreDataMember]
        public List<ReportDetailsViewModel> Reports
        {
            get { return _reports; }
            private set
            {
                _reports = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Shows the report passed, without parameters.
        /// </summary>
        [XmlIgnore, IgnoreDataMember]
        public DelegateCommand ShowReportCommand => _showReportCommand ?? (_showReportCommand = new DelegateCommand(o =>
        {
            if (o is ReportDetailsViewModel report)
                ServiceLocator.Instance.GetService<IReportService>().ShowReport(report, new Dictionary<string, object>());
        }));

        /// <summary>
        /// Reports is not serialized, so it is reloaded after the widget is restored.
        /// </summary>
        public override void AfterDeserialized()
        {
            Refresh();
        }

        public override void Refresh()
        {
            Reports = ServiceLocator.Instance.GetService<IReportService>().GetReports();
        }

        public override void Dispose()
        {
        }
    }
}
