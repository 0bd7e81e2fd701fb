/*
 * Chooses how an ElementViewModel value is edited. A condition with an expression gives the
 * calculated template, lookups give the combo box, and otherwise the DataType code BIT, DAT or NUM
 * decides. Anything else gets the text box. The checks run in that order, so an element with
 * lookups gets the combo box whatever its DataType.
 */
using System.Windows;
using System.Windows.Controls;

using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Converters
{
    public class ElementValueTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ComboBoxTemplate { get; set; }
        public DataTemplate CheckBoxTemplate { get; set; }
        public DataTemplate TextBoxTemplate { get; set; }
        public DataTemplate DatePickerTemplate { get; set; }
        public DataTemplate NumericDataTemplate { get; set; }
        public DataTemplate CalculatedValueTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            var templ = this.TextBoxTemplate;

            var element = item as ElementViewModel;
            if (element == null)
                return templ;

            if (element.Condition?.Expression != null)
            {
                templ = this.CalculatedValueTemplate;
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

            // If the chosen template property was never set, the base selector decides instead.
            return templ ?? base.SelectTemplate(item, container);
        }
    }
}
