/*
 * Maps whether a bound value is null to a bool: ValueWhenNull for null, its negation otherwise, so
 * setting it false makes this an is-not-null check.
 */
using System;
using System.Windows.Data;

namespace BRIRAVIK.PressRecording.Converters
{
	public class ObjectIsNullConverter : IValueConverter
	{
		public bool ValueWhenNull { get; set; } = true;

		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			return Object.Equals(value, null) ? ValueWhenNull : !ValueWhenNull;
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	}
}
