/*
 * An image stored as raw bytes with a name and format, shared by element lookups and component
 * types. Two properties decode the bytes into WPF bitmaps, building a new object on every read.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace BRIRAVIK.Data
{
    public class Image
    {
        public Image()
        {
            ElementLookups = new HashSet<ElementLookup>();
            ComponentTypes = new HashSet<ComponentType>();
        }

        public int ID { get; set; }
        public string Name { get; set; }
        public byte[] Image1 { get; set; }
        public string Format { get; set; }

        public virtual ICollection<ElementLookup> ElementLookups { get; set; }
        public virtual ICollection<ComponentType> ComponentTypes { get; set; }

        /// <summary>
        /// Returns a frozen BitmapImage, or null when there are no bytes or decoding fails.
        /// Freezing makes the image read-only and usable from threads other than the one that
        /// created it.
        /// </summary>
        public BitmapImage Bitmap
        {
            get
            {
                if (Image1 == null)
                    return null;
                try
                {
                    var image = new BitmapImage();

                    image.BeginInit();
                    image.StreamSource = new MemoryStream(Image1);
                    // With no cache, the bitmap keeps no decoded memory store of its own and reads
                    // from the MemoryStream over Image1 when needed.
                    image.CacheOption = BitmapCacheOption.None;
                    image.EndInit();

                    image.Freeze();

                    return image;
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Unlike Bitmap, this builds an unfrozen image with the default cache option. Decoding
        /// errors propagate to the caller instead of turning into null.
        /// </summary>
        public ImageSource Source
        {
            get
            {
                if (Image1 == null)
                    return null;
                var image = new BitmapImage();

                image.BeginInit();
                image.StreamSource = new MemoryStream(Image1);
                image.EndInit();

                return image;
            }
        }

    }
}
