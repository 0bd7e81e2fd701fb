using System.Runtime.Serialization;
using System.Windows;
using System.Xml.Serialization;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// A widget shown by a view of type TView and configured in a view of type TConfigurationView,
    /// with nothing to do after loading, on disposal or on a refresh unless it says otherwise.
    /// </summary>
    public abstract class ViewWidget<TView, TConfigurationView> : Widget
    {
        private DataTemplate _widgetDataTemplate;
        private DataTemplate _widgetConfigurationTemplate;

        protected ViewWidget()
        {
        }

        protected ViewWidget(Dashboard dashboard, WidgetSize size) : base(dashboard)
        {
            Size = size;
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetDisplayTemplate
        {
            get { return _widgetDataTemplate ?? (_widgetDataTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(TView)) }); }
            set { _widgetDataTemplate = value; }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetConfigurationTemplate
        {
            get { return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(TConfigurationView)) }); }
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
