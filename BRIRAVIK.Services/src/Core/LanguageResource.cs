namespace BRIRAVIK.Services
{
    /// <summary>
    /// A resource string id with the text shown when the loaded culture has none.
    /// </summary>
    public class LanguageResource
    {
        public string Id { get; set; }
        public object Default { get; set; }
    }
}
