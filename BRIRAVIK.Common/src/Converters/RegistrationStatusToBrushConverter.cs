/*
 * One-way converter that maps a RegistrationStatus to a brush. Registered gives lime green; Stale,
 * Error and Nullified give red; the not-registered and in-progress states give black. ConvertBack
 * is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BRIRAVIK.Data;

namespace BRIRAVIK.Common.Converters
{
    public class RegistrationStatusToBrushConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                // The as-cast to a nullable enum turns null, or a value of another type, into null
                // instead of throwing, and that case falls through to black.
                var regStatus = value as RegistrationStatus?;
                if (regStatus == null)
                    return Brushes.Black;
                else
                {
                    switch (regStatus)
                    {
                        case RegistrationStatus.NotRegistered:
                            return Brushes.Black;
                        case RegistrationStatus.Registering:
                            return Brushes.Black;
                        case RegistrationStatus.Nullifying:
                            return Brushes.Black;
                        case RegistrationStatus.Updating:
                            return Brushes.Black;
                        case RegistrationStatus.Registered:
                            return Brushes.LimeGreen;
                        case RegistrationStatus.Stale:
                        case RegistrationStatus.Error:
                        case RegistrationStatus.Nullified:
                            return Brushes.Red;
                    }
                    // Reached only by a status value that has no case in the switch; it is drawn
                    // black like the in-progress states.
                    return Brushes.Black;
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
