/*
 * Converts measurements between inches and pixels at a fixed 96 pixels per inch, for
 * System.Drawing sizes and points and for plain int, float and double values. Convert goes from
 * inches to pixels and ConvertBack from pixels to inches, each through a public static helper that
 * can also be called directly. If a helper throws, the binding receives 0 instead.
 */
using System;
using System.Security.RightsManagement;
using System.Windows.Data;
using System.Drawing;

namespace BRIRAVIK.Common.Converters
{
    public class InchesToPixelsConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                return InchesToPixels(value);
            }
            catch(Exception)
            {
                // A failure yields the int 0, whatever target type was requested.
                return 0;
            }

        }


        /// <summary>
        /// Null stays null and unrecognised types come back unchanged. Integer types are truncated
        /// after scaling: Size(2, 3) becomes Size(192, 288), and int 1 becomes 96.
        /// </summary>
        public static object InchesToPixels(object value)
        {
            if (value == null)
                return null;
            // The resolution is a constant and is not read from the display. The vertical factor
            // applies only to Size heights and Point Y values; scalars always use the horizontal
            // factor.
            var horRes = 96f; var verRes = 96f;
            if (value is Size size)
                return new Size((int)(size.Width * horRes), (int)(size.Height * verRes));
            else if (value is SizeF sizeF)
                return new SizeF(sizeF.Width * horRes, sizeF.Height * verRes);
            else if (value is Point point)
                return new Point((int)(point.X * horRes), (int)(point.Y * verRes));
            else if (value is PointF pointF)
                return new PointF(pointF.X * horRes, pointF.Y * verRes);
            else if (value is int)
                return (int)((int)value * horRes);
            else if (value is float)
                return (float)value * horRes;
            else if (value is double)
                return ((double)value * horRes);
            else
                return value;

        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            try
            {
                return PixelsToInches(value);
            }
            catch(Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Integer types truncate toward zero after dividing, so int 100 becomes 1 and Point(47,
        /// 200) becomes Point(0, 2). Float and double keep the fraction, so 48.0 becomes 0.5.
        /// </summary>
        public static object PixelsToInches(object value)
        {
            if (value == null)
                return null;
            var horRes = 96f; var verRes = 96f;
            if (value is Size size)
                return new Size((int)(size.Width / horRes), (int)(size.Height / verRes));
            else if (value is SizeF sizeF)
                return new SizeF(sizeF.Width / horRes, sizeF.Height / verRes);
            else if (value is Point point)
                return new Point((int)(point.X / horRes), (int)(point.Y / verRes));
            else if (value is PointF pointF)
                return new PointF(pointF.X / horRes, pointF.Y / verRes);
            else if (value is int)
                return (int)((int)value / horRes);
            else if (value is float)
                return (float)value / horRes;
            else if (value is double)
                return (double)value / horRes;
            else
                return value;
        }

    }
}
