/*
 * Holds the line colour, data point colour, thickness and dash style used to draw a pen. Each
 * setter stores the new value and raises the inherited OnPropertyChanged with the property's own
 * name, but only when the value differs from the stored one.
 */
using System.Windows.Media;

namespace LORRANIA.Charts
{
    public class PenSettings : Settings
    {

        #region fields
        private Color _penColor;
        private double _thickness;
        private DashStyle _dashStyle;
        private Color _dataPointColor;
        #endregion

        #region Properties
        public Color PenColor
        {
            get { return _penColor; }
            set
            {
                // Returning early on an equal value keeps listeners from being notified of changes
                // that did not happen.
                if (value == _penColor) return;
                _penColor = value;
                OnPropertyChanged("PenColor");
            }
        }

        public Color DataPointColor
        {
            get { return _dataPointColor; }
            set
            {
                if (Equals(value, _dataPointColor)) return;
                _dataPointColor = value;
                OnPropertyChanged("DataPointColor");
            } 
        }

        public double Thickness
        {
            get { return _thickness; }
            set
            {
                // Exact double comparison: 2.0 then 2.0 notifies once, but NaN never equals
                // itself, so each NaN assignment notifies again.
                if (value == _thickness) return;
                _thickness = value;
                OnPropertyChanged("Thickness");
            }
        }

        public DashStyle DashStyle
        {
            get { return _dashStyle; }
            set
            {
                if (value == _dashStyle) return;
                _dashStyle = value;
                OnPropertyChanged("DashStyle");
            }
        }

        #endregion
    }
}
