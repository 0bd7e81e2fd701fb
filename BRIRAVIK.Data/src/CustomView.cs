/*
 * Holds a stored view layout as raw XAML text. Plain string fields tie it to an application, a
 * shop code and an inspection definition name, and it carries creation and edit audit fields.
 */
using System;


namespace BRIRAVIK.Data
{
    public class CustomView
    {
        public string Name { get; set; }
        public string Application { get; set; }
        public string AARShopCode { get; set; }
        public string XamlData { get; set; }
        public DateTimeOffset CreationDate { get; set; }
        public string CreatedBy { get; set; }
        public string ModifiedBy { get; set; }
        public string InspectionDefinitionName { get; set; }

       
    }
}
