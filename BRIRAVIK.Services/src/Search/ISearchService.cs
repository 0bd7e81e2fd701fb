using System;
using System.Collections.Generic;
using BRIRAVIK.Services.Search;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// A searchable set of items (components, assemblies, shipments, work orders, inspections,
    /// demounts, queued components): the fields it offers, and its items found by a query's
    /// predicates, narrowed by a search context.
    /// </summary>
    public interface ISearchService
    {
        /// <summary>
        /// Selector of the items' key, a Guid.
        /// </summary>
        string KeySelector { get; }

        IEnumerable<FieldDefinition> GetDateFields(string componentType);

        List<FieldDefinitionGroup> GetAvailableFields(string componentType = null);

        /// <summary>
        /// The field with the id; null when the service has none.
        /// </summary>
        FieldDefinition GetField(string id, string componentType = null);

        /// <summary>
        /// The selector of the field with the id; null when the service has none.
        /// </summary>
        string GetFieldSelector(string id, string componentType = null);

        List<QueryResultViewModel> Query(string componentType, IEnumerable<Guid> keys, FieldDefinitionList selectedFieldDefinitions, string orderBy = null);

        List<QueryResultViewModel> Query(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectedFieldDefinitions, string orderBy = null, int? index = null, int? count = null);

        List<QueryResultViewModel> Query(string shopCode, string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectedFieldDefinitions, string orderBy = null, int? index = null, int? count = null);

        Guid[] GetKeys(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null, int? index = null, int? count = null);

        int Count(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext);

        /// <summary>
        /// Number of items per value of a field, or per day, week, month or year of a date field
        /// when dateGroupBy names one.
        /// </summary>
        Dictionary<string, int> GroupCount(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinition groupBy, string dateGroupBy = null);
    }
}
