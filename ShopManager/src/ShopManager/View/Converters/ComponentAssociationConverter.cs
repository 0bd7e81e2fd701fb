/*
 * Two WPF view helpers: a converter that finds a component's status on the line items of its
 * outermost assembly's association, and a menu template selector that picks a template by which
 * plugin interface an item implements. The two share no state.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Data;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.View.Converters
{
    public class ComponentAssociationConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is ComponentViewModel cvm)
            {
                // The walk starts at the parent, not the component, so a component with no parent
                // assembly gives a null status.
                var association = cvm?.ParentAssembly;

                // Climbs to the outermost assembly: for component C in assembly B inside assembly
                // A, the loop ends on A.
                while (association?.ParentAssembly != null)
                {
                    association = association.ParentAssembly;
                }

                // The first ComponentLineItem with a matching Cid wins, and no match returns null.
                var item = association?.Association?.LineItems.OfType<ComponentLineItem>().FirstOrDefault(a => a.Cid == cvm?.Cid);
                return item?.Status;
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            throw new NotImplementedException();
        }
    }

    class PluginMenuItemTemplateSelector : ItemContainerTemplateSelector
    {
        public System.Windows.DataTemplate ToolsMenuTemplate
        {
            get;
            set;
        }

        public System.Windows.DataTemplate SettingsMenuTemplate
        {
            get;
            set;
        }

        public override System.Windows.DataTemplate SelectTemplate(object item, ItemsControl parentItemsControl)
        {
            if (item == null)
            {
                return base.SelectTemplate(item, parentItemsControl);
            }
            // Settings is tested before tools, so an item implementing both interfaces gets the
            // settings template.
            if (item is BRIRAVIK.Plugins.Interfaces.IShopManagerSettings)
            {
                return SettingsMenuTemplate;
            }
            if (item is BRIRAVIK.Plugins.Interfaces.IShopManagerTools)
            {
                return ToolsMenuTemplate;
            }
            return base.SelectTemplate(item, parentItemsControl);
        }
    }
}
