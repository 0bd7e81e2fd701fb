using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a fixed text.
    /// </summary>
    public class StaticTextWidget : Widget
    {
        private string _text;
        private double _fontSize = 24;
        private string _backgroundColor = "DarkGray";
        private DataTemplate _widgetDataTemplate;
        private DataTemplate _widgetConfigurationTemplate;

        private StaticTextWidget()
        {
        }

        public StaticTextWidget(Dashboard dashboard) : base(dashboard)
        {
            Size = new WidgetSize(1, 1);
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

        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetDisplayTemplate
        {
            get { return _widgetDataTemplate ?? (_widgetDataTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(StaticTextWidgetView)) }); }
            set { _widgetDataTemplate = value; }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetConfigurationTemplate
        {
            get { return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(StaticTextWidgetConfigurationView)) }); }
            set { _widgetConfigurationTemplate = value; }
        }

        public override void AfterDeserialized()
        {
        }

        public override void Dispose()
        {
        }

        public override void Refresh()
        {
        }
    }
}
