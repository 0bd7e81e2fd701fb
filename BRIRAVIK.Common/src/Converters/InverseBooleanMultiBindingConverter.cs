using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;


namespace BRIRAVIK.Common.Converters
{
    /// <summary>
    /// Converts a boolean value by negating it.
    /// </summary>
    public class InverseBooleanMultiBindingConverter : IMultiValueConverter
    {


        /// <summary>
        /// Converts the source values to a value for the binding target.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        {
            // Only the first value is negated. Values that ToBoolean cannot read, such as "yes",
            // log and return UnsetValue.
            var value = values.FirstOrDefault();
            try
            {
                if (value == null) return null;
                return !System.Convert.ToBoolean(value);
            }
            catch (Exception e)
            {
                ALRATRA.Logging.Logger.LogException(e);
                return DependencyProperty.UnsetValue;
            }
        }

        /// <summary>
        /// Converts the binding target value to the source binding values.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        {
            var list = new List<object>();
            foreach (var t in targetTypes)
            {
                try
                {
                    if (value == null || t == null)
                    {
                        list.Add(null);
                        continue;
                    }

                    // A non-bool value throws on the cast and turns into UnsetValue for that
                    // source.
                    list.Add(System.Convert.ChangeType(!(bool)value, t));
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
