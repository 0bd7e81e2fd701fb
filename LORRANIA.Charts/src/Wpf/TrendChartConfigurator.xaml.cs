namespace LORRANIA.Charts.Wpf
{
    /// <summary>
    /// Edits a <see cref="TrendChartSettings"/>: give it the settings as DataContext. Its name is
    /// also the key under which the settings are stored.
    /// </summary>
    public partial class TrendChartConfigurator
    {
        public TrendChartConfigurator()
        {
            InitializeComponent();
        }
    }
}
