/*
 * Configures a mounting chart when it loads: settings saved as XML in preferences under the key
 * "MountingChartConfigurator" are parsed and applied to the chart, and default settings are used
 * when nothing is stored.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using LORRANIA.Charts;
using LORRANIA.Charts.Wpf;
using BRIRAVIK.Services;

namespace ShopManager.View
{
    public partial class ComponentView : UserControl
    {
        public ComponentView()
        {
            InitializeComponent();
        }

        private void Chart_OnLoaded(object sender, RoutedEventArgs e)
        {
            try
            {
                // The null default marks "nothing saved yet", which selects new default settings
                // instead of parsing XML.
                var xml = BRIRAVIK.Services.Preferences.GetString("MountingChartConfigurator", null);
                MountingChartSettings settings = null;
                if (xml != null)
                {
                    settings = MountingChartSettings.FromXml(xml);
                }
                else
                {
                    settings = new MountingChartSettings();
                }

                // The chart that raised Loaded is the target.
                settings.ApplyChartSettings(sender as MountingChart);

            }
            catch (Exception)
            {
            }
        }
    }
}
