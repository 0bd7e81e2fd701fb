using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace BRIRAVIK.Common.Converters
{
    /// <summary>
    /// Converts a value based on binding to multiple inputs
    /// </summary>
    public class MultiBindingConverter : IMultiValueConverter
    {


        /// <summary>
        /// Converts the source values to a value for the binding target.
        /// </summary>
        /// <returns>object, or DependencyProperty.UnsetValue if any exceptions are thrown during conversion</returns>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the first binding value is used, and the others are ignored. An empty array
            // gives null.
            var value = values.FirstOrDefault();
            try
            {
                if (value == DependencyProperty.UnsetValue)
                    return value;
                // Nullable targets convert to their underlying type. Example: "5" bound to int?
                // becomes 5.
                return value == null ? null : System.Convert.ChangeType(value, Nullable.GetUnderlyingType(targetType) ?? targetType);
            }
            catch (Exception e)
            {
                ALRATRA.Logging.Logger.LogException(e);
                // UnsetValue makes WPF use the fallback value instead of showing a bad result.
                return DependencyProperty.UnsetValue;
            }
        }


        /// <summary>
        /// Converts the binding target value to the source binding values.
        /// </summary>
        /// <returns>object[] with each element DependencyProperty.Unset if any exceptions are thrown during conversion</returns>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            var list = new List<object>();
            foreach (var t in targetTypes)
            {
                try
                {
                    if (t == null)
                    {
                        list.Add(null);
                        continue;
                    }
                    // The same value goes back to every source, converted to each source's type. A
                    // failing source gets UnsetValue, and this does not block the others.
                    list.Add(value == null ? null : System.Convert.ChangeType(value, Nullable.GetUnderlyingType(t) ?? t));
                }
                catch (Exception e)
                {
                    ALRATRA.Logging.Logger.LogException(e);
                    list.Add(DependencyProperty.UnsetValue);
                }
            }
            return list.ToArray();
        }
    }
}
