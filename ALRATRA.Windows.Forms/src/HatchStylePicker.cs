/*
 * Provides a picker for a HatchStyle value whose text cannot be edited, starting at Cross. The
 * nested editor paints each value as a swatch of that hatch pattern, using the window text color
 * on the window color.
 */
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;

using System.ComponentModel.Design;
namespace ALRATRA.Windows.Forms
{
    /// <summary>
    /// A picker control for a hatch style.
    /// </summary>
    public class HatchStylePicker : PickerBase

    {
        private class HatchStyleEditor : UITypeEditor 
        {
            public HatchStyleEditor ()
            {
           
            }

            /// <summary>
            /// None means the editor offers no drop-down or dialog and is used only for painting.
            /// </summary>
            public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
            {
    
                return UITypeEditorEditStyle.None;
            }

            public override bool GetPaintValueSupported(ITypeDescriptorContext context) 
            {
                return true;
            }

            /// <summary>
            /// Expects e.Value to be a boxed HatchStyle, and a null value paints nothing.
            /// </summary>
            public override void PaintValue(PaintValueEventArgs e)
            {
                if (e.Value != null) 
                {
                    HatchStyle hatchStyle = (HatchStyle) e.Value;

                    Rectangle rect = e.Bounds;
                    Brush hatchBrush = new HatchBrush(hatchStyle, 
                        SystemColors.WindowText, SystemColors.Window);

                    try 
                    {
                        GraphicsState state = e.Graphics.Save();
                        // Moving the rendering origin to the swatch's top-left corner anchors the
                        // hatch pattern to the swatch, so a style looks the same wherever the
                        // bounds fall. Restoring the saved state afterwards puts the caller's
                        // origin back.
                        e.Graphics.RenderingOrigin = new Point(rect.X, rect.Y);
                        e.Graphics.FillRectangle(hatchBrush, rect);
                        e.Graphics.Restore(state);
                    }
                    finally 
                    {
                        // Disposing in finally releases the brush even if the fill throws.
                        hatchBrush.Dispose();
                    }       
                }
            }
        }

        public HatchStylePicker() : base(typeof(HatchStyle))
        {
            this.Value = HatchStyle.Cross;
            this.Editor = new HatchStyleEditor();
            this.TextEditable = false;
        }

        #region Properties

        /// <summary>
        /// The value for this picker property.
        /// </summary>
        public new HatchStyle Value
        {
            get
            {
                return (HatchStyle) base.Value;
            }
            set
            {
                base.Value = value;
            }
        }

        #endregion Properties
    }
}
