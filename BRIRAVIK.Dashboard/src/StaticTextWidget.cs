namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a fixed text.
    /// </summary>
    public class StaticTextWidget : ViewWidget<StaticTextWidgetView, StaticTextWidgetConfigurationView>
    {
        private string _text;
        private double _fontSize = 24;
        private string _backgroundColor = "DarkGray";

        /// <summary>
        /// Parameterless constructor for the serializer.
        /// </summary>
        private StaticTextWidget()
        {
        }

        /// <summary>
        /// One cell by one. The text starts null until it is set.
        /// </summary>
        public StaticTextWidget(Dashboard dashboard) : base(dashboard, new WidgetSize(1, 1))
        {
        }

        public string Text
        {
            get { return _text; }
            set
            {
                if (value == _text) return;
                _text = value;
                OnPropertyChanged();
            }
        }

        public double FontSize
        {
            get { return _fontSize; }
            set
            {
                // Compares exact double values.
                if (Equals(value, _fontSize)) return;
                _fontSize = value;
                OnPropertyChanged();
            }
        }

        public string BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (value == _backgroundColor) return;
                _backgroundColor = value;
                OnPropertyChanged();
            }
        }
    }
}
