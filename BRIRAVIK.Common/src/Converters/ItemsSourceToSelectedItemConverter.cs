/*
 * Multi-value converter that builds a new list of the same runtime type as values[0]. It copies
 * each item across, but puts values[1] in place of any item equal to it. ConvertBack returns null.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Windows;
using System.Windows.Data;

namespace BRIRAVIK.Common.Converters
{
    public class ItemsSourceToSelectedItemConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // The list type needs a parameterless constructor. If creation or the IList cast
                // fails, or an item is null, the catch returns values[0] unchanged.
                var returnList = (IList)Activator.CreateInstance(value[0].GetType());
                foreach(var item in value[0] as IList)
                {
                    // Each matching item is replaced by the exact instance in values[1], even when
                    // Equals compares by value.
                    if(item.Equals(value[1]))
                        returnList.Add(value[1]);
                    else
                        returnList.Add(item);
                }
                return returnList;
            }
            catch(Exception)
            {
                return value[0];
            }
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return null;
        }
    }
}
