using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService 
    {
        #region IDataElementService Member
        /// <summary>
        /// Get the field definitions that indicate date values
        /// </summary>
        /// <param name="componentType"> Name of the component to get the possible fields for</param>
        public IEnumerable<FieldDefinition> GetDateFields(string componentType)
        {
            IEnumerable<FieldDefinition> dateFields = new List<FieldDefinition>();
            // A null componentType looks up the ALL entry. A key that is not in the dictionary
            // throws KeyNotFoundException; it does not return an empty set.
            List<FieldDefinitionGroup> groups = _availableFields[componentType ?? "ALL"];

            foreach (FieldDefinitionGroup group in groups)
                dateFields = dateFields.Union(this.GetDateFields(group));

            return dateFields;
        }

        /// <summary>
        /// Get the date fields for a given field group (recursive)
        /// </summary>
        /// <param name="group">The group of fields to query</param>
        protected IEnumerable<FieldDefinition> GetDateFields(FieldDefinitionGroup group)
        {
            IEnumerable<FieldDefinition> dateFields = group.Fields.OfType<FieldDefinition>()
                .Where(fd => fd.DataType == typeof(DateTimeOffset) || fd.DataType == typeof(DateTimeOffset?)
                || fd.DataType == typeof(DateTime) || fd.DataType == typeof(DateTime?));

            // This recurses into nested groups, so date fields at any depth are collected. A group
            // that contains itself would never finish.
            foreach (FieldDefinitionGroup subgroup in group.Fields.OfType<FieldDefinitionGroup>())
                dateFields = dateFields.Union(GetDateFields(subgroup));

            return dateFields;
        }

        /// <summary>
        /// Returns the field definition groups that describe the available fields for assembly queries
        /// </summary>
        /// <returns>Assembly field definition groups</returns>
        public List<FieldDefinitionGroup> GetAvailableFields(string componentType)
        {
            List<FieldDefinitionGroup> groups = _availableFields[componentType ?? "ALL"];
            return groups;


        }

        /// <summary>
        /// Returns the field definition for the specific field name
        /// </summary>
        /// <returns>Assembly field definition</returns>
        public FieldDefinition GetField(string id, string componentType)
        {
            List<FieldDefinitionGroup> groups = _availableFields[componentType ?? "ALL"];

            // Groups are searched in order and the first match is returned. If an id appears in
            // two groups, the later one is never reached.
            foreach (FieldDefinitionGroup group in groups)
            {
                FieldDefinition result = group.FindField(id);

                if (result != null)
                    return result;
            }

            // Default to null if we didn't find the option
            return null;
        }

        /// <summary>
        /// Returns the selection string (field name) for the particular field for a given code
        /// </summary>
        /// <param name="id">The code of the field option to get the selector for</param>
        /// <param name="componentType">The name of the component to use</param>
        public string GetFieldSelector(string id, string componentType)
        {
            List<FieldDefinitionGroup> groups = _availableFields[componentType ?? "ALL"];

            // This uses the same first-match-wins search as GetField, but returns only the
            // selector string.
            foreach (FieldDefinitionGroup group in groups)
            {
                FieldDefinition result = group.FindField(id);

                if (result != null)
                    return result.Selector;
            }

            // Default to null if we didn't find the option
            return null;
        }

        /// <summary>
        /// Retrieves the keys of assembly entities that match the given criteria
        /// </summary>
        /// <param name="componentType">Name of the component to retrieve keys for</param>
        /// <param name="predicates"> An optional list of query predicates to reduce the query by</param>
        /// <param name="searchContext"> Search context that describes the search criteria.</param>
        /// <param name="orderBy">Fields to sort by (null for default sort order)</param>
        /// <param name="index">Page index when using paging (null for no paging)</param>
        /// <param name="count">Number of items per page when using paging (null for no paging)</param>
        public Guid[] GetKeys(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters,
                              SearchContext searchContext, string orderBy = null, int? index = null, int? count = null)
        {

            using (LORRANIA6Entities entities = Database.getEntities())
            {
                //apply ordering
                var query = GetAssemblies(_shopCode, componentType, entities, predicates, parameters, searchContext).OrderBy(orderBy ?? "Timestamp DESC");

                //if paging enabled then skip and take
                if (index.HasValue)
                    query = query.Skip(() => index.Value);

                if (count.HasValue)
                    query = query.Take(() => count.Value);

                // KeySelector is a dynamic selector, so the result is a non-generic IQueryable.
                // Cast<Guid> only succeeds if that selector projects a Guid.
                IQueryable keyQuery = query.Select(KeySelector);

                return keyQuery.Cast<Guid>().ToArray();
            }
        }

        /// <summary>
        /// Query LORRANIA for information about assemblies
        /// </summary>
        /// <param name="componentType">Name of the component to query based on</param>
        /// <param name="keys">The keys of the assemblies to retrieve</param>
        /// <param name="selectFields">The field definitions describing the fields which should be in the result set</param>
        /// <param name="orderBy">The field to sort the query by</param>
        public List<QueryResultViewModel> Query(string componentType, IEnumerable<Guid> keys, FieldDefinitionList selectFields, string orderBy = null)
        {
            using (LORRANIA6Entities entities = Database.getEntities())
            {
                // A null _shopCode turns off the shop filter. The keys collection is turned into
                // an IN list in SQL, so a very large set of keys makes a very large statement.
                var query = entities.Assemblies.Where(a=>_shopCode == null || a.Component.AARShopCode == _shopCode).Where(w => keys.Contains(w.ComponentID)).OrderBy(orderBy ?? "Timestamp DESC");
                // The index is 0 and the search text is null, because the results come from a
                // fixed set of keys rather than from a paged text search.
                return this.GetQueryResults(componentType, query, 0, selectFields, null);
            }
        }

        /// <summary>
        /// Query LORRANIA for specific information about assemblies
        /// </summary>
        /// <param name="componentType">Name of the component to query</param>
        /// <param name="predicates">A list of predicates to reduce the query size by</param>
        /// <param name="parameters">A list of query parameters to supply to the query</param>
        /// <param name="searchContext">Search context that describes the search criteria.</param>
        /// <param name="selectFields">The field definitions describing the columns which should be in the results set</param>
        /// <param name="orderBy">The field to sort by</param>
        /// <param name="index">Page index when using paging (null for no paging)</param>
        /// <param name="count">Number of items per page when using paging (null for no paging)</param>
        public List<QueryResultViewModel> Query(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectFields, string orderBy = null, int? index = null, int? count = null)
        {
            return Query(DbAssemblyService._shopCode, componentType, predicates, parameters, searchContext, selectFields, orderBy, index, count);
        }

        public List<QueryResultViewModel> Query(string aarShopCode, string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectFields, string orderBy = null, int? index = null, int? count = null)
        {
            // A null count compares as false here, so null means no paging. Only zero or a
            // negative count returns an empty list, and it does so without opening a context.
            if (count <= 0)
                return new List<QueryResultViewModel>();

            using (LORRANIA6Entities entities = Database.getEntities())
            {
                try
                {
                    //apply ordering
                    var query = GetAssemblies(aarShopCode, componentType, entities, predicates, parameters, searchContext).OrderBy(orderBy ?? "Timestamp DESC");

                    //if paging enabled then skip and take
                    if (index.HasValue)
                        query = query.Skip(() => index.Value);

                    if (count.HasValue)
                        query = query.Take(() => count.Value);

                    // Filtering by shop here comes after Skip/Take, so the shop filter applies to
                    // the page that was already taken, not to the whole result set. A page can
                    // therefore hold fewer than count rows even when more rows for the shop exist.
                    if (!String.IsNullOrWhiteSpace(aarShopCode))
                    {
                        query = query.Where(r => r.Component.AARShopCode == aarShopCode);
                    }

                    // The search text is passed on only when the context is a TextSearchContext.
                    // Any other context gives null.
                    return this.GetQueryResults(componentType, query, index.GetValueOrDefault(), selectFields, (searchContext as TextSearchContext)?.SearchText);
                }
                catch (Exception exc)
                {
                    LogHelper.For(this).Error(exc, "Error getting query results.");
                    return new List<QueryResultViewModel>();
                }
            }
        }

        public IEnumerable<AssemblyViewModel> GetAssemblies(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null, int? index = null, int? count = null)
        {
            return GetAssemblies(DbAssemblyService._shopCode, componentType, predicates, parameters, searchContext, orderBy, index, count);
        }

        public IEnumerable<AssemblyViewModel> GetAssemblies(string aarShopCode, string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null, int? index = null, int? count = null)
        {
            // Null count means no limit. Zero or a negative count gives an empty list before the
            // database is touched.
            if (count <= 0)
                return new List<AssemblyViewModel>();

            using (LORRANIA6Entities entities = Database.getEntities())
            {
                //apply ordering
                var query = GetAssemblies(aarShopCode, componentType, entities, predicates, parameters, searchContext).OrderBy(orderBy ?? "Timestamp DESC");

                //if paging enabled then skip and take
                if (index.HasValue)
                    query = query.Skip(() => index.Value);

                if (count.HasValue)
                    query = query.Take(() => count.Value);

                // The query is enumerated inside the using block. CreateAssemblyViewModel must
                // materialize the results before the context is disposed.
                return CreateAssemblyViewModel(query, true);
            }
        }
#endregion

    }
}
