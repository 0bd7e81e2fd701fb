/*
 * WPF converter that joins a sequence of strings into one string using Seperator, or splits a
 * string into a List<string> on Seperator. It picks the direction from the requested target type,
 * not from whether Convert or ConvertBack was called, so both methods behave the same. Any other
 * pairing of value and target type passes the value through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.RightsManagement;
using System.Windows;
using System.Windows.Data;

namespace BRIRAVIK.Common.Converters
{
    public class DelimitedStringToStringListConverter : IValueConverter
    {

        /// <summary>
        /// Defaults to Environment.NewLine, so each line of multi-line text becomes one list item.
        /// </summary>
        public string Seperator { get;  set; } = Environment.NewLine;

        /// <summary>
        /// With separator "," the text "a,,b" splits to [a, b] while this is true, and to [a, "",
        /// b] when false.
        /// </summary>
        public bool RemoveEmptyEntries { get; set; } = true;

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {


            // Any IEnumerable<string>, a List<string> included, takes the join branch when the
            // target is string; an empty sequence joins to an empty string.
            IEnumerable<string> model = value as IEnumerable<string>;
            if (model != null && targetType == typeof(string))
            {
                return string.Join(Seperator, model);
            }
            else if (value is string && targetType == typeof(List<string>))
            {
                // Only an exact List<string> target triggers the split; a target of IList<string>
                // or IEnumerable<string> falls through to the pass-through branch.
                return (value as string)?.Split(new string[] { Seperator }, options: RemoveEmptyEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None).ToList();
            }
            else
                return value;
        }

        /// <summary>
        /// Mirrors Convert line for line, so the same rules apply in both binding directions.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            IEnumerable<string> model = value as IEnumerable<string>;
            if (model != null && targetType == typeof(string))
            {
                return string.Join(Seperator, model);
            }
            else if (value is string && targetType == typeof(List<string>))
            {
                return (value as string)?.Split(new string[] { Seperator }, options: RemoveEmptyEntries ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None).ToList();
            }
            else
                return value;
        }
    }
}
