using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Drawing.Text;
namespace ALRATRA.Barcoding
{
	public static class BarcodeFonts
	{
        private static PrivateFontCollection _fonts;

        static BarcodeFonts()
        {

            //Create a private font collection object.
            _fonts = new PrivateFontCollection();

            // Get a list of font files in this assembly.
            foreach (String resource in Assembly.GetExecutingAssembly().GetManifestResourceNames())
            {
                // Case-sensitive match anywhere in the resource name, so a lowercase ".ttf"
                // resource is skipped.
                if (resource.Contains(".TTF"))
                {
                    using (Stream fontStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                    {
                        // Stops scanning the remaining resources rather than skipping just this
                        // one.
                        if (fontStream == null)
                            break;

                        // Convert the Stream object to memory object by copying its bytes.
                        int count = (int)fontStream.Length;
                        // Unmanaged copy because AddMemoryFont takes a pointer and length, not a
                        // managed array.
                        IntPtr fontPtr = Marshal.AllocCoTaskMem(count);
                        Byte[] bytes = new Byte[count];
                        // A single Read may return fewer than count bytes; any unread tail stays
                        // zero.
                        fontStream.Read(bytes, 0, count);
                        Marshal.Copy(bytes, 0, fontPtr, count);

                        // Add the font in memory to the collection of TTF font files.
                        _fonts.AddMemoryFont(fontPtr, count);

                        // Release the memory occupied by the memory font pointer.
                        Marshal.FreeCoTaskMem(fontPtr);
                    }
                }
            }
        }

        /// <summary>
        /// Returns a new Font on each call at size 128, so the caller owns and disposes it; null if
        /// the embedded font did not load.
        /// </summary>
        public static Font Code128Font
        {
            get
            {
                foreach (FontFamily family in _fonts.Families)
                {
                    if (family.Name == "Code 128")
                        return new Font(family, 128, FontStyle.Regular);
                }
                return null;
            }

        }

        /// <summary>
        /// Returns a new Font on each call at size 64, so the caller owns and disposes it; null if
        /// no family with this name was loaded.
        /// </summary>
        public static Font Code39Font
        {
            get
            {
                foreach (FontFamily family in _fonts.Families)
                {
                    if (family.Name == "Free 3 of 9")
                        return new Font(family, 64, FontStyle.Regular);
                }
                return null;
            }
        }


    }
}
