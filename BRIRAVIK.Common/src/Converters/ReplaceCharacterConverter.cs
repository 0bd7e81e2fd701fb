/*
 * One-way converter that turns any value into its string form and replaces every occurrence of
 * CharacterToReplace with ReplaceFor; a null value stays null, and ConvertBack returns null.
 */
using System;
using System.Globalization;
using System.Windows.Data;

namespace BRIRAVIK.Common.Converters
{
    public class ReplaceCharacterConverter : IValueConverter
    {
        public string CharacterToReplace
        {
            get;
            set;
        }

        public string ReplaceFor
        {
            get;
            set;
        }

        public object Convert(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            var initialString = value?.ToString();
            // CharacterToReplace may be a substring of any length. string.Replace throws if it is
            // null or empty, and a null ReplaceFor removes every match.
            return initialString?.Replace(CharacterToReplace, ReplaceFor);
        }

        public object ConvertBack(object value, Type targetType,
            object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
