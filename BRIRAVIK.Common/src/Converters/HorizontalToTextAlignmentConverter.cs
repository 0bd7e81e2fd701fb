/*
 * Maps HorizontalAlignment to TextAlignment and back, so text alignment can follow a layout
 * alignment. Left, Right and Center map to their namesakes both ways, while Stretch pairs with
 * Justify, so every value round-trips.
 */
using System;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;

namespace BRIRAVIK.Common.Converters
{
    public class HorizontalToTextAlignmentConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            TextAlignment alignment;
            // The value must be a boxed HorizontalAlignment, or the cast throws. Stretch is the
            // only member left for the default branch, and it becomes Justify.
            switch((HorizontalAlignment)value)
            {
                case HorizontalAlignment.Center:
                    alignment = TextAlignment.Center;
                    break;
                case HorizontalAlignment.Left:
                    alignment = TextAlignment.Left;
                    break; 
                case HorizontalAlignment.Right:
                    alignment = TextAlignment.Right;
                    break;
                default:
                    alignment = TextAlignment.Justify;
                    break;   
            }
            return alignment;
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {

            HorizontalAlignment alignment;

            // The same rule holds for TextAlignment: Justify is the only member left for the
            // default branch.
            switch ((TextAlignment)value)
            {
                case TextAlignment.Left:
                    alignment = HorizontalAlignment.Left;
                    break;
                case TextAlignment.Right:
                    alignment = HorizontalAlignment.Right;
                    break;
                case TextAlignment.Center:
                    alignment = HorizontalAlignment.Center;
                    break;
                default: // Justify
                    alignment = HorizontalAlignment.Stretch;
                    break;
            }

            return alignment;
        }

        #endregion
    }
}
