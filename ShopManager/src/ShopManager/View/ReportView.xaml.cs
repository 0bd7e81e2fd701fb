using System.Windows;
using BRIRAVIK.Services.ViewModels.Reports;

namespace ShopManager.View
{
    /// <summary>
    /// Shows a report (DisplayReportViewModel) in its report viewer, a Windows Forms control.
    /// </summary>
    public partial class ReportView : Window
    {
        public ReportView()
        {
            InitializeComponent();
        }

        private void ReportView_OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            ReportHost.Child = (e.NewValue as DisplayReportViewModel)?.ReportViewer as System.Windows.Forms.Control;
        }
    }
}
