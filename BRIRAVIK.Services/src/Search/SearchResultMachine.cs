namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Data type of a field whose value is a machine's name.
    /// </summary>
    public class SearchResultMachine
    {
    }
}
