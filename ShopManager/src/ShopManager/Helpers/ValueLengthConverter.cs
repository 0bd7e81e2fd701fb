/*
 * One-way WPF converter that shortens long composite strings for display and passes other values
 * through unchanged.
 */
namespace ShopManager.Helpers
{
    using System;
    using System.Globalization;
    using System.Windows.Data;

    internal class ValueLengthConverter : IValueConverter {

        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            if (value is string) {
                var val = value.ToString();
                // Only strings longer than 20 characters that contain both '-' and '/' are cut.
                // For example, "XY-1234/ABCDEFGHIJKLM" (21 characters) becomes "XY", the text
                // before the first '-'.
                if (val.Contains("-") && val.Contains("/") && val.Length > 20) {
                    return val.Substring(0, val.IndexOf("-", StringComparison.Ordinal));
                }
                return value;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            return null;
        }

        #endregion
    }
}
