using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace BRIRAVIK.Common.Converters
{
    /// <summary>
    /// Converter to convert a double to a GridLength (and the reverse)
    /// </summary>
    public class FieldWidthToColumnWidthConverter : IValueConverter
    {
        /// <summary>
        /// Convert the DataGridColumn Width to a GridLength
        /// </summary>
        /// <param name="value">DataGridColumn Width</param>
        /// <param name="targetType">GridLength</param>
        /// <returns>(GridLength) Column Width</returns>
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            try
            {
                // Any value type goes through GridLengthConverter. A double such as 120 becomes a
                // 120-pixel length. Types it cannot convert fall to Auto.
                if (value is ValueType)
                {
                    GridLengthConverter converter = new GridLengthConverter();
                    return (GridLength)converter.ConvertFrom(value);
                }
                return GridLength.Auto;
            }
            catch (Exception)
            {
                return GridLength.Auto;
            }
        }

        /// <summary>
        /// Convert the GridLength to a double
        /// </summary>
        /// <param name="value">column width</param>
        /// <param name="targetType">double</param>
        /// <returns>double, null</returns>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            GridLength gridLen = new GridLength();

            try
            {
                if (value is GridLength)
                {
                    gridLen = (GridLength)value;
                    // Auto maps back to null. Star and pixel lengths both return only their
                    // number, so the star unit is lost.
                    return gridLen.IsAuto ? null : (object) gridLen.Value;
                }
                return null;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
