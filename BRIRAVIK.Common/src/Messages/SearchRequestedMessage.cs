using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Common.Messages
{
    /// <summary>
    /// Message that asks for a query of a search service to be searched and its results shown,
    /// in a search context when one is given.
    /// </summary>
    public class SearchRequestedMessage
    {
        public SearchRequestedMessage(ISearchService searchService, IQuery query, SearchContext searchContext)
        {
            SearchService = searchService;
            Query = query;
            SearchContext = searchContext;
        }

        public ISearchService SearchService { get; }

        public IQuery Query { get; }

        public SearchContext SearchContext { get; }
    }
}
