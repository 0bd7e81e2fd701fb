using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Shows a web page widget's page, loading it again whenever the widget reports its address
    /// (as a refresh does). The browser's address is not a bindable property, hence the handlers.
    /// </summary>
    public partial class HtmlWidgetView : UserControl
    {
        public HtmlWidgetView()
        {
            InitializeComponent();
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.OldValue is HtmlWidget old) old.PropertyChanged -= OnWidgetChanged;
            if (e.NewValue is HtmlWidget widget)
            {
                widget.PropertyChanged += OnWidgetChanged;
                Navigate(widget.Url);
            }
        }

        private void OnWidgetChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == nameof(HtmlWidget.Url)) Navigate(((HtmlWidget)sender).Url);
        }

        private void Navigate(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri)) Browser.Navigate(uri);
        }
    }
}
