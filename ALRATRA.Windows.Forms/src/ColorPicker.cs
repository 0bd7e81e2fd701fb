/*
 * Wraps the picker base in a Color-typed Value that starts as white, and raises ColorChanged after
 * every assignment made through Value or through the obsolete Color property.
 */
using System;
using System.Drawing;
using System.Drawing.Design;
using System.Windows.Forms;
using System.Windows.Forms.Design;

namespace ALRATRA.Windows.Forms
{
    public class ColorPicker : PickerBase 
    {

        public ColorPicker() : base( typeof(System.Drawing.Color) )
        {
            this.Value = System.Drawing.Color.White;
        }
        /// <summary>
        /// Assigning Value here runs the setter, but no handler can be attached to ColorChanged
        /// yet, so nothing is raised.
        /// </summary>
        public ColorPicker(Color c) : base(typeof(System.Drawing.Color))
        {
            this.Value = c;
        }
                
        /// <summary>
        /// The getter unboxes base.Value as a Color. The setter stores the value first and then
        /// fires ColorChanged every time, without comparing it to the previous color, so handlers
        /// always read the new value.
        /// </summary>
        public new System.Drawing.Color Value 
        { 
            get
            {
                return (System.Drawing.Color) base.Value;
            }
            set
            {
                base.Value = value;
                OnColorChanged(new System.EventArgs());
            }
        }

        [Obsolete("This property has been deprecated.  Use 'Value' instead", false)]
        public Color Color
        {
            get
            {
                return (System.Drawing.Color)base.Value;
            }
            set
            {
                base.Value = value;
                OnColorChanged(new System.EventArgs());
            }
        }
        protected virtual void OnColorChanged (System.EventArgs e)
        {
            if(this.ColorChanged != null)
            {
                ColorChanged (this, e);
            }
        }

        [Obsolete("This Event Handler has been deprecated.  Use 'ValueChanged' instead.", false)]
        public event System.EventHandler ColorChanged;
    }
}
