using System;
using System.ComponentModel;
using System.Drawing;

namespace ALRATRA.Barcoding
{
    /// <summary>
    /// A piece of fixed text on a label.
    /// </summary>
    public class StaticText : BindableObject
    {
        private string _text = "";
        private float _width = 100.0f;
        private float _height = 30.0f;
        private float _top;
        private float _left;
        private Color _foreColor = Color.Black;
        private Color _backColor = Color.Transparent;
        private Font _font = SystemFonts.DefaultFont;
        private int _orientation;

        [Bindable(true, BindingDirection.TwoWay)]
        public string Text { get { return _text; } set { Set(ref _text, value, "Text"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Width { get { return _width; } set { Set(ref _width, value, "Width"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Height { get { return _height; } set { Set(ref _height, value, "Height"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Top { get { return _top; } set { Set(ref _top, value, "Top"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Left { get { return _left; } set { Set(ref _left, value, "Left"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public Color ForeColor { get { return _foreColor; } set { Set(ref _foreColor, value, "ForeColor"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public Color BackColor { get { return _backColor; } set { Set(ref _backColor, value, "BackColor"); } }

        [Bindable(true, BindingDirection.TwoWay)]
        public Font Font { get { return _font; } set { Set(ref _font, value, "Font"); } }

        /// <summary>
        /// Rotation in degrees.
        /// </summary>
        [Bindable(true, BindingDirection.TwoWay)]
        public int Orientation { get { return _orientation; } set { Set(ref _orientation, value, "Orientation"); } }

        /// <summary>
        /// The text drawn in its font and colours, as large as it needs, turned by Orientation.
        /// </summary>
        public Bitmap ToBitmap()
        {
            Size size;
            // The 1x1 bitmap only supplies a Graphics for measuring. Size.Ceiling rounds each side
            // up, so a measured width of 99.2 becomes 100 and no glyph is clipped.
            using (Bitmap measure = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(measure))
                size = Size.Ceiling(g.MeasureString(Text, Font));

            // Each side is kept at least 1 because Bitmap throws on a zero size, which an empty
            // Text can produce.
            using (Bitmap bitmap = new Bitmap(Math.Max(size.Width, 1), Math.Max(size.Height, 1)))
            {
                using (Graphics g = Graphics.FromImage(bitmap))
                using (Brush brush = new SolidBrush(ForeColor))
                {
                    // Clear fills the whole bitmap, so with a transparent BackColor everything
                    // outside the glyphs stays transparent.
                    g.Clear(BackColor);
                    g.DrawString(Text, Font, brush, 0, 0);
                }
                // Rotate draws into a new bitmap, so this one can be disposed when the using block
                // ends. The caller receives only the rotated copy.
                return LabelGraphics.Rotate(bitmap, Orientation);
            }
        }
    }

    internal static class LabelGraphics
    {
        /// <summary>
        /// A copy of image turned by degrees about its centre, in a bitmap that holds all of it.
        /// </summary>
        internal static Bitmap Rotate(Image image, int degrees)
        {
            double radians = degrees * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(radians));
            double sin = Math.Abs(Math.Sin(radians));
            // Ceiling, unlike truncation, keeps the rotated corners inside: a 100x40 image at 45
            // degrees gives ceil(98.99) = 99 on each side. Max keeps both sides at least 1.
            Bitmap target = new Bitmap(Math.Max((int)Math.Ceiling(image.Width * cos + image.Height * sin), 1),
                                       Math.Max((int)Math.Ceiling(image.Width * sin + image.Height * cos), 1));
            using (Graphics g = Graphics.FromImage(target))
            {
                g.Clear(Color.Transparent);
                g.TranslateTransform(target.Width / 2f, target.Height / 2f);
                g.RotateTransform(degrees);
                // Points pass through these transforms in reverse order. The image centre moves to
                // the origin, is rotated, and then moves to the target's centre.
                g.TranslateTransform(-image.Width / 2f, -image.Height / 2f);
                // The width and height are given explicitly, so the image is drawn at its pixel
                // size whatever its resolution.
                g.DrawImage(image, 0, 0, image.Width, image.Height);
            }
            return target;
        }
    }
}
