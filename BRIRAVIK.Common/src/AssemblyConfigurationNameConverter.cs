/*
 * Converts in both directions between an AssemblyConfiguration and the AssemblyConfigurationName
 * entry with the same Id, for WPF bindings; going back, it fetches the configuration from the
 * service located at runtime.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common
{
	public class AssemblyConfigurationNameConverter : IValueConverter
	{
		public List<AssemblyConfigurationName> AssemblyConfigurationNames { get; set; }

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			// The explicitly set list wins; otherwise a CollectionViewSource passed as parameter
			// supplies it. Without a list, or when value is not a configuration, value passes
			// through unchanged.
			IList<AssemblyConfigurationName> names = AssemblyConfigurationNames ??
				(parameter as System.Windows.Data.CollectionViewSource)?.Source as IList<AssemblyConfigurationName>;
			var currentConfig = value as AssemblyConfiguration;

			if (names == null || currentConfig == null) return value;

			// Null when no entry has the same Id.
			return names.FirstOrDefault(c => c.Id == currentConfig.Id);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			AssemblyConfigurationName name = value as AssemblyConfigurationName;

			if (name == null) return null;

			// A null Id is looked up as 0.
			return ServiceLocator.Instance.GetService<IAssemblyConfigurationService>().Find(name.Id.GetValueOrDefault());
		}
	}
}
