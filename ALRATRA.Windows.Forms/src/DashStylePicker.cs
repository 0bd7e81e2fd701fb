/*
 * Provides a picker for a DashStyle value whose text cannot be edited, starting at Solid. Its
 * nested editor paints each value as a sample line. The constructor gives the base an instance of
 * that editor, sets PaintValueWidth to 40 and turns PaintValueFrame off.
 */
using System.Drawing;
using System.Drawing.Design;
using System.Drawing.Drawing2D;
using System.ComponentModel;
using System.ComponentModel.Design;

namespace ALRATRA.Windows.Forms
{
    public class DashStylePicker : PickerBase
    {
        private class DashStyleEditor : UITypeEditor 
        {
            public DashStyleEditor ()
            {
            }

            /// <summary>
            /// None means the editor offers no drop-down or dialog; it is used only to paint
            /// values.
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
            /// Expects e.Value to be a boxed DashStyle, and a null value paints nothing. The line
            /// runs across the full bounds at the vertical middle. For example, bounds with Y 2 and
            /// height 15 give y = 2 + 15 / 2 = 9, using integer division.
            /// </summary>
            public override void PaintValue(PaintValueEventArgs e)
            {
                if (e.Value != null) 
                {
                    DashStyle dashStyle = (DashStyle) e.Value;

                    Rectangle rect = e.Bounds;
                    int y = rect.Y + rect.Height / 2;
                    
                    Point p1 = new Point(rect.Left, y);
                    Point p2 = new Point(rect.Right, y);

                    // System colors make the sample follow the current Windows color scheme, and
                    // the pen is two pixels wide.
                    Pen dashPen = new Pen(SystemColors.WindowText);
                    
                    dashPen.DashStyle = dashStyle;
                    dashPen.Width = 2;
                    
                    Brush bkBrush = new SolidBrush(SystemColors.Window);

                    try 
                    {
                        // Saving and then restoring the graphics state leaves the caller's
                        // Graphics as it was. The finally block disposes the pen and the brush
                        // even if drawing throws.
                        GraphicsState state = e.Graphics.Save();
                                
                        e.Graphics.FillRectangle(bkBrush, rect);
                        e.Graphics.DrawLine(dashPen, p1, p2);
                        e.Graphics.Restore(state);
                    }
                    finally 
                    {
                        dashPen.Dispose();
                        bkBrush.Dispose();
                    }       
                }
            }
        }

        public DashStylePicker() : base(typeof(DashStyle))
        {
            this.Value = DashStyle.Solid;
            this.Editor = new DashStyleEditor();
            this.TextEditable = false;
            this.PaintValueFrame = false;
            this.PaintValueWidth = 40;
        }

        #region Properties

        /// <summary>
        /// The dash style value for property
        /// </summary>
        public new DashStyle Value
        {
            get
            {
                return (DashStyle) base.Value;
            }
            set
            {
                base.Value = value;
            }
        }

        #endregion Properties
    }
}
