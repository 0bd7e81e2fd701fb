namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Searches by nothing: every item of the query is found.
    /// </summary>
    public class NullSearchContext : SearchContext
    {
    }
}
