/*
 * Code-behind for the Location Map widget's configuration view, where the view's DataContext is
 * the LocationMapWidget and each row's buttons and combo boxes are bound to one LocationArea. The
 * combo box lists of locations and template names are fetched from services on first use and
 * cached for the life of the view. Editing a template sends a message naming the area's template,
 * while editing bounds opens a modal popup over the widget's image and writes back the selection.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Dashboard.Widgets.LocationMap;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Interaction logic for LocationMapWidgetConfigurationView.xaml
    /// </summary>
    public partial class LocationMapWidgetConfigurationView : UserControl
    {
        /// <summary>
        /// Both caches stay null until first read and are then reused, so later changes in the
        /// services are not seen by this view instance.
        /// </summary>
        private List<Location> _availableLocations;
        private List<string> _availableTemplates;

        public LocationMapWidgetConfigurationView()
        {
            InitializeComponent();
        }

        private void EditItemTemplate(object sender, RoutedEventArgs e)
        {
            var b = sender as Button;
            if (b == null)
                return;

            // The clicked button's DataContext must be the row's LocationArea; any other sender or
            // context makes the handler do nothing.
            var loc = b.DataContext as LocationArea;
            if (loc == null)
                return;

            Messenger.Send(new EditCustomViewMessage { CustomViewName = loc.ItemTemplateName });
        }

        private void EditLocationBounds(object sender, RoutedEventArgs e)
        {
            var b = sender as Button; 
            if (b == null)
                return;

            var loc = b.DataContext as LocationArea;
            if (loc == null)
                return;

            var map = DataContext as LocationMapWidget;
            if (map == null)
                return;

            var popup = new SelectLocationAreaPopup(map.Image, loc.BorderColor);
            
            // ShowDialog returns a nullable bool, so a null or false result leaves Bounds
            // unchanged.
            if (popup.ShowDialog().GetValueOrDefault())
                loc.Bounds = popup.SelectedBounds;
            
        }

        public List<Location> AvailableLocations
        {
            get
            {
                // A location with no LocationId gets Id 0.
                return _availableLocations ?? (_availableLocations = ServiceLocator.Instance.GetService<ILocationService>()
                                                                                    .GetLocations()
                                                                                    .Select(l => new Location {Id = l.LocationId.GetValueOrDefault(), Name = l.Name})
                                                                                    .ToList());
            }
        }

        private void PopulateLocationList(object sender, RoutedEventArgs e)
        {
            var cb = sender as ComboBox;
            if (cb == null)
                return;

            // Every combo box using this handler shares the same cached list instance.
            cb.ItemsSource = AvailableLocations;
        }   
     
        public List<string> AvailableDataTemplates
        {
            get
            {
                // Only custom views of kind "DataTemplate" for CurrentUser.AARShopCode are listed.
                return _availableTemplates ?? (_availableTemplates = ServiceLocator
                                                                     .Instance.GetService<ICustomViewService>()
                                                                     .GetCustomViewNames(CurrentUser.AARShopCode, "DataTemplate")
                                                                     .ToList());
            }
        }

        private void PopulateTemplateList(object sender, RoutedEventArgs e)
        {
            var cb = sender as ComboBox;
            if (cb == null)
                return;

            cb.ItemsSource = AvailableDataTemplates;
        }

        private void AddNewLocationClick(object sender, RoutedEventArgs e)
        {
            var widget = DataContext as LocationMapWidget;
            if (widget == null)
                return;

            // Inserting at index 0 puts the new area first; its 200 by 200 bounds at the origin
            // match LocationArea's field default.
            widget.Locations.Insert(0, new LocationArea { Bounds = new Rect(0, 0, 200, 200) });
        }
    }
}
