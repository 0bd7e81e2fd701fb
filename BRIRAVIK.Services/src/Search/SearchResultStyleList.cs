using System.Collections.Generic;

namespace BRIRAVIK.Services.Search
{
    /// <summary>
    /// The result styles of a search screen.
    /// </summary>
    public class SearchResultStyleList : List<SearchResultStyle>
    {
    }
}
