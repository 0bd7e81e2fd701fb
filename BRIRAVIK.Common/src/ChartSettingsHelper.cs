/*
 * Attached properties that let XAML give a MountingChart or TrendChart its stored display
 * settings. Component and ComponentType name the chart's component type, which forms the settings
 * key. Setting FromSettings or FromPreferences to true hooks Loaded handlers, and also
 * DataContextChanged handlers for a MountingChart. Each handler reads XML for that key and applies
 * it through the chart settings classes. FromSettings reads only Settings. FromPreferences checks
 * Preferences before Settings at each key. All failures are swallowed, so a chart still shows
 * without its settings.
 */
using System;
using System.Windows;
using ALRATRA.Logging;
using LORRANIA.Charts;
using LORRANIA.Charts.Wpf;
using Settings = BRIRAVIK.Services.Settings;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;

namespace BRIRAVIK.Common
{


	public class ChartSettingsHelper
	{
		#region Attached Properties

		/// <summary>
		/// Simply holds a reference to the ComponentViewModel of the chart
		/// </summary>
		public static readonly DependencyProperty ComponentProperty =
			DependencyProperty.RegisterAttached("Component", typeof(ComponentViewModel), typeof(ChartSettingsHelper),
				new PropertyMetadata(null));

		/// <summary>
		/// When there is no ComponentViewModel, this will be the ComponentType of the chart
		/// </summary>
		public static readonly DependencyProperty ComponentTypeProperty =
			DependencyProperty.RegisterAttached("ComponentType", typeof(string), typeof(ChartSettingsHelper),
				new PropertyMetadata(null));

		/// <summary>
		/// When it turns true on a MountingChart or TrendChart, settings from Settings are applied
		/// on Loaded, and for a MountingChart also on each DataContext change; other element types
		/// are ignored.
		/// </summary>
		public static readonly DependencyProperty FromSettingsProperty =
			DependencyProperty.RegisterAttached("FromSettings", typeof(bool), typeof(ChartSettingsHelper),
				new PropertyMetadata(false, FromSettingsPropertyChanged));


		/// <summary>
		/// Like FromSettings, but a per-user Preferences value is tried before each Settings key.
		/// </summary>
		public static readonly DependencyProperty FromPreferencesProperty =
			DependencyProperty.RegisterAttached("FromPreferences", typeof(bool), typeof(ChartSettingsHelper),
				new PropertyMetadata(false, FromPreferencesPropertyChanged));


		/// <summary>
		/// Simply holds a reference to the ComponentViewModel of the chart
		/// </summary>
		public static void SetComponent(DependencyObject element, ComponentViewModel value)
		{
			element.SetValue(ComponentProperty, value);
		}

		/// <summary>
		/// Simply holds a reference to the ComponentViewModel of the chart
		/// </summary>
		public static ComponentViewModel GetComponent(DependencyObject element)
		{
			return (ComponentViewModel)element.GetValue(ComponentProperty);
		}

		/// <summary>
		/// ComponentType of the chart, used when there is no ComponentViewModel
		/// </summary>
		public static void SetComponentType(DependencyObject element, string value)
		{
			element.SetValue(ComponentTypeProperty, value);
		}

		/// <summary>
		/// ComponentType of the chart, used when there is no ComponentViewModel
		/// </summary>
		public static string GetComponentType(DependencyObject element)
		{
			return (string)element.GetValue(ComponentTypeProperty);
		}




