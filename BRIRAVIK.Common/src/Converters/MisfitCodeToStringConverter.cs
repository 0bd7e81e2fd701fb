/*
 * Displays a MisfitCode as text. None uses the default "Good Press" and other codes use their enum
 * description. The resource service is then asked for a value under the code's name, with that
 * text as the second argument.
 */
using System;
using System.Globalization;
using System.Windows.Data;

using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{
    public class MisfitCodeToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is MisfitCode)
            {
                try
                {
                    var resourceService = ServiceLocator.Instance.GetService<IResourceService>();
                    string displayValue = ((MisfitCode)value == MisfitCode.None)
                        ? "Good Press"
                        // using EnumerationDescription.GetDescription instead of Description property of EnumText
                        // so that this converter works for columns that use enums that are not wrapped in EnumText<T>.
                        : EnumerationDescription.GetDescription((Enum)value);
                    return resourceService.GetValue(value.ToString(), displayValue);
                }
                catch (Exception)
                {
                    // An exception while locating the service or reading the description yields
                    // null.
                    return null;
                }
            }
            // Values that are not a MisfitCode, null included, pass through unchanged.
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
