/*
 * Holds a widget's type, description and string value for a shop code, identified by an integer
 * Id.
 */
namespace BRIRAVIK.Data
{
    public partial class SharedWidget
    {
    
        public int Id  { get; set; }

        public string WidgetType { get; set; }

        public string AARShopCode { get; set; }

        public string Description { get; set; }

        public string Value { get; set; }
    }
}
