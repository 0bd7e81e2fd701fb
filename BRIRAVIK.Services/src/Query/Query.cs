using System;
using System.Collections.Generic;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Services.Query
{
    /// <summary>
    /// Holds no results. Each call rebuilds the filter chain and hands it to Service, so a change
    /// to Value or Parent affects the next call.
    /// </summary>
    public class Query : IQuery
    {
        /// <summary>
        /// Service is set only here and cannot be replaced afterwards.
        /// </summary>
        public Query(QueryType queryType, ISearchService service, string value, string componentTypeName)
        {
            QueryType = queryType;
            Service = service;
            Value = value;
            ComponentTypeName = componentTypeName;
        }

        public Guid ID { get; set; }

        public string ShortName { get; set; }

        public string LongName { get; set; }

        public bool ShowOnDashBoard { get; set; }

        public IQuery Parent { get; set; }

        public QueryType QueryType { get; set; }

        public ISearchService Service { get; }

        public string Value { get; set; }

        public string ComponentTypeName { get; set; }

        /// <summary>
        /// The parent's filters come first, then this query's own. A status query under a direction
        /// query gives [direction filter, status filter]; with no parent the list holds one item.
        /// Each predicate gets an empty parameter list, and the call's own parameters are passed
        /// separately.
        /// </summary>
        public List<QueryPredicate> GetPredicates()
        {
            var predicates = Parent?.GetPredicates() ?? new List<QueryPredicate>();
            predicates.Add(new QueryPredicate(ComponentTypeName, Value, new List<QueryParameter>()));
            return predicates;
        }

        public List<QueryResultViewModel> Execute(List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectedFields, int index, int count)
        {
            return Service.Query(ComponentTypeName, GetPredicates(), parameters, searchContext, selectedFields, null, index, count);
        }

        public int Count(List<QueryParameter> parameters, SearchContext searchContext)
        {
            return Service.Count(ComponentTypeName, GetPredicates(), parameters, searchContext);
        }

        public Dictionary<string, int> GroupCount(List<QueryParameter> parameters, SearchContext searchContext, FieldDefinition groupBy, string dateGroupBy)
        {
            return Service.GroupCount(ComponentTypeName, GetPredicates(), parameters, searchContext, groupBy, dateGroupBy);
        }

        public override string ToString()
        {
            return LongName;
        }
    }
}
