/*
 * A single name and value pair for application-wide settings.
 */
namespace BRIRAVIK.Data
{
    public class GlobalSettings
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
