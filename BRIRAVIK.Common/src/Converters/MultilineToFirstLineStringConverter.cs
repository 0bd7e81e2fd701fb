/*
 * Reduces multiline text, or a sequence of strings, to its first line for display. Converting back
 * always yields null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Data;

namespace BRIRAVIK.Common.Converters
{
    [ValueConversion(typeof(bool), typeof(Visibility))]
    public sealed class MultilineToFirstLineStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            IEnumerable<string> lines = null;

            if (value is string)
            {
                // Empty entries are removed, so leading blank lines are skipped: two blank lines
                // followed by A and B give A, and an empty string gives null.
                lines = (value as string).Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            }
            else if (value is IEnumerable<string>)
            {
                lines = value as IEnumerable<string>;
            }

            // A sequence is used as given, so its first item may be empty. Null or any other type
            // yields null.
            if (lines != null && lines.Any())
                return lines.FirstOrDefault();
            else
                return null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
