using System.Drawing;

namespace ALRATRA.Windows.Forms.Properties
{
    /// <summary>
    /// The images of the SQL editor's file buttons, embedded beside this file as PNG resources.
    /// </summary>
    internal static class Resources
    {
        internal static Bitmap Save_File
        {
            get { return GetBitmap("Save_File"); }
        }

        internal static Bitmap Open_File
        {
            get { return GetBitmap("Open_File"); }
        }

        private static Bitmap GetBitmap(string name)
        {
            return new Bitmap(typeof(Resources).Assembly.GetManifestResourceStream("ALRATRA.Windows.Forms.Properties." + name + ".png"));
        }
    }
}
