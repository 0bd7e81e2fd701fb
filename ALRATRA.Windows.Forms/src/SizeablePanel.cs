using System.Drawing;
using System.Windows.Forms;

namespace ALRATRA.Windows.Forms
{
    /// <summary>
    /// Panel that the user resizes by dragging its right edge, its bottom edge or its lower
    /// right corner with the left mouse button.
    /// </summary>
    public class SizeablePanel : Panel
    {
        /// <summary>
        /// Depth in pixels of the grab band along the inner right and bottom edges.
        /// </summary>
        private const int GripSize = 6;

        private Cursor _sizingCursor = null;

        public SizeablePanel()
        {
            this.BorderStyle = BorderStyle.FixedSingle;
            // Repaints the whole panel on every size change, not only the newly exposed strip.
            this.ResizeRedraw = true;
        }

        private Cursor CursorAt(Point p)
        {
            bool right = p.X >= this.ClientSize.Width - GripSize;
            bool bottom = p.Y >= this.ClientSize.Height - GripSize;
            if (right && bottom) return Cursors.SizeNWSE;
            if (right) return Cursors.SizeWE;
            if (bottom) return Cursors.SizeNS;
            return Cursors.Default;
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            // Capture keeps moves arriving after the pointer leaves the panel during a drag.
            if (e.Button == MouseButtons.Left && CursorAt(e.Location) != Cursors.Default)
            {
                _sizingCursor = CursorAt(e.Location);
                this.Capture = true;
            }
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (_sizingCursor == null)
            {
                this.Cursor = CursorAt(e.Location);
                return;
            }
            // The edge stays half a grip past the pointer. A pointer at X 200 gives a width of
            // 203. The axis that is not being dragged keeps its size.
            int width = _sizingCursor == Cursors.SizeNS ? this.Width : e.X + GripSize / 2;
            int height = _sizingCursor == Cursors.SizeWE ? this.Height : e.Y + GripSize / 2;
            // The panel never shrinks below 12 x 12.
            this.Size = new Size(System.Math.Max(width, GripSize * 2), System.Math.Max(height, GripSize * 2));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Any button release ends sizing and hands the pointer back.
            _sizingCursor = null;
            this.Capture = false;
        }
    }
}
