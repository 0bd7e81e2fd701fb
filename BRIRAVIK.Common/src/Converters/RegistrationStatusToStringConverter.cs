/*
 * One-way converter that gives a display label for a RegistrationStatus. It groups states the same
 * way as the brush converter: Registered reads "Success", and Stale, Error and Nullified all read
 * "Error". Null, other types and unlisted values read "Unknown"; ConvertBack is not supported.
 */
using System;
using System.Windows.Data;
using BRIRAVIK.Data;

namespace BRIRAVIK.Common.Converters
{
    public class RegistrationStatusToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // The as-cast to a nullable enum turns null, or any value of another type, into
                // null, which is labelled "Unknown" rather than raising an error.
                var regStatus = value as RegistrationStatus?;
                if (regStatus == null)
                    return "Unknown";
                else
                {
                    switch (regStatus)
                    {
                        case RegistrationStatus.NotRegistered:
                            return "Not Registered";
                        case RegistrationStatus.Registering:
                            return "Registering...";
                        case RegistrationStatus.Nullifying:
                            return "Nullifying...";
                        case RegistrationStatus.Updating:
                            return "Updating Registration...";
                        case RegistrationStatus.Registered:
                            return "Success";
                        case RegistrationStatus.Stale:
                        case RegistrationStatus.Error:
                        case RegistrationStatus.Nullified:
                            return "Error";
                    }
                    // A status value with no case above, such as a numeric value outside the named
                    // members, falls through to "Unknown".
                    return "Unknown";
                }
            }
            catch
            {
                return "Unknown";
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
