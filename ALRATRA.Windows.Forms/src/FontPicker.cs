using System.Drawing;
using System.Drawing.Design;
using System.ComponentModel.Design;

namespace ALRATRA.Windows.Forms
{
    /// <summary>
    /// A picker control for a font.
    /// </summary>
    public class FontPicker : PickerBase
    {
        #region Properties

        /// <summary>
        /// Starts with SystemFonts.DefaultFont.
        /// </summary>
        public FontPicker() : base(typeof(Font))
        {
            this.Value = SystemFonts.DefaultFont;
        }

        /// <summary>
        /// The font for this picker.
        /// </summary>
        public new Font Value
        {
            // Hides the base Value; the getter casts whatever the base holds to Font.
            get
            {
                return (Font) base.Value;
            }
            set
            {
                base.Value = value;
            }
        }
        #endregion Properties
    }
}
