namespace LORRANIA.Charts.Wpf
{
    /// <summary>
    /// A window that shows a mounting chart large: the curve, limits, template and misfit of the
    /// given chart, laid out by the given settings.
    /// </summary>
    public partial class MountingChartPopup
    {
        public MountingChartPopup(MountingChart chart, MountingChartSettings settings, bool showDataCursor)
        {
            InitializeComponent();

            // The chart's Title setter writes the plot model, so the title is read from there.
            Title = chart.PlotModel.Title;
            Chart.Title = chart.PlotModel.Title;
            Chart.ChartData = chart.ChartData;
            Chart.TemplateData = chart.TemplateData;
            Chart.AarMinForce = chart.AarMinForce;
            Chart.AarMaxForce = chart.AarMaxForce;
            Chart.MisfitDescription = chart.MisfitDescription;
            Chart.ShowTemplate = chart.ShowTemplate;
            Chart.ShowDataCursor = showDataCursor;

            // Applied once the chart has its size, which the misfit labels scale with.
            Chart.Loaded += (sender, e) => settings.ApplyChartSettings(Chart);
        }
    }
}
