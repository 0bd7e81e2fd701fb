/*
 * Code-behind for a WPF control that shows a mounting chart per mounted component and keeps the
 * user's chart and view choices in Preferences. As each chart loads it gets a double-click handler
 * and goes through ApplyChartSettings, which sets its template, evaluates a title expression
 * against the component, and applies settings XML found per component type. The ShowTemplate and
 * ShowDataCursor flags are static, so all instances of the view share them. AssemblyView_OnLoaded
 * reads both flags from Preferences, and the toggle handlers save them and reapply settings to
 * every chart in the view. Other handlers link collapse toggles of the same component type, export
 * chart points to XML, store layout and view choices, and copy text to the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using ALRATRA.Logging;
using Microsoft.Win32;
using Telerik.Windows.Controls;
using LORRANIA.Charts;
using LORRANIA.Charts.Wpf;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using Settings = BRIRAVIK.Services.Settings;

namespace ShopManager.View
{
	/// <summary>
	/// Interaction logic for AssemblyView.xaml
	/// </summary>
    public partial class AssemblyView : UserControl
    {
        /// <summary>
        /// Maps each loaded collapse toggle to its component type, so one click can be copied to
        /// all toggles of that type; entries are added on Loaded and removed on Unloaded, so
        /// buttons that have left the tree drop out.
        /// </summary>
        private Dictionary<ToggleButton, string> CollapseGroup = new Dictionary<ToggleButton, string>();
        /// <summary>
        /// Static, so the value is shared by every AssemblyView and outlives one view;
        /// AssemblyView_OnLoaded replaces it with the stored preference.
        /// </summary>
        private static bool _showTemplate = false;

        public static bool ShowTemplate
        {
            get { return _showTemplate; }
            set { _showTemplate = value; }
        }
        private static bool _showDataCursor = false;

        public static bool ShowDataCursor
        {
            get { return _showDataCursor; }
            set { _showDataCursor = value; }
        }
        public AssemblyView()
		{
			this.InitializeComponent();
		}

        /// <summary>
        /// Paired with Chart_OnUnloaded, so each load and unload of a chart adds and removes one
        /// double-click handler.
        /// </summary>
        private void Chart_OnLoaded(object sender, RoutedEventArgs e)
        {
            var chart = sender as MountingChart;
            if (chart == null)
                return;

            chart.MouseDoubleClick += ChartOnMouseDoubleClick;

            ApplyChartSettings(chart);
        }
        private static void ApplyChartSettings(MountingChart chart)
        {
            //Apply title text format
            MountedComponentViewModel mountedComponent = chart.DataContext as MountedComponentViewModel;
            // A component with no template found leaves TemplateData null.
            chart.TemplateData = BRIRAVIK.PressRecording.Template.GetTemplate(mountedComponent, null)?.TemplateData;
            try
            {
                //try to get the component properties (screw, fastener, etc)
                string key = "MountingChartTitleFormat\\" + mountedComponent?.ComponentType;

                //load the last selected chart settings for this component type
                string chartTitleFormat =  Preferences.GetString(key,
                    Settings.GetString(key,
                        "Format(\"{0}-{1} ({2:#})\", Name, Elements[SerialNumber].Value, MountData.MountingForce)"));

                var f = ConditionParser.Parse(mountedComponent, chartTitleFormat);

                // A result that is not a string turns into null and clears the title; a parse or
                // evaluation error is logged and leaves the earlier title in place.
                string titleText = f.Value as string;
                chart.Title = titleText;

            }
            catch (Exception e)
            {
                Logger.LogException(e);
            }

            try
            {
                //load the last selected chart settings for this component type
                string chartSettingsXml = Preferences.GetString("MountingChartConfigurator/" + mountedComponent?.ComponentType, null)
                    ?? Settings.GetString("MountingChartConfigurator/" + mountedComponent?.ComponentType, null)
                    ?? Preferences.GetString("MountingChartConfigurator", null);
                MountingChartSettings chartSettings = chartSettingsXml == null
                    ? new MountingChartSettings()
                    : MountingChartSettings.FromXml(chartSettingsXml);
                chartSettings.ApplyChartSettings(chart);

                // Set after ApplyChartSettings so the chart ends up with the view-wide flags; any
                // failure above, such as malformed XML, is swallowed and skips these two lines.
                chart.ShowTemplate = ShowTemplate;
                chart.ShowDataCursor = ShowDataCursor;
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Edits the user's own settings of the chart's component type, then applies them to the
        /// charts shown.
        /// </summary>
        private void ChartSettings_Click(object sender, RoutedEventArgs e)
        {
            MountedComponentViewModel mountedComponent = (sender as MenuItem)?.DataContext as MountedComponentViewModel;
            if (mountedComponent == null)
                return;

            // The dialog result is not checked, so every chart is reapplied whether or not
            // settings were changed.
            ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new ChartSettingsViewModel(false, new ComponentTypeViewModel { Name = mountedComponent.ComponentType }));
            foreach (var chart in this.ChildrenOfType<MountingChart>())
                ApplyChartSettings(chart);
        }

        private void Chart_OnUnloaded(object sender, RoutedEventArgs e)
        {
            var chart = sender as MountingChart;
            if (chart == null)
                return;

            chart.MouseDoubleClick -= ChartOnMouseDoubleClick;
        }
        private void ChartOnMouseDoubleClick(object sender, MouseButtonEventArgs mouseButtonEventArgs)
        {
            var chart = sender as MountingChart;
            if (chart == null)
                return;

            // The attached ComponentProperty takes priority over the DataContext, and the attached
            // ComponentTypeProperty is used only when no component supplies a type.
            ComponentViewModel component = (ComponentViewModel)chart.GetValue(ChartSettingsHelper.ComponentProperty) ?? chart.DataContext as MountedComponentViewModel;
            var componentType = component?.ComponentType ?? chart.GetValue(ChartSettingsHelper.ComponentTypeProperty);
            // Passes null when no component type could be found.
            var chartSettingsXml = ChartSettingsViewModel.ReadChartSettings(componentType?.ToString());
            MountingChartSettings popupChartSettings;
            try
            {
                popupChartSettings = chartSettingsXml == null
                    ? new MountingChartSettings()
                    : MountingChartSettings.FromXml(chartSettingsXml);
            }
            catch (Exception e)
            {
                Logger.LogException(e);
                popupChartSettings = new MountingChartSettings();
            }

            // The popup is modal, owned by the main window, and starts with the chart's current
            // data cursor state.
            var popup = new MountingChartPopup(chart, popupChartSettings, chart.ShowDataCursor)
            {
                DataContext = chart.DataContext,
                Owner = Application.Current.MainWindow,
                WindowStartupLocation = WindowStartupLocation.CenterOwner
            };

            popup.ShowDialog();
        }

        /// <summary>
        /// Reads the flag from the button, saves it, then reapplies settings to every chart in this
        /// view.
        /// </summary>
        private void ToggleTemplate_OnClick(object sender, RoutedEventArgs e)
        {
            ShowTemplate = ToggleTemplateButton.IsChecked.GetValueOrDefault();

            Preferences.Set("ShowTemplate", ShowTemplate);
            Preferences.Save();

            foreach (var chart in this.ChildrenOfType<MountingChart>())
            {
                ApplyChartSettings(chart);
                // Set again because ApplyChartSettings skips setting the flags when its settings
                // step throws.
                chart.ShowTemplate = ShowTemplate;
                chart.ShowDataCursor = ShowDataCursor;
            }
            // Keeps the button equal to the shared flag.
            ToggleTemplateButton.IsChecked = ShowTemplate;
        }

        private void ToggleDataCursor_OnClick(object sender, RoutedEventArgs e)
        {
            ShowDataCursor = ToggleDataCursorButton.IsChecked.GetValueOrDefault();

            Preferences.Set("ShowDataCursor", ShowDataCursor);
            Preferences.Save();

            foreach (var chart in this.ChildrenOfType<MountingChart>())
            {
                ApplyChartSettings(chart);
                chart.ShowTemplate = ShowTemplate;
                chart.ShowDataCursor = ShowDataCursor;
            }
            ToggleDataCursorButton.IsChecked = ShowDataCursor;
        }

        /// <summary>
        /// Syncs with the static flag, which another instance of the view may have changed.
        /// </summary>
        private void ToggleTemplate_OnLoad(object sender, RoutedEventArgs e)
        {
            ToggleTemplateButton.IsChecked = ShowTemplate;
        }

        private void ToggleDataCursor_OnLoad(object sender, RoutedEventArgs e)
        {
            ToggleDataCursorButton.IsChecked = ShowDataCursor;
        }

        /// <summary>
        /// Copies the clicked toggle's state to every registered toggle of the same type, itself
        /// included; with two toggles for one type, checking one checks both. Without a component,
        /// it matches toggles registered with a null type.
        /// </summary>
        private void CollapseComponentButton_OnClick(object sender, RoutedEventArgs e)
        {
            var button = sender as ToggleButton;
            var comp = button?.DataContext as ComponentViewModel;

            foreach (var component in CollapseGroup.Where(g => g.Value == (comp?.ComponentType)))
            {
                component.Key.IsChecked = button?.IsChecked;
            }
        }
        private void CollapseComponentButton_OnLoaded(object sender, RoutedEventArgs e)
        {
            var button = sender as ToggleButton;
            var comp = button?.DataContext as ComponentViewModel;

            // Guards Add, which throws on a duplicate key, when the same button raises Loaded
            // again.
            if (!CollapseGroup.ContainsKey(button))
                CollapseGroup.Add(button, comp?.ComponentType);
        }
        private void CollapseComponentButton_OnUnloaded(object sender, RoutedEventArgs e)
        {
            var button = sender as ToggleButton;

            if (button != null && CollapseGroup.ContainsKey(button))
                CollapseGroup.Remove(button);
        }

        /// <summary>
        /// Writes nothing when the dialog is cancelled.
        /// </summary>
        private void ExportChartData_Click(object sender, RoutedEventArgs e)
        {
            MountedComponentViewModel mountedComponent = (sender as MenuItem)?.DataContext as MountedComponentViewModel;
            if (mountedComponent == null)
                return;

            SaveFileDialog dlg = new SaveFileDialog()
            {
                DefaultExt = ".xml",
                Filter = "Xml Document (.xml)|*.xml",
                Title = "Save data points",
                AddExtension = true,
            };

            bool? dialogResult = dlg.ShowDialog();
            if (dialogResult.GetValueOrDefault())
            {
                var dataPointList = new DataPointList();
                // The stored ChartData bytes are decoded into points first.
                dataPointList.FromByteArray(mountedComponent.MountData.ChartData);

                var doc = new System.Xml.Linq.XDocument();
                var points = new System.Xml.Linq.XElement("Points");
                doc.Add(points);

                // Each point becomes one Point element, with Distance and Force attributes, under
                // the root Points element, in list order.
                foreach (var p in dataPointList)
                {
                    var point = new System.Xml.Linq.XElement("Point");
                    point.SetAttributeValue("Distance", p.Distance);
                    point.SetAttributeValue("Force", p.Force);

                    points.Add(point);
                }
                doc.Save(dlg.FileName);
            }
        }

        /// <summary>
        /// Only stores the choice, Vertical when checked and Auto otherwise; no chart is changed
        /// here.
        /// </summary>
        private void ToggleLayout_OnClick(object sender, RoutedEventArgs e)
        {
            var layoutButton = sender as ToggleButton;
            if (layoutButton == null)
                return;

            Preferences.Set("ChartLayoutDirection", layoutButton.IsChecked.GetValueOrDefault() ? "Vertical" : "Auto");
            Preferences.Save();
        }

        private void ToggleChartLayout_OnLoad(object sender, RoutedEventArgs e)
        {
            var layoutButton = sender as ToggleButton;
            if (layoutButton == null)
                return;

            // Any stored value other than Vertical, including a missing one, shows the button
            // unchecked.
            layoutButton.IsChecked = Preferences.GetString("ChartLayoutDirection", "Auto") == "Vertical";
        }

        private void AssemblyView_OnLoaded(object sender, RoutedEventArgs e)
        {
            // On a read error the exception is logged and the flags keep their current values; the
            // buttons are synced either way.
            try
            {
                ShowTemplate = Preferences.GetBool("ShowTemplate", false);
                ShowDataCursor = Preferences.GetBool("ShowDataCursor", false);
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
            ToggleTemplateButton.IsChecked = ShowTemplate;
            ToggleDataCursorButton.IsChecked = ShowDataCursor;
        }

        #region AssemblyView Control
        private void SelectedViewChanged(object sender, SelectionChangedEventArgs e)
        {
            var combobox = sender as ComboBox;
            if (combobox == null)
                return;

            // Ignores selection changes raised before the combo box has loaded.
            if (!combobox.IsLoaded)
                return;


            string selected = (combobox.SelectedItem as ComboBoxItem).Content.ToString();
            // Skips the write and save when the choice equals the stored view, which defaults to
            // Default View.
            if (Equals(selected, Preferences.GetString("AssemblyView", "Default View")))
                return;

            Preferences.Set("AssemblyView", selected);
            Preferences.Save();
        }
        private void SelectedViewLoaded(object sender, RoutedEventArgs e)
        {
            var combo = sender as ComboBox;
            if (combo == null)
                return;

            // Selects the stored view by value when the combo box loads.
            combo.SelectedValue = Preferences.GetString("AssemblyView", "Default View");
        }
        /// <summary>
        /// Checks TextBox, then Label, then ComboBox and stops at the first match; blank text is
        /// not copied, so the clipboard keeps its earlier contents.
        /// </summary>
        private void CopyTextOnClick(object sender, MouseButtonEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                if (!string.IsNullOrWhiteSpace(textBox.Text))
                    Clipboard.SetText(textBox.Text);
                return;
            }

            var label = sender as Label;
            if (label != null)
            {
                if (!string.IsNullOrWhiteSpace(label.Content?.ToString()))
                    Clipboard.SetText(label.Content.ToString());
                return;
            }

            var combo = sender as ComboBox;
            if (combo != null)
            {
                if (!string.IsNullOrWhiteSpace(combo.Text))
                    Clipboard.SetText(combo.Text);
            }
        }
        #endregion
    }
}
