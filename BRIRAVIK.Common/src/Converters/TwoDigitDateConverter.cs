/*
 * Converter that shows values unchanged but parses typed month/year text back into a DateTime on
 * the first day of that month. Text that is not in that form goes through general date parsing,
 * and if that fails too the raw value is returned.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Text.RegularExpressions;

namespace BRIRAVIK.Common.Converters
{
    public class TwoDigitDateConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            if (value == null)
                return null;

            // Matches a one- or two-digit month, then a backslash, slash, hyphen or space, then a
            // two-digit year or a four-digit 19xx or 20xx year, for example "3/24", "03-2024" or
            // "12 1999".
            var pieces = new Regex("^(?<month>(\\d|0\\d|1[0-2]))(\\\\|/|-| )(?<year>(\\d{2}|19\\d{2}|20\\d{2}))$");
            var match = pieces.Match(value.ToString());
            if (match.Success)
            {
                var year = int.Parse(match.Groups["year"].Value);
                var month = int.Parse(match.Groups["month"].Value);
                // Two-digit years use the culture's TwoDigitYearMax: with a max of 2029, "29"
                // becomes 2029 and "30" becomes 1930.
                if (year < 100)
                {
                    return new DateTime((2000 + year > culture.Calendar.TwoDigitYearMax ? 1900 : 2000) + year, month, 1);
                }
                else
                    return new DateTime(year, month, 1);
            }
            else
            {
                try
                {
                    // Text that fails the pattern, such as "2024-03-15", goes to DateTime.Parse
                    // with the current thread culture, not the binding's culture; text that cannot
                    // be parsed is returned as typed.
                    return DateTime.Parse(value.ToString());
                }
                catch
                {
                    return value;
                }
            }
        }
    }
}
