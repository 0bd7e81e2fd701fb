/*
 * Picks the toolbar template for a search view model from its runtime type, using template
 * properties that are set from markup. Each supported view model type maps to one template
 * property. When that property is unset the DefaultTemplate is used, and when DefaultTemplate is
 * also unset the base DataTemplateSelector decides.
 */
using ShopManager.ViewModel;
using ShopManager.ViewModel.Search;
using System.Windows;
using System.Windows.Controls;

namespace ShopManager.View
{
    public class SearchToolsTemplateSelector : DataTemplateSelector
    {

        public System.Windows.DataTemplate WheelsetSearchViewToolsTemplate { get; set; }
        public System.Windows.DataTemplate ComponentSearchViewToolsTemplate { get; set; }
        public System.Windows.DataTemplate WorkOrderSearchViewToolsTemplate { get; set; }
        public System.Windows.DataTemplate DefaultTemplate { get; set; }
        public System.Windows.DataTemplate ShipmentSearchViewToolsTemplate { get; set; }
        public System.Windows.DataTemplate MachineInspectionSearchViewToolsTemplate { get; set; }
        public System.Windows.DataTemplate QueueSearchViewToolsTemplate { get; set; } 

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // Starting from DefaultTemplate means that an item of an unmatched type, including a
            // null item, also ends at DefaultTemplate.
            var result = DefaultTemplate;
            // The checks run in order and the first match wins, so if one listed type derives from
            // another, the earlier check decides the template.
            if (item is AssemblySearchViewModel)
            {
                result = WheelsetSearchViewToolsTemplate == null ? DefaultTemplate : WheelsetSearchViewToolsTemplate;
            }
            else if (item is ComponentSearchViewModel)
            {
                result = ComponentSearchViewToolsTemplate == null ? DefaultTemplate : ComponentSearchViewToolsTemplate;
            }
            else if (item is WorkOrderSearchViewModel)
            {
                result = WorkOrderSearchViewToolsTemplate == null ? DefaultTemplate : WorkOrderSearchViewToolsTemplate;
            }
            else if (item is ShipmentSearchViewModel)
            {
                result = ShipmentSearchViewToolsTemplate == null ? DefaultTemplate : ShipmentSearchViewToolsTemplate;
            }
            else if (item is MachineInspectionSearchViewModel)
            {
                result = MachineInspectionSearchViewToolsTemplate == null ? DefaultTemplate : MachineInspectionSearchViewToolsTemplate;
            }
            else if (item is QueueSearchViewModelSM)
            {
                result = QueueSearchViewToolsTemplate == null ? DefaultTemplate : QueueSearchViewToolsTemplate;
            }
            // This is null only when both the matched property and DefaultTemplate are unset; for
            // example, a ComponentSearchViewModel with neither template set falls through to the
            // base selector.
            return result == null ? base.SelectTemplate(item, container) : result;
        }
    }
}
