/*
 * Turns a byte array bound from a view model into a WPF BitmapImage that an image control can
 * show.
 */
using System;
using System.Globalization;
using System.IO;
using System.Windows.Data;
using System.Windows.Media.Imaging;

namespace ShopManager.System_Manager.Helpers.Converters
{
    internal class ImageBinaryToSourceConverter : IValueConverter
    {
        #region IValueConverter Members

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Any value that is not a byte array, null included, gives null, so no image is shown.
            var byteArray = value as byte[];
            if (byteArray == null)
                return null;

            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            // The image decodes from this stream, which must be set between BeginInit and EndInit.
            bitmapImage.StreamSource = new MemoryStream(byteArray);
            bitmapImage.EndInit();
            return bitmapImage;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }

        #endregion
    }
}
