namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// Data type of a field whose value is a shift.
    /// </summary>
    public class SearchResultShift
    {
    }
}
