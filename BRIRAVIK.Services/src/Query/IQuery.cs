using System;
using System.Collections.Generic;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Services.Query
{
    /// <summary>
    /// A saved query: a System.Linq.Dynamic filter run by the search service of its kind. A query
    /// under a parent narrows the parent's query.
    /// </summary>
    public interface IQuery
    {
        Guid ID { get; set; }

        string ShortName { get; set; }

        string LongName { get; set; }

        bool ShowOnDashBoard { get; set; }

        IQuery Parent { get; set; }

        QueryType QueryType { get; set; }

        ISearchService Service { get; }

        string Value { get; set; }

        string ComponentTypeName { get; set; }

        /// <summary>
        /// The filters of the query and of its parents, the outermost parent first.
        /// </summary>
        List<QueryPredicate> GetPredicates();

        /// <summary>
        /// The results from index on, at most count of them.
        /// </summary>
        List<QueryResultViewModel> Execute(List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectedFields, int index, int count);

        int Count(List<QueryParameter> parameters, SearchContext searchContext);

        Dictionary<string, int> GroupCount(List<QueryParameter> parameters, SearchContext searchContext, FieldDefinition groupBy, string dateGroupBy);
    }
}
