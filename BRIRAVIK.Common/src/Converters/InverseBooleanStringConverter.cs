/*
 * Binds a string holding "true" or "false" to a Boolean target as the opposite value, and writes
 * the opposite back as lowercase text.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BRIRAVIK.Common.Converters
{
    public class InverseBooleanStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {

            if (value == null) return null;
            // Only bool and bool? targets get a value. Letter case is ignored, so "TRUE" gives
            // false, while any other text such as "yes" gives null.
            if ((Nullable.GetUnderlyingType(targetType) ?? targetType) != typeof(Boolean)) return null;

            switch (value.ToString().ToLower())
            {
                case "true":
                    return false;
                case "false":
                    return true;
                default:
                    return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;
            if (targetType != typeof(string)) throw new InvalidOperationException("The target must be a string");
            switch ((bool?)value)
            {
                case true:
                    return "false";
                case false:
                    return "true";
                default:
                    return null;
            }
        }
    }
}
