/*
 * Holds the look and range options of one chart axis as bindable properties, and declares a small
 * attribute that carries a dash-style string. Every property setter follows one pattern: it
 * compares the incoming value with its backing field and returns if they are equal; otherwise it
 * stores the value and calls the inherited OnPropertyChanged, which fills in the property name
 * through CallerMemberName. Listeners therefore hear only of real changes, with one notification
 * per set, raised after the field already holds the new value.
 */
using System;
using System.Windows.Media;

namespace LORRANIA.Charts
{
    /// <summary>
    /// Has no constructor of its own, so every field starts at its type default: default(Color), 0
    /// for numbers, false, and null for the strings and DashStyle fields.
    /// </summary>
    public class AxisSettings:Settings
    {
        #region Gridline Settings

        /// <summary>
        /// Major gridline fields; the four minor fields below mirror them one for one.
        /// </summary>
        private Color _gridlineColor;
        private double _gridlineThickness;
        private DashStyle _gridlineDashStyle;
        private double _majorTickmarkInterval;

        private Color _minorGridlineColor;
        private double _minorGridlineThickness;
        private DashStyle _minorGridlineDashStyle;
        private double _minorTickmarkInterval;

        public Color GridlineColor
        {
            get { return _gridlineColor; }
            set
            {
                if (value == _gridlineColor) return;
                _gridlineColor = value;
                OnPropertyChanged();
            }
        }

        public double GridlineThickness
        {
            get { return _gridlineThickness; }
            set
            {
                // Plain == on doubles treats NaN as unequal to itself, so assigning double.NaN
                // twice raises PropertyChanged both times.
                if (value == _gridlineThickness) return;
                _gridlineThickness = value;
                OnPropertyChanged();
            }
        }

        public DashStyle GridlineDashStyle
        {
            get { return _gridlineDashStyle; }
            set
            {
                // DashStyle is a reference type, so this check uses whatever equality DashStyle
                // defines; assigning null when the field is already null raises nothing.
                if (value == _gridlineDashStyle) return;
                _gridlineDashStyle = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The value is only stored and announced here, with no range check, so zero or a negative
        /// interval is accepted as is.
        /// </summary>
        public double MajorTickmarkInterval
        {
            get { return _majorTickmarkInterval; }
            set
            {
                if (value == _majorTickmarkInterval) return;
                _majorTickmarkInterval = value;
                OnPropertyChanged();
            }
        }

        public Color MinorGridlineColor
        {
            get { return _minorGridlineColor; }
            set
            {
                if (value == _minorGridlineColor) return;
                _minorGridlineColor = value;
                OnPropertyChanged();
            }
        }

        public double MinorGridlineThickness
        {
            get { return _minorGridlineThickness; }
            set
            {
                if (value == _minorGridlineThickness) return;
                _minorGridlineThickness = value;
                OnPropertyChanged();
            }
        }

        public DashStyle MinorGridlineDashStyle
        {
            get { return _minorGridlineDashStyle; }
            set
            {
                if (value == _minorGridlineDashStyle) return;
                _minorGridlineDashStyle = value;
                OnPropertyChanged();
            }
        }

        public double MinorTickmarkInterval
        {
            get { return _minorTickmarkInterval; }
            set
            {
                if (value == _minorTickmarkInterval) return;

                _minorTickmarkInterval = value;
                OnPropertyChanged();
            }
        }

        #endregion

        #region Axis Settings

        private Color _foregroundColor;
        private Color _backgroundColor;
        private string _fontFamily;
        private string _fontWeight;
        private double _fontSize;
        private string _stringFormat;
        private string _title;
        /// <summary>
        /// Minimum and Maximum are whole numbers set independently; neither setter reads the other,
        /// so a Minimum greater than Maximum can be stored.
        /// </summary>
        private int _minimum;
        private int _maximum;
        private bool _inverted;
        private double _labelRotationAngle;

        public Color ForegroundColor
        {
            get { return _foregroundColor; }
            set
            {
                if (value == _foregroundColor) return;
                _foregroundColor = value;
                OnPropertyChanged();
            }
        }

        public Color BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (value == _backgroundColor) return;
                _backgroundColor = value;
                OnPropertyChanged();
            }
        }

        public string FontFamily
        {
            get { return _fontFamily; }
            set
            {
                // String == compares contents, so a new string with the same characters raises
                // nothing, while changing null to an empty string does raise.
                if (value == _fontFamily) return;
                _fontFamily = value;
                OnPropertyChanged();
            }
        }

        public string FontWeight
        {
            get { return _fontWeight; }
            set
            {
                if (value == _fontWeight) return;
                _fontWeight = value;
                OnPropertyChanged();
            }
        }

        public double FontSize
        {
            get { return _fontSize; }
            set
            {
                if (value == _fontSize) return;
                _fontSize = value;
                OnPropertyChanged();
            }
        }

        public string StringFormat
        {
            get { return _stringFormat; }
            set
            {
                if (value == _stringFormat) return;
                _stringFormat = value;
                OnPropertyChanged();
            }
        }

        public string Title
        {
            get { return _title; }
            set
            {
                if (value == _title) return;
                _title = value;
                OnPropertyChanged();
            }
        }

        public int Minimum
        {
            get { return _minimum; }
            set
            {
                if (value == _minimum) return;
                _minimum = value;
                OnPropertyChanged();
            }
        }

        public int Maximum
        {
            get { return _maximum; }
            set
            {
                if (value == _maximum) return;
                _maximum = value;
                OnPropertyChanged();
            }
        }

        public bool Inverted
        {
            get { return _inverted; }
            set
            {
                // Uses the static object.Equals instead of ==; for bool the outcome is the same.
                if (Equals(value, _inverted)) return;
                _inverted = value;
                OnPropertyChanged();
            }
        }

        public double LabelRotationAngle
        {
            get { return _labelRotationAngle; }
            set
            {
                // object.Equals boxes both doubles and calls Double.Equals, which counts NaN as
                // equal to NaN, so unlike GridlineThickness a repeated NaN raises no event here.
                if (Equals(value, _labelRotationAngle)) return;
                _labelRotationAngle = value;
                OnPropertyChanged();
            }
        }

        #endregion
    }

    /// <summary>
    /// Internal use only.
    /// </summary>
    class DashStyleStringAttribute:Attribute
    {
        /// <summary>
        /// Set once by the constructor and exposed read-only through Value.
        /// </summary>
        private string _value;

        public string Value
        {
            get { return _value; }
        }

        /// <summary>
        /// Keeps the given string as it is; a null argument is stored unchanged.
        /// </summary>
        public DashStyleStringAttribute(string dashStyleString)
        {
            _value = dashStyleString;
        }
    }
}
