/*
 * Shows the Windows shell icon of a DocumentViewModel's file as a WPF image. Convert checks that
 * the Path exists and asks ExtractAssociatedIcon for a GDI+ Icon built from the native
 * associated-icon call. It then turns that icon's handle into a BitmapSource. A non-document
 * value, a missing file or any failure along the way ends in null, and converting back is not
 * supported.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Data;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{
    public class FileToImageIconConverter : IValueConverter
    {
        public FileToImageIconConverter()
        {
        }


        /// <summary>
        /// Gets the associated icon for a file or folder.
        /// </summary>
        private static Icon ExtractAssociatedIcon(string filePath)
        {
            // Passed by reference to the native call, starting at the first icon.
            var index = 0;

            if (filePath == null)
            {
                throw new ArgumentException("'null' is not valid for 'filePath'", "filePath");
            }

            // Test to see if this is a URI. If it is, grab the local path
            Uri uri;

            // A relative or bare path is not a valid absolute URI, so it is expanded to a full
            // path and parsed again, which makes IsFile true for ordinary local paths.
            try
            {
                uri = new Uri(filePath);
            }
            catch (UriFormatException)
            {
                filePath = Path.GetFullPath(filePath);
                uri = new Uri(filePath);
            }

            // URIs that are not files, such as http addresses, get no icon and return null.
            if (uri.IsFile)
            {
                if (!File.Exists(filePath))
                {
                    throw new FileNotFoundException(filePath);
                }

                var iconPath = new StringBuilder(260);
                iconPath.Append(filePath);

                var ptrIcon = SafeNativeMethods.ExtractAssociatedIcon(new HandleRef(null, IntPtr.Zero),
                    iconPath, ref index);

                if (ptrIcon != IntPtr.Zero)
                {
                    try
                    {
                        // The native handle is wrapped only long enough to clone it. The finally
                        // block then releases that handle with DestroyIcon whether or not cloning
                        // succeeds.
                        using (var icon = Icon.FromHandle(ptrIcon))
                        {
                            return (Icon)icon.Clone();
                        }
                    }
                    finally
                    {
                        DestroyIcon(ptrIcon);
                    }
                }
            }

            return null;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool DestroyIcon(IntPtr hIcon);

        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (!(value is DocumentViewModel folderItem))
                return null;

            try
            {
                if (File.Exists(folderItem.Path))
                {
                    // If extraction returns null, using sysicon.Handle throws and the catch
                    // returns null. The returned Icon owns its handle, so disposing it frees it.
                    using (var sysicon = ExtractAssociatedIcon(folderItem.Path))
                    {
                        // Int32Rect.Empty takes the whole icon, and the empty size options keep
                        // its own size.
                        return Imaging.CreateBitmapSourceFromHIcon(sysicon.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    }
                }

                return null;
            }
            catch
            {
                // the icon could not be extracted
                return null;
            }
        }

        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }
}
