/*
 * Code-behind for a view of mounting charts, keeping two view-wide display flags (template and
 * data cursor) in static fields that every instance of the view shares. Each chart, as it loads,
 * refreshes the flags from user preferences, hooks a double-click handler and receives its
 * template, title and stored settings through ApplyChartSettings. Unloading a chart removes the
 * double-click handler. Double-clicking opens a modal settings popup. The toggle buttons save the
 * flags and the layout direction to preferences, and the flag toggles re-apply settings to every
 * mounting chart inside the view.
 */
using System;
using System.Dynamic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using ALRATRA.Logging;
using Telerik.Windows.Controls;
using LORRANIA.Charts;
using LORRANIA.Charts.Wpf;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using Settings = BRIRAVIK.Services.Settings;

namespace ShopManager
{
    /// <summary>
    /// Interaction logic for ImportWheelsetDetailsView.xaml
    /// </summary>
    
    public partial class ImportWheelsetDetailsView
    {
        /// <summary>
        /// Static, so a change made through one instance of the view shows up in any other instance
        /// the next time it applies settings or loads its buttons.
        /// </summary>
        static bool _showTemplate = default(bool);
        static bool _showDataCursor = default(bool);

        string _componentName;

        public ImportWheelsetDetailsView()
        {
            InitializeComponent();
        }

        public static bool ShowTemplate
        {
            get
            {
                return _showTemplate;
            }
            set
            {
                _showTemplate = value;
            }
        }
        public static bool ShowDataCursor
        {
            get
            {
                return _showDataCursor;
            }
            set
            {
                _showDataCursor = value;
            }
        }
        void Chart_OnLoaded(object sender, RoutedEventArgs e)
        {
            var chart = sender as LORRANIA.Charts.Wpf.MountingChart;
            if (chart == null)
                return;

            // Get chart settings from preferences
            try
            {
                // Runs on every chart load, so stored preferences overwrite the static flags. If a
                // read throws, the exception is logged and any flag not yet read keeps its earlier
                // value.
                ShowTemplate = Preferences.GetBool("ShowTemplate", false);
                ShowDataCursor = Preferences.GetBool("ShowDataCursor", false);
            }
            catch (Exception exc)
            {
                Logger.LogException(exc);
            }

            // Add mouse event handler to open chart settings
            chart.MouseDoubleClick += ChartOnMouseDoubleClick;

            // Apply chart settings
            ApplyChartSettings(chart);

        }

        static void ApplyChartSettings(LORRANIA.Charts.Wpf.MountingChart chart)
        {
            var viewModel = chart.DataContext as MountedComponentViewModel;
            // The view model can be null when the DataContext is not a MountedComponentViewModel.
            // In that case the title and settings keys below end with an empty component type.
            chart.TemplateData = BRIRAVIK.PressRecording.Template.GetTemplate(viewModel, null)?.TemplateData;

            // Set chart title
            try
            {
                var titlePreferenceKey = string.Format("MountingChartTitleFormat\\{0}", viewModel?.ComponentType);
                var defaultTitleFormatCondition = Settings.GetString(titlePreferenceKey, "Format(\"{0}-{1} ({2:#})\", Name, Elements[SerialNumber].Value, MountData.MountingForce)");
                // The title format is looked up in three places: a user preference wins, then an
                // application setting, then the built-in format. For a component type of Wheel,
                // the key is "MountingChartTitleFormat\Wheel".
                var titleFormatCondition = Preferences.GetString(titlePreferenceKey, defaultTitleFormatCondition);

                // If the evaluated expression does not yield a string, the title becomes null.
                var chartTitle = ConditionParser.Parse(viewModel, titleFormatCondition).Value as string;

                chart.Title = chartTitle;
            }
            catch (Exception exc)
            {
                Logger.LogException(exc);
            }
            
            // Set chart settings for the component, or default
            try
            {
                var componentType = viewModel?.ComponentType;
                // The settings XML is searched for in this order: the user preference for this
                // component type, the application setting for the type, then the untyped user
                // preference. If none of these exists, default settings are used.
                var settings = Preferences.GetString("MountingChartConfigurator/" + componentType, null);

                if (settings == null)
                {
                    settings = Settings.GetString("MountingChartConfigurator/" + componentType, null) ?? 
                               Preferences.GetString("MountingChartConfigurator", null);
                }

                var chartSettings = (settings == null) ? new MountingChartSettings() : MountingChartSettings.FromXml(settings);

                chartSettings.ApplyChartSettings(chart);

                // Set last, so the view-wide flags hold even if applying the stored settings
                // touched the same properties. If anything above throws, these two lines are
                // skipped for this chart.
                chart.ShowTemplate = ShowTemplate;
                chart.ShowDataCursor = ShowDataCursor;
            }
            catch (Exception)
            {

            }
        }

