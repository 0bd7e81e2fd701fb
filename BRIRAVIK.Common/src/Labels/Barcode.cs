/*
 * A user control that draws a barcode from a text payload. Setting Payload (a dependency
 * property), Symbology or SizeInInches each calls UpdateBarcode. UpdateBarcode builds the barcode
 * with IronBarCode, resizes it if a size is set, and turns the rendered System.Drawing image into
 * a WPF ImageSource for BarcodeImage. Any error is logged, and the image shown before stays in
 * place.
 */
using ALRATRA.Logging;
using IronBarCode;
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Drawing;
using BRIRAVIK.Common.Converters;
using ImageSource = System.Windows.Media.ImageSource;

namespace BRIRAVIK.Common.Labels
{
    /// <summary>
    /// Interaction logic for Barcode.xaml
    /// </summary>
    public partial class Barcode : UserControl
    {
        public static readonly System.Windows.DependencyProperty PayloadProperty = System.Windows.DependencyProperty.Register(
           "Payload", typeof(string), typeof(Barcode), new PropertyMetadata(null, new PropertyChangedCallback(PayloadChangedCallback)));

        public Barcode()
        {
            InitializeComponent();
        }

        private BarcodeWriterEncoding _symbology = BarcodeWriterEncoding.QRCode;
        public BarcodeWriterEncoding Symbology
        {
            get => _symbology;
            set
            {
                _symbology = value;
                UpdateBarcode();
            }
        }

        private SizeF _sizeInInches;
        public SizeF SizeInInches
        {
            get => _sizeInInches;
            set
            {
                _sizeInInches = value;
                UpdateBarcode();
            }
        }

        private static void PayloadChangedCallback(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            Barcode control = d as Barcode;
            control.UpdateBarcode();
        }

        public string Payload
        {
            get { return (string)GetValue(PayloadProperty); }
            set { SetValue(PayloadProperty, value); }
        }

        private void UpdateBarcode()
        {
            try
            {
                // A null or empty payload leaves the current image as it is and does not clear it.
                if (string.IsNullOrEmpty(Payload))
                    return;

                GeneratedBarcode barcode = BarcodeWriter.CreateBarcode(Payload, Symbology);
                // SizeF.Empty (0×0) means no size was given, so the barcode keeps its default size
                // and the Image element's size is not set.
                if (SizeInInches !=  SizeF.Empty)
                {
                    System.Drawing.SizeF newSize = (System.Drawing.SizeF)InchesToPixelsConverter.InchesToPixels(SizeInInches);
                    float outputDpiX = 10.0f;
                    float outputDpiY = 10.0f;

                    // The bitmap is made ten times the converted pixel size and shown at that
                    // size. For example, if the conversion gives 100×50, the bitmap is 1000×500
                    // while BarcodeImage is 100×50.
                    barcode = barcode.ResizeTo((int)(newSize.Width * outputDpiX), (int)(newSize.Height * outputDpiY));

                    BarcodeImage.Width = newSize.Width;
                    BarcodeImage.Height = newSize.Height;
                }
                // Margins are set to zero before rendering, so the image holds only the symbol.
                BarcodeImage.Source = ConvertImage(barcode.SetMargins(0).Render());
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        public static ImageSource ConvertImage(System.Drawing.Image image)
        {
            try
            {
                if (image == null)
                    return null;

                MemoryStream stream = new MemoryStream();
                image.Save(stream, ImageFormat.Png);
                var imgsrc = new BitmapImage();
                imgsrc.BeginInit();
                // The stream is rewound to the start because Save leaves its position at the end,
                // where BitmapImage would find nothing to read.
                stream.Seek(0, SeekOrigin.Begin);
                imgsrc.StreamSource = stream;
                imgsrc.EndInit();
                return imgsrc;
            }
            catch
            {

            }
            // A failure during conversion is swallowed and gives null, the same as a null image.
            return null;
        }
    }
}
