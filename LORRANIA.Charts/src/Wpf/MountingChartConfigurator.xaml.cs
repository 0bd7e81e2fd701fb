namespace LORRANIA.Charts.Wpf
{
    /// <summary>
    /// Edits a <see cref="MountingChartSettings"/>: give it the settings as DataContext. Its name
    /// is also the key under which the settings are stored.
    /// </summary>
    public partial class MountingChartConfigurator
    {
        public MountingChartConfigurator()
        {
            InitializeComponent();
        }
    }
}
