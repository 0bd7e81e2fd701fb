/*
 * Chooses how an InspectionElementViewModel value is edited. It checks in turn for a condition, a
 * status element, lookups and then the DataType codes BIT, DAT and NUM, with the text box as the
 * fallback. The order settles overlaps, so a status element with lookups gets the status template.
 */
using System.Windows;
using System.Windows.Controls;

using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{
    public class InspectionElementValueTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ComboBoxTemplate { get; set; }
        public DataTemplate CheckBoxTemplate { get; set; }
        public DataTemplate TextBoxTemplate { get; set; }
        public DataTemplate DatePickerTemplate { get; set; }
        public DataTemplate NumericDataTemplate { get; set; }
        public DataTemplate StatusElementDataTemplate { get; set; }
        public DataTemplate CalculatedValueTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var templ = this.TextBoxTemplate;

            var element = item as InspectionElementViewModel;
            if (element == null)
                return templ;

            // Any non-null Condition selects the calculated template, whatever it contains.
            if (element.Condition != null)
            {
                templ = this.CalculatedValueTemplate;
            }
            else if (element.IsStatusElement)
            {
                templ = this.StatusElementDataTemplate;
            }
            else if (element.HasLookups)
            {
                templ = this.ComboBoxTemplate;
            }
            else if (element.DataType == "BIT")
            {
                templ = this.CheckBoxTemplate;
            }
            else if (element.DataType == "DAT")
            {
                templ = this.DatePickerTemplate;
            }
            else if (element.DataType == "NUM")
            {
                templ = this.NumericDataTemplate;
            }

            // An unset template property hands the choice to the base selector. Non-inspection
            // items returned earlier get TextBoxTemplate even when it is unset.
            return templ ?? base.SelectTemplate(item, container);
        }
    }
}
