using System;
using System.Globalization;
using System.Windows.Data;

namespace BRIRAVIK.Common.Converters
{
    /// <summary>
    /// Checked when the value equals the parameter. Unchecking leaves the source as it is (another button of the group set it).
    /// </summary>
    public class EnumToBooleanConverter : IValueConverter
    {
        public Object Convert(Object value, Type targetType, Object param, CultureInfo culture)
        {
            return Object.Equals(value, param);
        }

        public Object ConvertBack(Object value, Type targetType, Object param, CultureInfo culture)
        {
            return (bool)(value ?? false) ? param : Binding.DoNothing;
        }
    }
}
