/*
 * Turns a ComponentViewModel into tagged text for an S920 barcode. The output is an outer tag
 * named after ComponentType that wraps companyCode, idNumber and one tag per element, each tag
 * named by its ElementId. The elements are filtered by a comma-separated list of allowed IDs. That
 * list comes from the binding parameter, or from the Registration\Elements setting when the
 * parameter is null or empty. Values that are not a ComponentViewModel pass through unchanged.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Windows.Data;

using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{
    public class ComponentToS920BarcodeTextConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            var component = value as ComponentViewModel;
            if (component == null)
                return value;

            var parameterString = parameter as string;

            var strElems = !string.IsNullOrEmpty(parameterString)
                ? parameterString
                : Settings.GetString("Registration\\Elements", null);


            // Empty entries are dropped, so "A,,B" allows A and B. When no list exists at all,
            // every element is written. Entries are not trimmed, so a space after a comma becomes
            // part of the ID.
            var allowedElements =
                                strElems?.Split(
                                        new[] { "," },
                                        StringSplitOptions.RemoveEmptyEntries);
            var sb = new StringBuilder();

            sb.Append("<" + component.ComponentType + ">");
            sb.Append("<companyCode>");
            sb.Append(component.CompanyCode);
            sb.Append("</companyCode>");
            sb.Append("<idNumber>");
            sb.Append(component.IdNumber);
            sb.Append("</idNumber>");

            foreach (var element in component.Elements)
            {
                // Only return barcodeable values
                if (allowedElements != null && !allowedElements.Contains(element.ElementId))
                    continue;

                sb.Append("<" + element.ElementId + ">");
                sb.Append(element.Value);
                sb.Append("</" + element.ElementId + ">");
            }
            sb.Append("</" + component.ComponentType + ">");

            return sb.ToString();
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
