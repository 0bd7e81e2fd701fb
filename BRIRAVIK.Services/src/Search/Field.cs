using System;
using System.Globalization;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// One value of a search result row, under the id of the field it was selected for.
    /// </summary>
    public class Field
    {
        public Field(string name, object value, string formatString)
        {
            Name = name;
            Value = value;
            FormatString = formatString;
        }

        public string Name { get; }

        public object Value { get; set; }

        public string FormatString { get; }

        public bool Hidden { get; set; }

        /// <summary>
        /// Set when the value holds the text that was searched for.
        /// </summary>
        public bool MatchesSearchCriteria { get; set; }

        /// <summary>
        /// The value as shown, formatted with FormatString where the value takes a format.
        /// </summary>
        public override string ToString()
        {
            if (Value is IFormattable formattable && !string.IsNullOrEmpty(FormatString))
                return formattable.ToString(FormatString, CultureInfo.CurrentCulture);
            return Value?.ToString() ?? string.Empty;
        }
    }
}
