/*
 * Multi-value converter that colours a current count against a target. Below target is red, at or
 * above 110% of target is blue, and anything between is white; white is also used when either
 * value is not an int.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{


    public class OeeQuotaRateToColorConverter : IMultiValueConverter
    {
        public object Convert(object[] value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var QuotaRateColor = new SolidColorBrush(Colors.White);
            if(value[0] is int && value[1] is int Target)
            {
                int current = (int)value[0];


                // With a target of 100, 99 is red, 105 stays white and 120 is blue; the upper
                // bound Target * 1.1 is compared as a double.
                if(current < Target)
                    QuotaRateColor = new SolidColorBrush(Colors.Red   );
                else if(current >= (Target * 1.1))
                    QuotaRateColor = new SolidColorBrush(Colors.Blue);
            }
            return QuotaRateColor;
        }

        public object[] ConvertBack(object value, Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }


    }
}
