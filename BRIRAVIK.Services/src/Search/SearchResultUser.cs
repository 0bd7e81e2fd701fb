namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Data type of a field whose value is a user's name.
    /// </summary>
    public class SearchResultUser
    {
    }
}