		private static void FromSettingsPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is MountingChart)
			{
				MountingChart chart = (MountingChart)d;
				// NewValue is a boxed bool; anything that is not a bool counts as false.
				if ((e.NewValue as bool?).GetValueOrDefault())
				{
					// Removing before adding keeps at most one subscription of each handler, so
					// settings are applied once per event.
					chart.Loaded -= MountingChartLoaded_ApplySettings;
					chart.Loaded += MountingChartLoaded_ApplySettings;

					chart.DataContextChanged -= MountingChartDataContextChanged_ApplySettings;
					chart.DataContextChanged += MountingChartDataContextChanged_ApplySettings;
				}
				else
				{
					// Turning off only detaches the handlers; settings already applied are not
					// reverted here.
					chart.Loaded -= MountingChartLoaded_ApplySettings;
					chart.DataContextChanged -= MountingChartDataContextChanged_ApplySettings;
				}
			}
			else if (d is TrendChart)
			{
				TrendChart chart = (TrendChart)d;
				if ((e.NewValue as bool?).GetValueOrDefault())
				{
					chart.Loaded -= TrendChartLoaded_ApplySettings;
					chart.Loaded += TrendChartLoaded_ApplySettings;
				}
				else
				{
					chart.Loaded -= TrendChartLoaded_ApplySettings;
				}
			}
		}

		/// <summary>
		/// Reapplying on DataContext change lets the title and settings follow a newly bound
		/// mounted component.
		/// </summary>
		private static void MountingChartDataContextChanged_ApplySettings(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!(sender is MountingChart chart)) return;

			ApplyMountingChartSettings(chart);
		}
		private static void MountingChartLoaded_ApplySettings(object sender, RoutedEventArgs e)
		{
			if (!(sender is MountingChart chart)) return;

			ApplyMountingChartSettings(chart);
		}

		private static void ApplyMountingChartSettings(MountingChart chart)
		{
			try
			{
				// An explicitly attached Component wins; the DataContext is used only if it is a
				// MountedComponentViewModel.
				ComponentViewModel mountedComponent = ((ComponentViewModel)chart.GetValue(ComponentProperty)) ??
					chart.DataContext as MountedComponentViewModel;

				// With componentType "X", the keys become MountingChartTitleFormat\X for the title
				// and MountingChartConfigurator/X for the chart settings.
				object componentType = mountedComponent?.ComponentType ?? chart.GetValue(ComponentTypeProperty);

				// The inner try logs a failing title expression but still lets the chart settings
				// below be applied.
				try
				{
					if (mountedComponent != null)
					{
						var titleSettingsPath = $@"MountingChartTitleFormat\{componentType}";

						// Without a stored format, this default expression is evaluated against
						// the component by ConditionParser.
						var titleSettings = Settings.GetString(titleSettingsPath,
							@"Format(""{0}-{1} ({2:#})"", Name, Elements[SerialNumber].Value, MountData.MountingForce)");

						// If the expression yields something other than a string, the title
						// becomes null.
						chart.Title = ConditionParser.Parse(mountedComponent, titleSettings).Value as string;
					}
				}
				catch(Exception ex)
				{
					Logger.LogException(ex);
				}

				//If there is no setting with this key, this will be null
				var settingsXml =
					Settings.GetString($"{nameof(MountingChartConfigurator)}/{componentType}", null) ??
					//If there is no setting for the component type of the chart, this will get the general setting
					Settings.GetString(nameof(MountingChartConfigurator), null);

				// With no stored XML, a new MountingChartSettings is still applied, so the chart
				// always receives some settings.
				var settings = settingsXml == null ? new MountingChartSettings() :
					MountingChartSettings.FromXml(settingsXml);

				settings.ApplyChartSettings(chart);
			}
			catch
			{ }
		}

		private static void TrendChartLoaded_ApplySettings(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!(sender is TrendChart chart)) return;

				// A TrendChart takes its key only from the attached ComponentType. There is no
				// general fallback key.
				object componentType = chart.GetValue(ComponentTypeProperty);

				//If there is no setting with this key, this will be null
				var settingsXml =
					Settings.GetString($"{nameof(TrendChartConfigurator)}/{componentType}", null);

				// No stored XML means default TrendChartSettings are applied.
				var settings = settingsXml == null ? new TrendChartSettings() :
					TrendChartSettings.FromXml(settingsXml);

				settings.ApplyChartSettings(chart);
			}
			catch
			{ }
		}

		/// <summary>
		/// The changed callback, which does the event wiring, runs only when the stored value
		/// actually changes.
		/// </summary>
		public static void SetFromSettings(DependencyObject element, bool value)
		{
			element.SetValue(FromSettingsProperty, value);
		}
		/// <summary>
		/// These attributes only control listing in design-time property browsers; the changed
		/// callback also handles TrendChart.
		/// </summary>
		[System.Windows.AttachedPropertyBrowsableForType(typeof(LORRANIA.Charts.Wpf.MountingChart))]
		[System.Windows.AttachedPropertyBrowsableForChildren(IncludeDescendants = false)]
		public static bool GetFromSettings(DependencyObject element)
		{
			return (bool)element.GetValue(FromSettingsProperty);
		}



		/// <summary>
		/// Mirrors FromSettingsPropertyChanged, wiring the handlers that consult Preferences first.
		/// </summary>
		private static void FromPreferencesPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			if (d is MountingChart)
			{
				MountingChart chart = d as MountingChart;
				if ((e.NewValue as bool?).GetValueOrDefault())
				{
					chart.Loaded -= MountingChartLoaded_ApplyPreferences;
					chart.Loaded += MountingChartLoaded_ApplyPreferences;

					chart.DataContextChanged -= MountingChartDataContextChanged_ApplyPreferences;
					chart.DataContextChanged += MountingChartDataContextChanged_ApplyPreferences;
				}
				else
				{
					chart.Loaded -= MountingChartLoaded_ApplyPreferences;
					chart.DataContextChanged -= MountingChartDataContextChanged_ApplyPreferences;
				}
			}
			else if (d is TrendChart)
			{
				TrendChart chart = d as TrendChart;
				if ((e.NewValue as bool?).GetValueOrDefault())
				{
					chart.Loaded += TrendChartLoaded_ApplyPreferences;
				}
				else
				{
					chart.Loaded -= TrendChartLoaded_ApplyPreferences;
				}
			}
		}

		private static void MountingChartDataContextChanged_ApplyPreferences(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (!(sender is MountingChart chart)) return;

			ApplyMountingChartPreferences(chart);
		}
		private static void MountingChartLoaded_ApplyPreferences(object sender, RoutedEventArgs e)
		{
			if (!(sender is MountingChart chart)) return;

			ApplyMountingChartPreferences(chart);
		}

		/// <summary>
		/// Resolves the component and builds the title exactly as ApplyMountingChartSettings does.
		/// Only the settings lookup differs.
		/// </summary>
		private static void ApplyMountingChartPreferences(MountingChart chart)
		{
			try
			{
				ComponentViewModel mountedComponent = ((ComponentViewModel)chart.GetValue(ComponentProperty)) ??
					chart.DataContext as MountedComponentViewModel;

				object componentType = mountedComponent?.ComponentType ?? chart.GetValue(ComponentTypeProperty);

				try
				{
					if (mountedComponent != null)
					{
						var titleSettingsPath = $@"MountingChartTitleFormat\{componentType}";

						var titleSettings = Settings.GetString(titleSettingsPath,
							@"Format(""{0}-{1} ({2:#})"", Name, Elements[SerialNumber].Value, MountData.MountingForce)");

						chart.Title = ConditionParser.Parse(mountedComponent, titleSettings).Value as string;
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}

				// For type "X" the order is: Preferences X, Settings X, Preferences general,
				// Settings general. The first non-null value wins.
				var settingsXml =
					Preferences.GetString($"{nameof(MountingChartConfigurator)}/{componentType}", null) ??
					Settings.GetString($"{nameof(MountingChartConfigurator)}/{componentType}", null) ??
					Preferences.GetString(nameof(MountingChartConfigurator), null) ??
					Settings.GetString(nameof(MountingChartConfigurator), null);
					
				// Falls back to default MountingChartSettings when none of the four keys has a
				// value.
				var settings = settingsXml == null ? new MountingChartSettings() : MountingChartSettings.FromXml(settingsXml);

				settings.ApplyChartSettings(chart);
			}
			catch
			{ }
		}
		private static void TrendChartLoaded_ApplyPreferences(object sender, RoutedEventArgs e)
		{
			try
			{
				if (!(sender is TrendChart chart)) return;

				object componentType = chart.GetValue(ComponentTypeProperty);

				//If there is no setting with this key, this will be null
				var settingsXml = Preferences.GetString($"{nameof(TrendChartConfigurator)}/{componentType}", null) ??
					Settings.GetString($"{nameof(TrendChartConfigurator)}/{componentType}", null);

				var settings = settingsXml == null ? new TrendChartSettings() : TrendChartSettings.FromXml(settingsXml);

				settings.ApplyChartSettings(chart);
			}
			catch
			{ }
		}

		/// <summary>
		/// True attaches the Preferences-based handlers through FromPreferencesPropertyChanged.
		/// </summary>
		public static void SetFromPreferences(DependencyObject element, bool value)
		{
			element.SetValue(FromPreferencesProperty, value);
		}
		[System.Windows.AttachedPropertyBrowsableForType(typeof(LORRANIA.Charts.Wpf.MountingChart))]
		[System.Windows.AttachedPropertyBrowsableForChildren(IncludeDescendants = false)]
		public static bool GetFromPreferences(DependencyObject element)
		{
			return (bool)element.GetValue(FromPreferencesProperty);
		}

		#endregion

	}
}
