using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace BRIRAVIK.Common.Converters
{
    /// <summary>
    /// Returns black or white, whichever reads better on the given background color.
    /// </summary>
    public class ContrastingColorConverter : IValueConverter
    {
        /// <summary>
        /// Converts a <see cref="Color"/>, <see cref="SolidColorBrush"/>, or color <see cref="string"/>
        /// into a contrasting black or white color.
        /// </summary>
        /// <param name="value">The original value.</param>
        /// <param name="targetType">The desired return type.</param>
        /// <param name="parameter">The additional parameter.</param>
        /// <param name="culture">The culture.</param>
        /// <returns>The value for usage in the UI.</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value == null) return null;

            // Unparseable strings and unsupported value types fall back to black, which yields
            // white text.
            Color color = Colors.Black;
            if (value is string)
            {
                try
                {
                    color = (Color)ColorConverter.ConvertFromString((string)value);
                }
                catch { }
            }

            if (value is Color)
            {
                color = (Color)value;
            }

            if (value is SolidColorBrush)
            {
                color = ((SolidColorBrush)value).Color;
            }

            Color backgroundColor = color;

            // Rec. 709 luminance weights on linear scRGB channels. Example: pure red gives 0.2126,
            // which is below 0.5, so white is returned.
            double perceivedBrightness = 0.2126 * backgroundColor.ScR + 0.7152 * backgroundColor.ScG + 0.0722 * backgroundColor.ScB;
            Color contrastingColor = perceivedBrightness < 0.5 ? Colors.White : Colors.Black;

            if (targetType == typeof(string)) return contrastingColor.ToString();
            if (targetType == typeof(Color)) return contrastingColor;
            // A Brush target gets a new SolidColorBrush. Any other target type gets a Color.
            if (targetType == typeof(Brush)) return new SolidColorBrush(contrastingColor);

            return contrastingColor;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
