/*
 * Binding converter that maps a weight name such as "Bold" to a WPF FontWeight and a weight back
 * to text; any exception is logged to the debug output and answered with the Normal weight.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LORRANIA.Charts.Converters
{
    public class StringFontWeightConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                FontWeightConverter converter = new FontWeightConverter();
                // Unlike the style converter, the raw value is passed without ToString, so null or
                // a type the converter cannot read throws here and falls back to Normal.
                return converter.ConvertFrom(value);
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e);
                return new FontWeightConverter().ConvertFrom("Normal");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                FontWeightConverter converter = new FontWeightConverter();
                return converter.ConvertTo(value, typeof(string));
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e);
                return new FontWeightConverter().ConvertTo("Normal", typeof(string));
            }
        }
    }
}
