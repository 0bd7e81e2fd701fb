/*
 * A dashboard widget that shows an image overlaid with clickable location areas. The image is
 * fetched from the image service by ImageId each time ImageId changes and again on every Refresh.
 * A click in the view goes through LocationClickedCommand, which raises LocationClicked with the
 * clicked area. Refresh also reloads each area's components and parses its item template from
 * stored XAML. The display and configuration templates are built on first use from their view
 * types.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using System.Windows;
using System.Windows.Markup;
using System.Xml.Serialization;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using System.Linq;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Security;

namespace BRIRAVIK.Dashboard
{
    public class LocationMapWidget : Widget
    {
        private int _imageId;
        private ImageViewModel _image;
        private string _backgroundColor = "DarkGray";
        private HorizontalAlignment _horizontalAlignment = HorizontalAlignment.Stretch;
        private VerticalAlignment _verticalAlignment = VerticalAlignment.Stretch;
        private System.Windows.Media.Stretch _stretch = System.Windows.Media.Stretch.Uniform;
        private DelegateCommand _locationClickedCommand;
        private DataTemplate _widgetDataTemplate;
        private DataTemplate _widgetConfigurationTemplate;

        public int ImageId
        {
            get { return _imageId; }
            set
            {
                if (value == _imageId) return;
                _imageId = value;
                // Image is excluded from serialization, so ImageId is the stored key and the image
                // is always reloaded from it rather than saved.
                Image = ServiceLocator.Instance.GetService<IImageService>().ImageByID(_imageId);
                OnPropertyChanged("ImageId");
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public ImageViewModel Image
        {
            get { return _image; }
            set
            {
                // The static object.Equals treats two nulls as equal, so clearing an already empty
                // image raises no notification.
                if (Equals(value, _image)) return;
                _image = value;
                OnPropertyChanged("Image");
            }
        }

        public string BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (value == _backgroundColor) return;
                _backgroundColor = value;
                OnPropertyChanged("BackgroundColor");
            }
        }

        public HorizontalAlignment HorizontalAlignment
        {
            get { return _horizontalAlignment; }
            set
            {
                if (value == _horizontalAlignment) return;
                _horizontalAlignment = value;
                OnPropertyChanged("HorizontalAlignment");
            }
        }

        public VerticalAlignment VerticalAlignment
        {
            get { return _verticalAlignment; }
            set
            {
                if (value == _verticalAlignment) return;
                _verticalAlignment = value;
                OnPropertyChanged("VerticalAlignment");
            }
        }

        public System.Windows.Media.Stretch Stretch
        {
            get { return _stretch; }
            set
            {
                if (value == _stretch) return;
                _stretch = value;
                OnPropertyChanged("Stretch");
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand LocationClickedCommand
        {
            // The command is created once on first access. Its can-execute check always returns
            // true, so it is never disabled.
            get { return _locationClickedCommand ?? (_locationClickedCommand = new DelegateCommand(LocationClickedCommandExecute, LocationClickedCommandCanExecute)); }
        }

        bool LocationClickedCommandCanExecute(object obj)
        {
            return true;
        }

        void LocationClickedCommandExecute(object obj)
        {
            // The `as` cast means a parameter that is not a LocationArea reaches handlers as null
            // rather than throwing.
            LocationClicked?.Invoke(this, obj as LocationArea);
        }

        public event EventHandler<LocationArea> LocationClicked;

        /// <summary>
        /// The collection starts empty, so Refresh and bindings never see null unless a caller
        /// assigns null through the public setter.
        /// </summary>
        public ObservableCollection<LocationArea> Locations { get; set; } = new ObservableCollection<LocationArea>();

        /// <summary>
        /// Parameterless constructor with no dashboard argument. It leaves Size at whatever the
        /// base type gives it.
        /// </summary>
        private LocationMapWidget()
        {
        }

        public LocationMapWidget(Dashboard dashboard) : base(dashboard)
        {
            // New widgets start at one by one in the dashboard's size units.
            Size = new WidgetSize(1, 1);
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetDisplayTemplate
        {
            // A view is created from the LocationMapWidgetView type the first time the template is
            // read. An assigned template replaces it.
            get { return _widgetDataTemplate ?? (_widgetDataTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(LocationMapWidgetView)) }); }
            set { _widgetDataTemplate = value; }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public override DataTemplate WidgetConfigurationTemplate
        {
            get { return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate { VisualTree = new FrameworkElementFactory(typeof(LocationMapWidgetConfigurationView)) }); }
            set { _widgetConfigurationTemplate = value; }
        }

        public override void AfterDeserialized()
        {
        }

        public override void Dispose()
        {
            // Clearing the event drops every subscriber, so the widget no longer holds references
            // to them after disposal.
            LocationClicked = null;
        }

        public override void Refresh()
        {
            // Invoke runs synchronously on the UI thread and blocks the caller until it finishes.
            // Bound properties are set and a DataTemplate is parsed there.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                Image = ServiceLocator.Instance.GetService<IImageService>().ImageByID(ImageId);
                foreach (var location in Locations)
                {
                    // Entries without a Location are skipped and keep their previous Components
                    // and ItemTemplate.
                    if (location.Location == null) continue;

                    try
                    {
                        location.Components = ServiceLocator.Instance.GetService<IComponentService>().GetByLocationId(location.Location?.Id ?? -1).ToList();

                        // The template is looked up by the current user's shop code, the kind
                        // "DataTemplate", and the entry's ItemTemplateName.
                        CustomView itemTemplateView = ServiceLocator.Instance.GetService<ICustomViewService>().GetCustomView(CurrentUser.AARShopCode, "DataTemplate", location.ItemTemplateName);

                        // The context maps the default namespace to WPF presentation and the x
                        // prefix to XAML. Stored template text can therefore omit xmlns
                        // declarations.
                        ParserContext parserContext = new ParserContext();
                        parserContext.XamlTypeMapper = new XamlTypeMapper(new string[0]);
                        parserContext.XmlnsDictionary.Add("", "http://schemas.microsoft.com/winfx/2006/xaml/presentation");
                        parserContext.XmlnsDictionary.Add("x", "http://schemas.microsoft.com/winfx/2006/xaml");
                        // Empty XAML gives no template. Parsed content that is not a DataTemplate
                        // also becomes null through the `as` cast.
                        location.ItemTemplate = string.IsNullOrEmpty(itemTemplateView.XamlData) ? null : System.Windows.Markup.XamlReader.Parse(itemTemplateView.XamlData, parserContext) as DataTemplate;
                    }
                    catch (Exception ex)
                    {
                        //There is something wrong with the Template, so just remove it.
                        Logger.LogException(ex);
                        // Components assigned before the failure are kept. Because the catch is
                        // per entry, the loop continues with the next area.
                        location.ItemTemplate = null;
                    } 
                }
            }));

        }

        
    }
}
