/*
 * Binding converter that turns text such as "Italic" into a WPF FontStyle and a style back into
 * text; each failure is written to the debug output and replaced by the Normal style rather than
 * passed on to the binding.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace LORRANIA.Charts.Converters
{
    public class StringFontStyleConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A null value fails at ToString and an unknown name such as "Heavy" fails in
            // ConvertFrom; both land in the catch and yield the Normal style.
            try
            {
                FontStyleConverter converter = new FontStyleConverter();
                return converter.ConvertFrom(value.ToString());
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e);
                return new FontStyleConverter().ConvertFrom("Normal");
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                FontStyleConverter converter = new FontStyleConverter();
                return converter.ConvertTo(value, typeof(string));
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e);
                return new FontStyleConverter().ConvertTo("Normal", typeof(string));
            }
        }
    }
}
