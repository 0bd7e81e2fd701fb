/*
 * Draws a label whose background is a linear gradient between two colors with a 3D border. Its
 * text is either rotated about its own center or laid out one character at a time along an arc or
 * around a full circle. Every appearance setter stores its value and calls Invalidate, so a change
 * shows on the next paint. OnPaintBackground fills the gradient, and OnPaint then draws the border
 * and the text according to TextOrientation, TextDirection and RotationAngle.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace ALRATRA.Windows.Forms
{
    public class OrientedTextGradientLabel: Label
    {
        /// <summary>
        /// The angle is in degrees. Each paint converts it to radians for the trigonometry and
        /// passes it unchanged, as degrees, to RotateTransform.
        /// </summary>
        private double rotationAngle=0;
        /// <summary>
        /// Backing store for the overridden Text property; OnPaint reads it both directly and
        /// through Text.
        /// </summary>
        private string text;
        private Orientation textOrientation;
        private Direction textDirection;
        private ButtonBorderStyle _borderStyle;
        private Color _borderColor=Color.Black;
        private int _borderWidth=1;
        #region 文字的方向.  Orientation: Arc,Circle,Rotate
        public Color BorderColor
        {
            get
            {
                return _borderColor;
            }
            set
            {
                _borderColor=value;
                Invalidate();
            }
        }
        public int BorderWidth
        {
            get
            {
                return _borderWidth;
            }
            set
            {
                _borderWidth=value;
                Invalidate();
            }
        }
        public double RotationAngle
        {
            get { return rotationAngle; }
            set
            {
                rotationAngle=value;
                Invalidate();
            }
        }
        #endregion
        public Orientation TextOrientation
        {
            get { return textOrientation; }
            set { textOrientation=value; Invalidate(); }
        }
        public Direction TextDirection
        {
            get
            {
                return textDirection;
            }
            set
            {
                textDirection=value;
                Invalidate();
            }
        }
        /// <summary>
        /// Replaces the Label text with the private field, so assigning Text only stores the string
        /// and invalidates, without calling the base Label setter.
        /// </summary>
        public override string Text
        {
            get { return text; }
            set { text=value; Invalidate(); }
        }
        /// <summary>
        /// Rotate is the default layout. ResizeRedraw is set because the radius and the centering
        /// offsets are both computed from ClientRectangle, so any resize must repaint the whole
        /// control.
        /// </summary>
        public OrientedTextGradientLabel()
        {
            rotationAngle=0;

            textOrientation=Orientation.Rotate;
            Size=new Size(105,12);

            SetStyle(ControlStyles.SupportsTransparentBackColor,true);
            SetStyle(ControlStyles.ResizeRedraw,true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer,false);
        }
        #region gradient
        protected Color gradientColorOne=SystemColors.Window;
        protected Color gradientColorTwo=SystemColors.ButtonShadow;
        protected LinearGradientMode lgm=LinearGradientMode.Vertical;
        protected Border3DStyle b3dstyle=Border3DStyle.Raised;

        /// <summary>
        /// The first gradient color.
        /// </summary>
        [System.ComponentModel.DefaultValue(typeof(System.Drawing.Color),"Window"),System.ComponentModel.Description("The first gradient color."),System.ComponentModel.Category("Appearance")]
        public Color GradientColorOne
        {
            set
            {
                gradientColorOne=value;
                Invalidate();
            }
            get { return gradientColorOne; }
        }

        /// <summary>
        /// The second gradient color.
        /// </summary>
        [System.ComponentModel.DefaultValue(typeof(System.Drawing.Color),"ButtonShadow"),System.ComponentModel.Description("The second gradient color."),System.ComponentModel.Category("Appearance")]
        public Color GradientColorTwo
        {
            set
            {
                gradientColorTwo=value;
                Invalidate();
            }
            get { return gradientColorTwo; }
        }

        /// <summary>
        /// The LinearGradientMode of the gradient.
        /// </summary>
        [System.ComponentModel.DefaultValue(typeof(System.Drawing.Drawing2D.LinearGradientMode),"Vertical"),System.ComponentModel.Description("Gradient Mode"),System.ComponentModel.Category("Appearance")]
        public LinearGradientMode GradientMode
        {
            get { return lgm; }
            set
            {
                lgm=value;
                Invalidate();
            }
        }
        /// <summary>
        /// The Border3DStyle of the gradient.
        /// </summary>
        [System.ComponentModel.DefaultValue(typeof(System.Windows.Forms.Border3DStyle),"Raised"),System.ComponentModel.Description("BorderStyle"),System.ComponentModel.Category("Appearance")]
        public Border3DStyle BorderStyle
        {
            get { return b3dstyle; }
            set
            {
                b3dstyle=value;
                Invalidate();
            }
        }
        /// <summary>
        /// The BackColor of the gradient.
        /// </summary>
        public override Color BackColor
        {
            // BackColor is an alias for the first gradient color. Reading it returns
            // gradientColorOne and setting it overwrites that color, so BackColor and
            // GradientColorOne always report the same value.
            get
            {
                return gradientColorOne;
            }
            set
            {
                gradientColorOne=value;
                Invalidate();
            }
        }
        #endregion
        /// <summary>
        /// Draws the border again over ClientRectangle and then the text in ForeColor. Each branch
        /// calls ResetTransform after drawing, so one character's translate and rotate never carry
        /// over to the next, and the Graphics is left at the identity transform.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Brush b = new SolidBrush(ForeColor);

            //计算文字的宽度
            float nWidth = g.MeasureString(text, Font).Width;
            float nHeight = g.MeasureString(text, Font).Height;
            // Radius of the arc or circle, equal to 90 percent of half the smaller client side.
            // The default 105 by 12 size gives 12 * 0.9 / 2 = 5.4. The layout circle is centered
            // at (fRadius, fRadius), near the top-left corner, not at the control's center.
            float fRadius = 0;
            if (this.ClientRectangle.Width < this.ClientRectangle.Height)
            {
                fRadius = this.ClientRectangle.Width * 0.9f / 2;
            }
            else
            {
                fRadius = this.ClientRectangle.Height * 0.9f / 2;
            }
            ControlPaint.DrawBorder3D(e.Graphics, ClientRectangle, b3dstyle);

            switch (textOrientation)
            {
                // Each character advances by an equal angle, so that 2 * nWidth of arc length is
                // shared among the characters. For example, nWidth 60, fRadius 45 and 10
                // characters give 2 * 60 / 45 / 10 ≈ 0.267 radians, about 15.3 degrees, per
                // character.
                case Orientation.Arc:
                    //实现文字弧线效果
                    //满足弧度公式X = 弧长/半径
                    //计算弧度
                    float nRadian_text_between =  2 * nWidth / fRadius  / Text.Length ;
                    if (textDirection == Direction.Clockwise)
                    {
                        for (int i = 0; i < Text.Length; i++)
                        {
                            // Character i sits at angle θ, which is step * i plus RotationAngle in
                            // radians, on the circle centered at (fRadius, fRadius). θ = 0 is the
                            // leftmost point, and subtracting the sine moves upward as θ grows,
                            // giving clockwise travel on screen.
                            g.TranslateTransform((float)(fRadius * (1.0 - Math.Cos((nRadian_text_between * i) + rotationAngle / 180.0 * Math.PI))),
                                (float)(fRadius * (1 - Math.Sin((nRadian_text_between * i) + rotationAngle / 180.0 * Math.PI))));
                            // The glyph is turned by the same θ in degrees minus 90, so its
                            // baseline stays tangent to the arc and its top faces outward; at θ =
                            // 0 the text reads upward on the left side.
                            g.RotateTransform(-90 + (float)rotationAngle + 180 * nRadian_text_between * i / (float)Math.PI);
                            g.DrawString(Text[i].ToString(), Font, b, 0, 0);
                            g.ResetTransform();
                        }
                    }
                    else
                    {
                        for (int i = 0; i < Text.Length; i++)
                        {
                            // Adding the sine instead mirrors the layout vertically, so characters
                            // run downward from the leftmost point, counterclockwise, and the
                            // glyph rotation is negated to match.
                            g.TranslateTransform((float)(fRadius * (1.0 - Math.Cos((nRadian_text_between * i) + rotationAngle/180.0*Math.PI))),
                                (float)(fRadius * (1.0 + Math.Sin((nRadian_text_between * i) + rotationAngle / 180.0 * Math.PI))));
                            g.RotateTransform(-90 - (float)rotationAngle - 180 * nRadian_text_between * i / (float)Math.PI);
                            g.DrawString(Text[i].ToString(), Font, b, 0, 0);
                            g.ResetTransform();
                        }
                    }
                    break;

                // The step here is a full turn divided by the character count, 2π / Text.Length
                // radians, so the characters close the circle whatever the text width. With 8
                // characters, each sits 45 degrees from the last.
                case Orientation.Circle:
                    //实现圆周效果 : 所有文字围成一个圆
                    //360/字符个数=每个字符间隔角度
                    if (textDirection == Direction.Clockwise)
                    {
                        for (int i = 0; i < Text.Length; i++)
                        {
                            g.TranslateTransform((float)(fRadius * (1.0 - Math.Cos(2 * Math.PI / Text.Length * i + rotationAngle / 180.0 * Math.PI))),
                                (float)(fRadius * (1 - Math.Sin(2 * Math.PI / Text.Length * i + rotationAngle / 180.0 * Math.PI))));
                            // 360 / Text.Length is integer division, so the glyph rotation
                            // advances by a whole number of degrees, for example 45 for 8
                            // characters.
                            g.RotateTransform(-90 + (float)rotationAngle + 360 / Text.Length * i);
                            g.DrawString(Text[i].ToString(), Font, b, 0, 0);
                            g.ResetTransform();
                        }
                    }
                    else
                    {
                        for (int i = 0; i < Text.Length; i++)
                        {
                            g.TranslateTransform((float)(fRadius * (1.0 - Math.Cos(2 * Math.PI / Text.Length * i + rotationAngle / 180.0 * Math.PI))),
                                (float)(fRadius * (1.0 + Math.Sin(2 * Math.PI / Text.Length * i + rotationAngle / 180.0 * Math.PI))));
                            g.RotateTransform(-90 - (float)rotationAngle - 360 / Text.Length * i);
                            g.DrawString(Text[i].ToString(), Font, b, 0, 0);
                            g.ResetTransform();
                        }
                    }
                    break;
                case Orientation.Rotate:
                    // The translation moves the origin so that the center of the measured text
                    // box, after rotating about that origin, lands on the client center. The
                    // rotated center is ((w cos a − h sin a) / 2, (w sin a + h cos a) / 2). At 0
                    // degrees the offset reduces to ((W − w) / 2, (H − h) / 2), so text 60 by 12
                    // in the default 105 by 12 label starts at (22.5, 0).
                    double nRadianx = RotationAngle / 180.0 * Math.PI;
                    g.TranslateTransform((ClientRectangle.Width + (float)(nHeight * Math.Sin(nRadianx)) - (float)(nWidth * Math.Cos(nRadianx))) / 2,
                        (ClientRectangle.Height - (float)(nHeight * Math.Cos(nRadianx)) - (float)(nWidth * Math.Sin(nRadianx))) / 2);
                    g.RotateTransform((float)RotationAngle);
                    g.DrawString(Text, Font, b, 0, 0);
                    g.ResetTransform();
                    break;
            }
            // The brush is created on each paint and released here after whichever branch ran.
            b.Dispose();
        }
        #region gradient
        /// <summary>
        /// Fills a rectangle of the control's full Width and Height with the gradient from
        /// GradientColorOne to GradientColorTwo in GradientMode, then draws the 3D border on top.
        /// The using block releases the brush right after the fill.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs pevent)
        {
            Graphics g=pevent.Graphics;
            Rectangle r=new Rectangle(0,0,Width,Height);
            using(LinearGradientBrush brush=new LinearGradientBrush(r,gradientColorOne,gradientColorTwo,lgm))
            {
                g.FillRectangle(brush,r);
            }
            ControlPaint.DrawBorder3D(g,r,b3dstyle);
        }
        #endregion
    }
}
