using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a web page.
    /// </summary>
    public class HtmlWidget : Widget
    {
        private string _url;
        private DataTemplate _widgetDataTemplate;
        private DataTemplate _widgetConfigurationTemplate;

        private HtmlWidget()
        {
        }

        public HtmlWidget(Dashboard dashboard) : base(dashboard)
        {
            Size = new WidgetSize(2, 2);
        }

        public string Url
        {
            get { return _url; }
            set
            {
                if (value == _url) return;
                _url = value;
                OnPropertyChanged();
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetDisplayTemplate
        {
            get { return _widgetDataTemplate ?? (_widgetDataTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(HtmlWidgetView)) }); }
            set { _widgetDataTemplate = value; }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetConfigurationTemplate
        {
            get { return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(HtmlWidgetConfigurationView)) }); }
            set { _widgetConfigurationTemplate = value; }
        }

        public override void AfterDeserialized()
        {
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// The view reloads the page when told the address changed.
        /// </summary>
        public override void Refresh()
        {
            OnPropertyChanged(nameof(Url));
        }
    }
}
