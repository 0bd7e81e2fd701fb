/*
 * Multi-value converter that formats values[0] with the format string held in values[1], so the
 * binding can supply the format at run time. ConvertBack converts edited text back to the type of
 * the first source.
 */
using System;
using System.Windows.Data;

namespace BRIRAVIK.Common.Converters
{
    public class StringFormatConverter : IMultiValueConverter
    {
        public object Convert
            (object[] values, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Exactly two values are required; any other count gives the binding null.
            if (values.Length != 2)
                return null;

            var value = values[0];
            var format = values[1] as string;

            try

            {
                // A format of "N2" builds "{0:N2}", so 1234.5 becomes "1,234.50" under an en-US
                // current culture. An empty or missing format, or one that makes string.Format
                // throw, falls back to plain "{0}" output.
                return string.IsNullOrEmpty(format) ? string.Format("{0}", value) : string.Format("{0:" + format + "}", value);
            }

            catch

            {
                return string.Format("{0}", value);
            }
            

        }


        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, System.Globalization.CultureInfo culture)
        {
            if (value == null)
                return new object[1];

            var intype = targetTypes[0];

            // Nullable targets are unwrapped because Convert.ChangeType cannot target Nullable<T>;
            // this lets "5" become an int for an int? source. A null value yields a single null
            // element.
            if (intype.IsGenericType && intype.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                intype = Nullable.GetUnderlyingType(intype);
            }
            return new object[] { System.Convert.ChangeType(value, intype) };
        }
    }
}
