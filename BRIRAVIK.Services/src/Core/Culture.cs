namespace BRIRAVIK.Services
{
    /// <summary>
    /// A culture the resource strings can be shown in, like en-us.
    /// </summary>
    public class Culture
    {
        public string Name { get; set; }
        public string Description { get; set; }
    }
}
