/*
 * Sets up the mounting charts inside this view when each chart is loaded. It applies a template, a
 * title built from a format expression, and the stored chart settings. A double-click opens a
 * popup of the chart. A toggle stores the chart layout direction in the user's Preferences and
 * reads it back when it loads. ShowTemplate and ShowDataCursor are static, so every instance
 * shares them, and each chart load reads them from Preferences again.
 */
using System;
using BRIRAVIK.Tools.ConditionEvaluator;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using ALRATRA.Logging;
using LORRANIA.Charts;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using Preferences = BRIRAVIK.Services.Preferences;
using Settings = BRIRAVIK.Services.Settings;

namespace ShopManager
{
    /// <summary>
    /// Interaction logic for ImportComponentDetailsView.xaml
    /// </summary>
    public partial class ImportComponentDetailsView : UserControl
    {
        public ImportComponentDetailsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Static, so all instances share the value and the last chart to load sets it.
        /// </summary>
        private static bool _showTemplate;
        private string _componentName;
        private static bool _showDataCursor;

        public static bool ShowTemplate
        {
            get => _showTemplate; set => _showTemplate = value;
        }

        public static bool ShowDataCursor
        {
            get => _showDataCursor; set => _showDataCursor = value;
        }

        private void Chart_OnLoaded(object sender, RoutedEventArgs e)
        {
            LORRANIA.Charts.Wpf.MountingChart c = sender as LORRANIA.Charts.Wpf.MountingChart;
            if (c == null)
            {
                return;
            }

            // If the read fails, the error is logged and the values from an earlier load stay in
            // use.
            try
            {
                ShowTemplate = Preferences.GetBool("ShowTemplate", false);
                ShowDataCursor = Preferences.GetBool("ShowDataCursor", false);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }

            // Paired with the removal in Chart_OnUnloaded, so a chart that is loaded again keeps a
            // single subscription.
            c.MouseDoubleClick += ChartOnMouseDoubleClick;
            ApplyChartSettings(c);
        }

        private static void ApplyChartSettings(LORRANIA.Charts.Wpf.MountingChart chart)
        {
            MountedComponentViewModel mcvm = chart.DataContext as MountedComponentViewModel;
            chart.TemplateData = BRIRAVIK.PressRecording.Template.GetTemplate(mcvm, null)?.TemplateData;
            try
            {
                // The key joins its parts with a backslash; a null view model leaves only the
                // prefix. A user preference wins over the global setting, and the built-in
                // expression is the fallback.
                string key = @"MountingChartTitleFormat\" + mcvm?.ComponentType;
                string val = Preferences.GetString(key, Settings.GetString(key, @"Format(""{0}-{1} ({2:#})"", Name, Elements[SerialNumber].Value, MountData.MountingForce)"));
                // The format expression is evaluated against the view model; if the result is not
                // a string, the title becomes null.
                string title = ConditionParser.Parse(mcvm, val).Value as string;
                chart.Title = title;
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }

            try
            {
                // Looks up the user's setting for the type, then the global one for the type, then
                // the user's generic setting; if none is found, default settings are used.
                string xml = Preferences.GetString("MountingChartConfigurator/" + mcvm?.ComponentType) ??
                             Settings.GetString("MountingChartConfigurator/" + mcvm?.ComponentType) ??
                             Preferences.GetString("MountingChartConfigurator");
                MountingChartSettings settings = xml == null ? new MountingChartSettings() : MountingChartSettings.FromXml(xml);
                settings.ApplyChartSettings(chart);
                // Any exception in this block is swallowed, so bad XML leaves the chart without
                // settings and ShowTemplate and ShowDataCursor are not applied.
                chart.ShowTemplate = ShowTemplate;
                chart.ShowDataCursor = ShowDataCursor;
            }
            catch (Exception)
            {
                // no chart configuration available.
            }
        }

        private void Chart_OnUnloaded(object sender, RoutedEventArgs e)
        {
            LORRANIA.Charts.Wpf.MountingChart c = sender as LORRANIA.Charts.Wpf.MountingChart;
            if (c == null)
            {
                return;
            }
            c.MouseDoubleClick -= ChartOnMouseDoubleClick;
        }

        private void ChartOnMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs mouseButtonEventArgs)
        {
            LORRANIA.Charts.Wpf.MountingChart c = sender as LORRANIA.Charts.Wpf.MountingChart;
            if (c == null)
            {
                return;
            }

            // The component comes from the attached ComponentProperty first, and otherwise from
            // the DataContext. The type name comes from that component, and otherwise from the
            // attached ComponentTypeProperty.
            var cvm = ((ComponentViewModel)c.GetValue(BRIRAVIK.Common.ChartSettingsHelper.ComponentProperty)) ?? c.DataContext as MountedComponentViewModel;
            var typeName = cvm?.ComponentType ?? c.GetValue(BRIRAVIK.Common.ChartSettingsHelper.ComponentTypeProperty);
            // A null type name ends up in the key as an empty string, so the type lookups use
            // "MountingChartConfigurator/".
            string xml = ChartSettingsViewModel.ReadChartSettings(typeName?.ToString());
            MountingChartSettings settings;
            try
            {
                // Falls back to default settings when nothing is stored or when the XML fails to
                // parse, so the popup always opens.
                settings = xml == null ? new MountingChartSettings() : MountingChartSettings.FromXml(xml);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
                settings = new MountingChartSettings();
            }

            // Opens a modal dialog centred on the main window. It gets the same DataContext as the
            // chart and the chart's current data cursor state.
            new LORRANIA.Charts.Wpf.MountingChartPopup(c, settings, c.ShowDataCursor) { DataContext = c.DataContext, Owner = Application.Current.MainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner }.ShowDialog();
        }

        private void ToggleLayout_OnClick(object sender, RoutedEventArgs e)
        {
            ToggleButton toggle = sender as ToggleButton;
            if (toggle == null)
            {
                return;
            }

            // A checked toggle stores "Vertical"; an unchecked or indeterminate one stores "Auto".
            // The value is saved at once.
            Preferences.Set("ChartLayoutDirection", toggle.IsChecked == true ? "Vertical" : "Auto");
            Preferences.Save();
        }

        private void ToggleChartLayout_OnLoad(object sender, RoutedEventArgs e)
        {
            ToggleButton toggle = sender as ToggleButton;
            if (toggle == null)
            {
                return;
            }

            string style = Preferences.GetString("ChartLayoutDirection", "Auto");

            // Any stored value other than "Vertical", including a missing one that reads as
            // "Auto", leaves the toggle unchecked.
            if (style == "Vertical")
            {
                toggle.IsChecked = true;
            }
            else
            {
                toggle.IsChecked = false;
            }
        }
    }
}
