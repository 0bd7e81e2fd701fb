using System;
using System.Runtime.InteropServices;
using System.Text;

namespace BRIRAVIK.Common.Converters
{
    /// <summary>
    /// The Windows shell calls of the converters.
    /// </summary>
    internal static class SafeNativeMethods
    {
        /// <summary>
        /// The icon of a file, or of the program its type is opened with; index is the icon's
        /// index in the file that holds it.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        internal static extern IntPtr ExtractAssociatedIcon(HandleRef hInst, StringBuilder iconPath, ref int index);
    }
}
