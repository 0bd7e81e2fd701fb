/*
 * Holds the text of one resource string for one culture name, linked to both the resource and the
 * culture.
 */
namespace BRIRAVIK.Data
{
    public partial class ResourceStringValue
    {
        public string ResourceName { get; set; }
        public string CultureName { get; set; }
        public string Value { get; set; }
    
        public virtual Culture Culture { get; set; }
        public virtual ResourceString ResourceString { get; set; }
    }
}
