namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Data type of a field whose value is an account's name.
    /// </summary>
    public class SearchResultAccount
    {
    }
}
