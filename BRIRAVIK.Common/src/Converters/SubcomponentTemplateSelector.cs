/*
 * Picks one of four DataTemplates for a component. A component with no Id gets the new-component
 * template and a non-mounted one gets the nonmounted template. A mounted one gets the demounted
 * template when it has demount data and the mounted template otherwise. Other items use the
 * default selection.
 */
using System.Windows;
using System.Windows.Controls;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{
    public class SubcomponentTemplateSelector:DataTemplateSelector
    {

        public DataTemplate NewComponentTemplate { get; set; }
        public DataTemplate MountedComponentTemplate { get; set; }
        public DataTemplate DemountedComponentTemplate { get; set; }
        public DataTemplate NonmountedComponentTemplate { get; set; }
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ComponentViewModel comp)
            {
                // The Id check runs first, so a MountedComponentViewModel that has no Id yet still
                // gets NewComponentTemplate.
                if(comp.Id == null)
                    return NewComponentTemplate;
                else if (!(item is MountedComponentViewModel mountedComp)) 
                    return NonmountedComponentTemplate;
                else if (mountedComp.DemountData != null)
                    return DemountedComponentTemplate;
                else
                    return MountedComponentTemplate;
            }
            else
                return base.SelectTemplate(item, container);
        }


    }
}
