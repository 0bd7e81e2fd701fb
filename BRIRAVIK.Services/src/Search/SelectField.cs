namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// A column asked of a query: the field id, its System.Linq.Dynamic selector, how its value is
    /// formatted and whether it is shown.
    /// </summary>
    public class SelectField
    {
        public string Id { get; set; }

        public string Selector { get; set; }

        public string FormatString { get; set; }

        public bool Hidden { get; set; }
    }
}
