/*
 * Holds an image with its position, size and rotation angle, and raises PropertyChanged whenever
 * any of these six values is set, so two-way bound editors stay in step. ToBitmap draws the image
 * rotated by Orientation degrees onto a new transparent bitmap sized to fit the rotated shape.
 * Only Image and Orientation affect that rendering; Width, Height, Top and Left are stored and
 * reported only.
 */
using System;
using System.Drawing.Design;
using System.ComponentModel;
using System.Drawing;

namespace ALRATRA.Barcoding
{
    public class StaticImage : INotifyPropertyChanged
    {
        [NonSerialized]
        private float _width = 350.0f;
        private float _height = 40.0f;
        private float _top = 0.0f;
        private float _left = 0.0f;
        /// <summary>
        /// Rotation angle in degrees: ToBitmap converts it to radians for the size maths and passes
        /// it unchanged to RotateTransform, which takes degrees.
        /// </summary>
        private int _orientation = 0;  
        private System.Drawing.Image _image;

        [Bindable(true, BindingDirection.TwoWay)]
        public float Width
        {
            get
            {
                return _width;
            }
            set
            {
                // Each setter raises PropertyChanged on every assignment, even when the value is
                // unchanged.
                _width = value;
                OnPropertyChanged("Width");
            }
        }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Height
        {
            get
            {
                return _height;
            }
            set
            {
                _height = value;
                OnPropertyChanged("Height");
            }
        }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Top
        {
            get
            {
                return _top;
            }
            set
            {
                _top = value;
                OnPropertyChanged("Top");
            }
        }

        [Bindable(true, BindingDirection.TwoWay)]
        public float Left
        {
            get
            {
                return _left;
            }
            set
            {
                _left = value;
                OnPropertyChanged("Left");
            }

        }

        [Bindable(true, BindingDirection.TwoWay)]
        public int Orientation
        {
            get
            {
                return _orientation;
            }
            set
            {
                _orientation = value;
                OnPropertyChanged("Orientation");
            }
        }

        [Bindable(true, BindingDirection.TwoWay)]
        public System.Drawing.Image Image
        {
            get 
            {
                return _image;
            }
            set
            {
                _image = value;
                OnPropertyChanged("Image");
            }
        }

        public StaticImage()
        {
        }

        /// <summary>
        /// When nothing has subscribed, the event field is null and no event is raised.
        /// </summary>
        private void OnPropertyChanged(string PropertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(PropertyName));
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Returns a new bitmap that the caller must dispose. Returns null if any step throws, for
        /// example when Image is null or the rotated size truncates to zero pixels.
        /// </summary>
        public System.Drawing.Bitmap ToBitmap()
        {
            {
                try
                {
                    // Each side of the rotated bounding box adds the absolute cosine and sine
                    // projections of both source sides. A 100x40 image at 90 degrees gives 40 wide
                    // by 100 high. At 45 degrees both sides are about (100+40)*0.707, roughly 99.
                    float newWidth =
                       (float)(this.Image.Width * System.Math.Abs(System.Math.Cos(this.Orientation * System.Math.PI / 180)) +
                               this.Image.Height * System.Math.Abs(System.Math.Sin(this.Orientation * System.Math.PI / 180)));

                    float newHeight =
                        (float)(this.Image.Width * System.Math.Abs(System.Math.Sin(this.Orientation * System.Math.PI / 180)) +
                                this.Image.Height * System.Math.Abs(System.Math.Cos(this.Orientation * System.Math.PI / 180)));

                    // The float sizes are truncated, so the bitmap can be up to one pixel narrower
                    // and shorter than the exact box.
                    System.Drawing.Bitmap target = new System.Drawing.Bitmap((int)newWidth, (int)newHeight);

                    System.Drawing.Graphics g = System.Drawing.Graphics.FromImage(target);
                        g.Clear(Color.Transparent);
                        // These transforms run in order so the source centre lands on the target
                        // centre. They move to the target centre, rotate about it, then step back
                        // by half the source size, so drawing at (0,0) comes out centred.
                        g.TranslateTransform(target.Width / 2f, target.Height / 2f);
                        g.RotateTransform(Orientation);
                        g.TranslateTransform(-(this.Image.Width / 2f), -(this.Image.Height / 2f));
                        g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                        g.DrawImage(this.Image, new System.Drawing.Point(0, 0));
                        g.Dispose();
                    return target;
                }
                catch
                {
                    return null;
                }
            }
        }
    }
}
