/*
 * Shows one of two labels stored in a BIT element's Format, such as "No,Yes", and FormatValue
 * picks which one is returned. For other items, the binding parameter is returned instead, or
 * FormatValue as text when the parameter is null.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Data;

using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{
    public class ElementBooleanFormatConverter : IValueConverter
    {
        public bool FormatValue { get; set; }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                if (value is ElementViewModel element && element.DataType == "BIT" && !string.IsNullOrEmpty(element.Format))
                {
                    //parse the string
                    Match m = Regex.Match(element.Format, @"(\w+),(\w+)");
                    // Two capture groups plus the whole match make three groups. With "No,Yes", a
                    // true FormatValue selects group 2, Yes, and a false one selects No.
                    if (m.Groups.Count == 3)
                    {
                        return this.FormatValue ? m.Groups[2] : m.Groups[1];
                    }
                }
            }
            catch
            {
                //if it fails, do not localize the string
            }

            object result = parameter;
            if (null == parameter)
            {
                result = this.FormatValue.ToString();
            }
            return result;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