        void Chart_OnUnloaded(object sender, RoutedEventArgs e)
        {
            var chart = sender as LORRANIA.Charts.Wpf.MountingChart;
            if (chart == null)
                return;

            chart.MouseDoubleClick -= ChartOnMouseDoubleClick;
        }

        void ChartOnMouseDoubleClick(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            var chart = sender as LORRANIA.Charts.Wpf.MountingChart;
            if (chart == null)
                return;
            // The component type is resolved in this order: the attached Component property, then
            // the DataContext's ComponentType, then the attached ComponentType property. The
            // result may be any object, which is why ToString is used below.
            var compType = (chart.GetValue(ChartSettingsHelper.ComponentProperty) as ComponentViewModel)?.ComponentType ??
                           (chart.DataContext as MountedComponentViewModel)?.ComponentType ??
                           chart.GetValue(ChartSettingsHelper.ComponentTypeProperty);
            var keyString = ChartSettingsViewModel.ReadChartSettings(compType?.ToString());
            
            MountingChartSettings settings;
            try
            {
                // If the stored XML cannot be parsed, the error is logged and default settings are
                // used, so the popup still opens.
                settings = (keyString == null) ? new MountingChartSettings() : MountingChartSettings.FromXml(keyString);
            }
            catch (Exception exc)
            {
                Logger.LogException(exc);
                settings = new MountingChartSettings();
            }

            // Open popup window
            var popup = new MountingChartPopup(chart, settings, chart.ShowDataCursor)
            {
                DataContext = chart.DataContext,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            popup.ShowDialog();
        }

        private void ToggleLayout_OnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as ToggleButton;
            if (button == null)
                return;

            // An indeterminate (null) check state counts as unchecked and stores "Auto". Only
            // "Vertical" and "Auto" are ever written.
            Preferences.Set("ChartLayoutDirection", (button.IsChecked ?? false) ? "Vertical" : "Auto");
            Preferences.Save();
        }

        private void ToggleChartLayout_OnLoad(object sender, RoutedEventArgs e)
        {
            var button = sender as ToggleButton;
            if (button == null)
                return;

            // Any stored value other than "Vertical" leaves the button unchecked.
            button.IsChecked = Preferences.GetString("ChartLayoutDirection", "Auto") == "Vertical";
        }

        private void ToggleTemplate_OnClick(object sender, RoutedEventArgs e)
        {
            /* Toggle chart templates on all charts */
            ShowTemplate = ToggleTemplateButton.IsChecked ?? false;
            Preferences.Set("ShowTemplate", ShowTemplate);
            Preferences.Save();

            // Re-applying refreshes each chart's template, title and stored settings. The flags
            // are then set again because ApplyChartSettings skips them when an earlier step
            // throws.
            foreach (var chartObject in this.ChildrenOfType<LORRANIA.Charts.Wpf.MountingChart>())
            {
                ApplyChartSettings(chartObject);
                chartObject.ShowTemplate = ShowTemplate;
                chartObject.ShowDataCursor = ShowDataCursor;
            }

            // Writes the normalized value back to the button, so an indeterminate state ends as
            // unchecked.
            ToggleTemplateButton.IsChecked = ShowTemplate;
        }

        private void ToggleDataCursor_OnClick(object sender, RoutedEventArgs e)
        {
            /* Toggle data cursor on all charts */
            ShowDataCursor = ToggleDataCursorButton.IsChecked ?? false;
            Preferences.Set("ShowDataCursor", ShowDataCursor);
            Preferences.Save();

            foreach (var chartObject in this.ChildrenOfType<LORRANIA.Charts.Wpf.MountingChart>())
            {
                ApplyChartSettings(chartObject);
                chartObject.ShowTemplate = ShowTemplate;
                chartObject.ShowDataCursor = ShowDataCursor;
            }

            ToggleDataCursorButton.IsChecked = ShowDataCursor;
        }

        private void ToggleTemplate_OnLoad(object sender, RoutedEventArgs e)
        {
            // Reflects the static flag, which may already have been changed by another instance of
            // the view or by a chart load.
            ToggleTemplateButton.IsChecked = ShowTemplate;
        }
        private void ToggleDataCursor_OnLoad(object sender, RoutedEventArgs e)
        {
            ToggleDataCursorButton.IsChecked = ShowDataCursor;
        }

    }
}
