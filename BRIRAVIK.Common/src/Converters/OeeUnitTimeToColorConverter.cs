/*
 * Multi-value converter that colours the time remaining against the start of a review window. It
 * stays white while more time remains than the window, turns yellow once inside it, and turns red
 * after time has run out; non-TimeSpan inputs give white.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BRIRAVIK.Common.Converters
{


    public class OeeUnitTimeToColorConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var OeeOwnerReviewAllowWindow = new SolidColorBrush(Colors.White);
            // With a 30-minute window, 45 minutes left is white, 10 minutes or exactly zero is
            // yellow, and -5 minutes is red.
            if(value[0] is TimeSpan timeLeft && value[1] is TimeSpan OeeOwnerReviewAllowWindowStart && timeLeft <= OeeOwnerReviewAllowWindowStart)
            {
                if(timeLeft >= TimeSpan.Zero)
                    OeeOwnerReviewAllowWindow = new SolidColorBrush(Colors.Yellow);
                else
                {
                    OeeOwnerReviewAllowWindow = new SolidColorBrush(Colors.Red);
                }
            }
            return OeeOwnerReviewAllowWindow;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }

    }
}
