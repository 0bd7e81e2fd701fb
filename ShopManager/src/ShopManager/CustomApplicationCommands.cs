/*
 * Captures the primary screen and either prints it or saves it as an image file, through two
 * static commands. Both handlers call CopyScreen, which grabs the screen with GDI+ into a bitmap,
 * converts it to a WPF BitmapSource and then releases the native bitmap handle. Printing draws
 * that source onto a DrawingVisual, and saving picks an encoder from the chosen file's extension.
 * Each command is created on first access to its property and reused after that.
 */
using Microsoft.Win32;
using System.Windows.Controls;
using System.Windows;

using BRIRAVIK.Common;
using System.IO;
using System.Windows.Interop;
using System.Windows.Media;
using BRIRAVIK.Services;
using System.Windows.Media.Imaging;
using SystemParameters = System.Windows.SystemParameters;
using System.Drawing;
using System.Runtime.InteropServices;


namespace ShopManager
{
    public static class CustomApplicationCommands
    {
        private static DelegateCommand _printScreenCommand;
        public static DelegateCommand PrintScreenCommand
        {
            get
            {
                // The first read creates the command and stores it in the field, and every later
                // read returns that same instance.
                return _printScreenCommand ?? (_printScreenCommand = new DelegateCommand(PrintScreenExecute));
            }
        }
        private static void PrintScreenExecute(object obj)
        {
            var dialog = new PrintDialog();
            var drawingVisual = new DrawingVisual();
            var screenSource = CopyScreen();
            using (var context = drawingVisual.RenderOpen())
            {
                // The rectangle starts at the origin and matches the captured image's size, so the
                // whole capture is drawn unscaled.
                context.DrawImage(screenSource, new Rect(0, 0, screenSource.Width, screenSource.Height));
            }
            // The dialog is never shown, so the visual goes straight to the default print queue
            // with "Shop Manager" as the job description.
            dialog.PrintVisual(drawingVisual, "Shop Manager");

        }

        private static DelegateCommand _saveScreenCommand;
        public static DelegateCommand SaveScreenCommand
        {
            get
            {
                return _saveScreenCommand ?? (_saveScreenCommand = new DelegateCommand(SaveScreenExecute));
            }
        }
        private static void SaveScreenExecute(object obj)
        {
            // The screen is captured before the save dialog opens, so the dialog does not appear
            // in the image.
            var screenSource = CopyScreen();

            SaveFileDialog dlg = new SaveFileDialog();
            dlg.AddExtension = true;
            dlg.DefaultExt = ".JPG";
            dlg.Filter = "JPEG|*.JPG|Bitmap|*.BMP|PNG|*.PNG";
            dlg.FilterIndex = 0;
            if (dlg.ShowDialog() == true)
            {
                // FileMode.Create overwrites any existing file with the same name.
                using (var fs = new FileStream(dlg.FileName, FileMode.Create))
                {
                    // The encoder follows the extension in the chosen file name, not the selected
                    // filter, so "shot.png" saves as PNG even with the JPEG filter selected.
                    var encoder = GetEncoder(dlg.FileName);
                    encoder.Frames.Add(BitmapFrame.Create(screenSource));
                    encoder.Save(fs);
                }
            }
        }

        private static BitmapEncoder GetEncoder(string fileName)
        {
            string strExt = System.IO.Path.GetExtension(fileName);
            // Upper-casing lets ".png" match ".PNG". Any other or missing extension, such as
            // ".jpeg", falls through to JPEG.
            switch ((strExt ?? string.Empty).ToUpperInvariant())
            {
                case ".BMP":
                    return new BmpBitmapEncoder();
                case ".JPG":
                    return new JpegBitmapEncoder();
                case ".PNG":
                    return new PngBitmapEncoder();
                default:
                    return new JpegBitmapEncoder();
            }
        }

        [DllImport("gdi32.dll")]
        private static extern bool DeleteObject(System.IntPtr hObject);

        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int nIndex);

        private static BitmapSource CopyScreen()
        {
            // The size comes from the system metrics in physical pixels, so the bitmap covers the
            // whole primary screen at any display scaling.
            using (Bitmap printScreenFrame = new Bitmap(GetSystemMetrics(0), GetSystemMetrics(1), System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics graphics = Graphics.FromImage(printScreenFrame))
                {
                    // Source and destination both start at (0,0), so the primary screen fills the
                    // bitmap pixel for pixel.
                    graphics.CopyFromScreen(0, 0, 0, 0, printScreenFrame.Size);
                    System.IntPtr hBitmap = printScreenFrame.GetHbitmap();
                    try
                    {
                        // An empty rectangle and default size options convert the whole bitmap at
                        // its own size.
                        return Imaging.CreateBitmapSourceFromHBitmap(hBitmap, System.IntPtr.Zero, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                    }
                    finally
                    {
                        // GetHbitmap hands the caller a GDI object. Deleting it in finally frees
                        // it even if the conversion throws.
                        DeleteObject(hBitmap);
                    }
                }
            }
        }

    }
}
