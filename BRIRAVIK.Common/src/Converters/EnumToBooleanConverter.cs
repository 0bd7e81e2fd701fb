using System;
using System.Globalization;
using System.Windows.Data;

namespace BRIRAVIK.Common.Converters
{
    /// <summary>
    /// Checked when the value equals the parameter. Unchecking returns null instead of a value.
    /// </summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object param, CultureInfo culture)
        {
            return Object.Equals(value, param);
        }

        public Object ConvertBack(Object value, Type targetType, Object param, CultureInfo culture)
        {
            return (bool)(value ?? false) ? param : null;
        }
    }
}
