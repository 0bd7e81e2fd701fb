/*
 * One-way converter that renders a FlaggableDays flag set as a compact run of day abbreviations in
 * Sunday-to-Saturday order; ConvertBack is not supported.
 */
using System;
using System.Windows;
using System.Windows.Data;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{
    public class FlaggableDaysToStringConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            // Anything that is not a FlaggableDays value, null included, yields an empty string.
            var returnVal = string.Empty;
            if(value is FlaggableDays flaggableDays)
            {
                // Each set flag appends its abbreviation in this fixed order, so
                // Monday|Wednesday|Friday becomes "MWF" and Sunday|Saturday becomes "SuSa".
                if(flaggableDays.HasFlag(FlaggableDays.Sunday)) returnVal += "Su";
                if(flaggableDays.HasFlag(FlaggableDays.Monday)) returnVal += "M";
                if(flaggableDays.HasFlag(FlaggableDays.Tuesday)) returnVal += "Tu";
                if(flaggableDays.HasFlag(FlaggableDays.Wednesday)) returnVal += "W";
                if(flaggableDays.HasFlag(FlaggableDays.Thursday)) returnVal += "Th";
                if(flaggableDays.HasFlag(FlaggableDays.Friday)) returnVal += "F";
                if(flaggableDays.HasFlag(FlaggableDays.Saturday)) returnVal += "Sa";
            }

            return returnVal;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
