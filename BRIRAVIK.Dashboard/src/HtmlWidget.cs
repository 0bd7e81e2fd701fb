namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a web page.
    /// </summary>
    public class HtmlWidget : ViewWidget<HtmlWidgetView, HtmlWidgetConfigurationView>
    {
        private string _url;

        private HtmlWidget()
        {
        }

        public HtmlWidget(Dashboard dashboard) : base(dashboard, new WidgetSize(2, 2))
        {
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

        /// <summary>
        /// The view reloads the page when told the address changed.
        /// </summary>
        public override void Refresh()
        {
            OnPropertyChanged(nameof(Url));
        }
    }
}
