/*
 * Reads and writes machine inspections and inspection definitions in the database, scoped to the
 * shop code given to the constructor. A null shop code turns off that scope. The constructor
 * builds a catalog that maps field ids to Dynamic LINQ member paths. Query, GetKeys, Count and
 * GroupCount run stored predicates, then a search context, over the inspections through
 * GetInspections and ParseSearch, and read fields back through that catalog by string. Each
 * data-access method opens its own entity context and materializes its result before disposing it.
 * The save methods load or create the entity, bring its child collections in line with the view
 * model, then call SaveChanges once.
 */
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.Reflection;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    /// <summary>
    /// Machine inspection service backed by the database
    /// </summary>
    public class DbMachineInspectionService : IMachineInspectionService, ISearchService, IInspectionsService
    {
        /// <summary>
        /// A null value turns off the shop filter in the one-argument GetInspections and in the
        /// definition lookups, because each of them adds `|| _aarShopCode == null`.
        /// </summary>
        private string _aarShopCode;

        /// <summary>
        /// Initializes a new DbMachineInspectionService 
        /// </summary>
        public DbMachineInspectionService(string aarShopCode)
        {
            _aarShopCode = aarShopCode;
            // The catalog is built once per instance. Every field lookup and query projection
            // reads it, so it must exist before any query runs.
            SetAvailableFields();
        }

        /// <summary>
        /// Keyed by component type. Only "ALL" is ever added, so any other non-null componentType
        /// throws KeyNotFoundException in every lookup below.
        /// </summary>
        private Dictionary<string, List<FieldDefinitionGroup>> _availableFields;

        /// <summary>
        /// Dynamic LINQ text for the row key. GetQueryResults projects it as "Id" and reads it back
        /// as a Guid, and GetKeys casts the selected values to Guid.
        /// </summary>
        public string KeySelector { get; } = "Id";
        public List<FieldDefinitionGroup> GetAvailableFields(string componentType)
        {
            // A null component type falls back to "ALL". The shared list itself is returned, so a
            // caller that changes it changes the catalog for this instance.
            return _availableFields[componentType ?? "ALL"];
        }

        public IEnumerable<FieldDefinition> GetDateFields(string componentType)
        {
            // Starts empty and unions in the date fields of each top-level group. Union is lazy
            // and drops duplicates, so the walk runs only when the caller enumerates the result.
            IEnumerable<FieldDefinition> dateFields = new List<FieldDefinition>();

            var availableFields = _availableFields[componentType ?? "ALL"];
            foreach (var field in availableFields)
            {
                dateFields = dateFields.Union(GetDateFields(field));
            }

            return dateFields;
        }

        protected IEnumerable<FieldDefinition> GetDateFields(FieldDefinitionGroup group)
        {
            // Keeps direct children whose type is DateTime or DateTimeOffset, nullable or not,
            // then recurses into nested groups. In the catalog built below, only "timestamp"
            // matches, so GetDateFields(null) yields that single field.
            var dateFields = group.Fields.OfType<FieldDefinition>().Where(fd => fd.DataType == typeof(DateTimeOffset) || fd.DataType == typeof(DateTimeOffset?) || fd.DataType == typeof(DateTime) || fd.DataType == typeof(DateTime?));

            foreach (var childGroup in group.Fields.OfType<FieldDefinitionGroup>())
            {
                dateFields = dateFields.Union(GetDateFields(childGroup));
            }

            return dateFields;
        }

        public FieldDefinition GetField(string id, string componentType)
        {
            // Groups are searched in catalog order and the first match wins. An unknown id returns
            // null.
            var availableFields = _availableFields[componentType ?? "ALL"];
            foreach (var group in availableFields)
            {
                var returnVal = group.FindField(id);
                if (returnVal != null)
                    return returnVal;
            }

            return null;
        }

        /// <summary>
        /// Example: GetFieldSelector("machinename", null) returns "Machine.MachineName", and an
        /// unknown id returns null. ParseSearch falls back to Timestamp when this is null or empty,
        /// and GroupCount falls back to the constant "1".
        /// </summary>
        public string GetFieldSelector(string id, string componentType)
        {
            var availableFields = _availableFields[componentType ?? "ALL"];
            foreach (var group in availableFields)
            {
                var returnVal = group.FindField(id);
                if (returnVal != null)
                    return returnVal.Selector;
            }

            return null;
        }

        private void SetAvailableFields()
        {
            var list = new List<FieldDefinitionGroup>();
            // The list is put in the dictionary before the groups are added to it. The "ALL" entry
            // therefore sees the groups added to the list below.
            _availableFields = new Dictionary<string, List<FieldDefinitionGroup>>()
            {
                {"ALL", list}
            };

            // The fourth argument of each FieldDefinition is a member path relative to
            // MachineInspection. For example, "Machine.MachineName" navigates to the related
            // machine row, and "MachineNumber" is a column on the inspection itself.
            var machineFields = new FieldDefinitionGroup()
            {
                DisplayName = "Machine",
                Fields = new ObservableCollection<IFieldNode>()
                {
                    new FieldDefinition("machineshop", "Shop Code", "Machine Shop Code", "Machine.AARShopCode", typeof(string)),
                    new FieldDefinition("machinenumber", "Machine #", "Machine Number", "MachineNumber", typeof(short)),
                    new FieldDefinition("machinename", "Name", "Machine Name", "Machine.MachineName", typeof(string)),
                    new FieldDefinition("applicationtype", "Application Type", "Application Type", "Machine.ApplicationType", typeof(string))
                }
            };
            list.Add(machineFields);

            // "ReviewedBy.FirstOrDefault().Reviewer" yields one reviewer name per inspection, with
            // no ordering, even when several reviewers are stored.
            var inspectionFields = new FieldDefinitionGroup()
            {
                DisplayName = "Inspection",
                Fields = new ObservableCollection<IFieldNode>()
                {
                    new FieldDefinition("timestamp", "Timestamp", "Inspection Timestamp", "Timestamp", typeof(DateTimeOffset), formatString:"g"),
                    new FieldDefinition("inspectiondefinition", "Definition", "InspectionDefinition", "Definition.Name", typeof(string)),
                    new FieldDefinition("operator", "Operator", "InspectionOperator", "UserName", typeof(SearchResultUser)),
                    new FieldDefinition("shift", "Shift", "Shift", "Shift", typeof(short)),
                    new FieldDefinition("reviewedby", "Reviewed By", "Reviewed By", "ReviewedBy.FirstOrDefault().Reviewer", typeof(string))
                }
            };
            list.Add(inspectionFields);
        }

        private List<QueryResultViewModel> GetQueryResults(string componentType, IQueryable whereClause, int startIndex, FieldDefinitionList selectFields, string searchText = null)
        {
            try
            {
                var numFields = 0;
                // Builds a Dynamic LINQ projection that names each selected field by position. For
                // selectFields [machinename, timestamp] the text is "new (Id as Id
                // ,Machine.MachineName as Field0, Timestamp as Field1)". numFields is incremented
                // inside the lazy Select that string.Join enumerates once, so the suffixes run 0,
                // 1, 2 in list order. That order must match the loop below.
                var selector = "new (" + KeySelector + " as Id " + (selectFields.Any() ? "," : string.Empty) + string.Join(", ", selectFields.Select(f => string.Format("{0} as Field{1}", GetFieldSelector(f.Id, componentType), numFields++))) + ")";
                var selectResult = whereClause.Select(selector);

                // The query runs here. A parse or database error is caught below and turns into a
                // null return rather than an empty list.
                var dbResults = selectResult.AsEnumerable().ToList();

                // Row numbers are 1-based and offset by the page start. With startIndex 20, the
                // first row gets Index 21, so the numbers follow each row's position in the whole
                // result.
                var index = startIndex + 1;
                var results = new List<QueryResultViewModel>();
                foreach (var dbResult in dbResults)
                {
                    // The key is read by reflection from the anonymous projected type. A value
                    // that is not a Guid becomes null here instead of throwing.
                    var key = dbResult.GetType().GetProperty("Id").GetValue(dbResult, null) as Guid?;
                    var fieldList = new List<Field>();
                    for (var i = 0; i < selectFields.Count; i++)
                    {
                        // Reads "Field{i}", which the projection produced for selectFields[i], so
                        // a result value always pairs with its own FieldDefinition.
                        var val = dbResult.GetType().GetProperty(string.Format("Field{0}", i)).GetValue(dbResult, null);
                        var field = new Field(selectFields[i].Id, val, selectFields[i].FormatString) { Hidden = selectFields[i].Hidden };
                        // Case-sensitive substring test on the value's string form. It is false
                        // when there is no search text or the value is null.
                        field.MatchesSearchCriteria = searchText != null && val != null && val?.ToString().Contains(searchText);

                        fieldList.Add(field);
                    }
                    results.Add(new QueryResultViewModel(key, fieldList) { Index = index++ });
                }

                return results;
            }
            catch (Exception exc)
            {
                // Any failure is only written to debug output, so callers must handle a null list.
                Debug.WriteLine(exc);
                return null;
            }
        }

        /// <summary>
        /// Method returns all Machine Inspections based on AAR Shop Code
        /// </summary>
        /// <returns></returns>
        private IQueryable<MachineInspection> GetInspections(LORRANIA6Entities context)
        {
            // The null check on the shop code is part of the query, so with a null code every
            // shop's inspections are returned.
            var inspections = context.MachineInspections.Where(x =>
                x.AarShopCode == _aarShopCode || _aarShopCode == null);
            return inspections;
        }

        /// <summary>
        /// Returns the MachineInspection based on the AARShopCode and predicates
        /// </summary>
        /// <returns>MachineInspection</returns>
        private IQueryable<MachineInspection> GetInspections(LORRANIA6Entities context, IEnumerable<QueryPredicate> predicates, List<QueryParameter> parameters)
        {
            var queryable = GetInspections(context);

            //Make dictionary of parameters for passing through
            var paramDictionary = parameters?.ToDictionary(k => k.Name, v => v.Value) ?? new Dictionary<string, object>();

            // Each predicate's Dynamic LINQ text is applied as its own Where, so a row must
            // satisfy all of them. Passing the dictionary lets the predicate text refer to
            // parameter values by name. A null predicate list throws here.
            return predicates.Aggregate(queryable,
                (current, predicate) => current.Where(predicate.Query, paramDictionary));
        }

        private IQueryable<MachineInspection> GetInspections(string componentType, LORRANIA6Entities context, IEnumerable<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
        {
            // Order of filtering: shop scope first, then the stored predicates, then the search
            // context.
            var whereClause = ParseSearch(componentType, GetInspections(context, predicates, parameters), searchContext);
            return whereClause;
        }

        /// <summary>
        /// Only date and advanced search contexts filter here. A TextSearchContext or null context
        /// leaves the query unchanged. Text search only marks matching fields in GetQueryResults.
        /// </summary>
        public IQueryable<MachineInspection> ParseSearch(string componentType, IQueryable<MachineInspection> queryable, SearchContext searchContext)
        {
            var whereClause = queryable;
            var dateSearch = searchContext as DateSearchContext;
            if (dateSearch != null)
            {

                // The start bound is inclusive and the end bound exclusive, so back-to-back ranges
                // never count a row twice. Either bound may be absent, which leaves that side
                // open.
                if (dateSearch.SearchStartDateOffset != null)
                {
                    // The nullable value is cast to DateTime and wrapped in a DateTimeOffset. The
                    // DateTime's Kind decides the offset: local or unspecified values get the
                    // local offset, and UTC values get zero.
                    var startDate = new DateTimeOffset((DateTime)dateSearch.SearchStartDateOffset);
                    // When the chosen date field id has no selector, the filter falls back to the
                    // inspection Timestamp. Otherwise the field's path is compared with the bound
                    // passed as @0.
                    if (String.IsNullOrEmpty(GetFieldSelector(dateSearch.DateFieldId, componentType)))
                    {
                        whereClause = whereClause.Where(c => c.Timestamp >= startDate);
                    }
                    else
                    {
                        whereClause = whereClause.Where(GetFieldSelector(dateSearch.DateFieldId, componentType) + " >= @0", startDate);
                    }
                }
                if (dateSearch.SearchEndDateOffset != null)
                {
                    var endDate = new DateTimeOffset((DateTime)dateSearch.SearchEndDateOffset);
                    if (String.IsNullOrEmpty(GetFieldSelector(dateSearch.DateFieldId, componentType)))
                    {
                        whereClause = whereClause.Where(c => c.Timestamp < endDate);
                    }
                    else
                    {
                        whereClause = whereClause.Where(GetFieldSelector(dateSearch.DateFieldId, componentType) + " < @0", endDate);
                    }
                }
            }
            else
            {
                var advanced = searchContext as AdvancedSearchContext;
                if (advanced?.SearchConditions != null && advanced.SearchConditions.Any())
                {
                    // Each condition receives the query built so far and must return an
                    // IQueryable<MachineInspection>. Any other return type makes the cast throw
                    // InvalidCastException.
                    whereClause = advanced.SearchConditions.Aggregate(whereClause, (current, cond) => (IQueryable<MachineInspection>)cond.Evaluate(current));
                }
            }

            return whereClause;
        }

        /// <summary>
        /// Query the MachineInspection based on Generated Ids
        /// </summary>
        /// <param name="keys">Ids of MachineInspections</param>
        /// <param name="selectedFieldDefinitions">Instructions on what fields to return</param>
        /// <param name="orderBy">Column to order by</param>
        /// <returns>MachineInspection</returns>
        public List<QueryResultViewModel> Query(string componentType, IEnumerable<Guid> keys, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
        {
            using (var db = Database.getEntities())
            {
                // orderBy is Dynamic LINQ text over MachineInspection; by default the newest
                // inspections come first, as in the other queries.
                var queryable = GetInspections(db).Where(mi => keys.Contains(mi.Id))
                    .OrderBy(orderBy ?? "Timestamp DESC");

                // This also limits rows to the signed-in user's shop, separately from the shop
                // code given to the constructor. When both are set and differ, no rows come back.
                queryable = queryable.Where(r => r.AarShopCode == CurrentUser.AARShopCode);

                // A start index of 0 numbers rows from 1, and text matching is off because no
                // search text is passed.
                return GetQueryResults(componentType, queryable, 0, selectedFieldDefinitions);
            }
        }

        public List<QueryResultViewModel> Query(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectFields, string orderBy, int? index, int? count)
        {
            // Forwards with the constructor's shop code as the explicit shop filter.
            return Query(_aarShopCode, componentType, predicates, parameters, searchContext, selectFields, orderBy, index, count);
        }

        public List<QueryResultViewModel> Query(string shopCode, string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectedFields, string orderBy = null, int? index = null, int? count = null)
        {
            // A zero or negative count returns an empty list without touching the database. A null
            // count compares false here and means no limit.
            if (count <= 0)
                return new List<QueryResultViewModel>();

            using (var context = Database.getEntities())
            {
                // The order must come before Skip and Take. Entity Framework refuses to page an
                // unordered query, and the order is what makes the pages stable.
                // The shop filter is applied before paging, so each page holds only this shop's
                // records.
                var queryable = GetInspections(componentType, context, predicates, parameters, searchContext)
                    .Where(r => r.AarShopCode == shopCode)
                    .OrderBy(orderBy ?? "Timestamp DESC");

                if (index != null)
                    queryable = queryable.Skip(() => (int)index);

                if (count != null)
                    queryable = queryable.Take(() => (int)count);

                // Only a TextSearchContext provides text for match flags. Passing index, or 0,
                // keeps row numbers consistent across pages.
                return GetQueryResults(componentType, queryable, index ?? 0, selectedFields, (searchContext as TextSearchContext)?.SearchText);
            }
        }

        public Guid[] GetKeys(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy, int? index, int? count)
        {
            using (var controlDataContext = Database.getEntities())
            {
                // Unlike Query, no explicit shop filter is added here. Only the constructor's shop
                // scope applies, so the keys can include other shops when that code is null.
                var queryable = GetInspections(componentType, controlDataContext, predicates, parameters, searchContext)
                    .OrderBy(orderBy ?? "Timestamp DESC");
                if (index != null)
                    queryable = queryable.Skip(() => (int)index);

                if (count != null)
                    queryable = queryable.Take(() => (int)count);

                // Dynamic LINQ Select returns a non-generic IQueryable, so Cast<Guid> gives the
                // typed keys. Every key must be a Guid.
                return queryable.Select(KeySelector).Cast<Guid>().ToArray();
            }
        }

        /// <summary>
        /// Combines conditions left to right without precedence. The first condition filters the
        /// seed. Each later one is evaluated against the seed again and then intersected (And) or
        /// unioned (Or) with the running result. Example: [A, Or B, And C] gives (A ∪ B) ∩ C. Each
        /// Parameters value must be a Dictionary&lt;string, object&gt;, or the cast throws.
        /// </summary>
        IQueryable<T> GetQueryable<T>(IQueryable<T> seed, IEnumerable<WhereCondition> whereConditions)
        {
            var first = whereConditions.FirstOrDefault();
            // An empty condition list makes first null and leaves the seed unfiltered.
            var current = first == null ? seed : seed.Where(first.Selector, (Dictionary<string, object>)first.Parameters);

            foreach (var condition in whereConditions.Skip(1))
            {
                if (condition.JoinType == JoinType.And)
                {
                    current = current.Intersect(seed.Where(condition.Selector, (Dictionary<string, object>)condition.Parameters));
                }
                else
                {
                    current = current.Union(seed.Where(condition.Selector, (Dictionary<string, object>)condition.Parameters));
                }
            }

            return current;
        }

        public int Count(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
        {
            using (var controlDataContext = Database.getEntities())
                return GetInspections(componentType, controlDataContext, predicates, parameters, searchContext).Count();
        }

        public Dictionary<string, int> GroupCount(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinition groupBy, string dateGroupBy)
        {
            using (var controlDataContext = Database.getEntities())
            {
                var returnVal = new Dictionary<string, int>();
                var unGroupedQueryResults = GetInspections(componentType, controlDataContext, predicates, parameters,
                    searchContext);

                dynamic result;

                // Date bucketing is used only when dateGroupBy is set and the group field's type,
                // once nullable is unwrapped, is DateTime or DateTimeOffset. Every other case
                // groups directly in the database by the field's selector.
                if (string.IsNullOrWhiteSpace(dateGroupBy) || ((Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) != typeof(DateTime) && (Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) != typeof(DateTimeOffset)))
                {
                    result = unGroupedQueryResults
                        .GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it")
                        .Select("new (Key as myLabel, Count() as myCount)");
                }
                else
                {
                    //Group by date
                    try
                    {
                        var selectedDates = new List<DateTime>();
                        // The date path pulls every selected value into memory. Each value is
                        // parsed back from its string form with DateTime.Parse under the current
                        // culture, and null values are skipped.
                        foreach (var obj in unGroupedQueryResults.Select(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it"))
                        {
                            if (obj != null)
                                selectedDates.Add(DateTime.Parse(obj.ToString()));
                        }

                        switch (dateGroupBy)
                        {
                            case "Day":
                                // Day drops the time of day. The later GroupBy on Date does the
                                // same, so Day gives the same groups as an unknown dateGroupBy
                                // value.
                                selectedDates = selectedDates.Select(d => new DateTime(d.Year, d.Month, d.Day)).OrderBy(d => d).ToList();
                                break;
                            case "Week":
                                selectedDates =
                                    selectedDates.Select(d => d.AddDays(((int)d.DayOfWeek * -1) + 1)).OrderBy(d => d).ToList();
                                break;
                            case "Month":
                                // Month maps every date to the first of its month, and Year maps
                                // it to the first of January.
                                selectedDates = selectedDates.Select(d => new DateTime(d.Year, d.Month, 1)).OrderBy(d => d).ToList();
                                break;
                            case "Year":
                                selectedDates = selectedDates.Select(d => new DateTime(d.Year, 1, 1)).OrderBy(d => d).ToList();
                                break;
                            default:
                                break;
                        }
                        // Grouping by Date removes any time left over, for example from the Week
                        // shift, so each group key is a midnight DateTime.
                        result = selectedDates.AsQueryable().GroupBy(d => d.Date)
                         .Select("new (Key as myLabel, Count() as myCount)");
                    }
                    catch (Exception)
                    {
                        // If parsing or bucketing fails, the plain database grouping is used
                        // instead, so raw date values become the labels.
                        result = unGroupedQueryResults
                        .GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it")
                        .Select("new (Key as myLabel, Count() as myCount)");
                    }
                }


                foreach (var item in result)
                {
                    Type t = item.GetType();
                    string label;
                    // With dateGroupBy set, labels holding a DateTime are formatted as short
                    // dates. Any other label uses its string form.
                    if (!string.IsNullOrWhiteSpace(dateGroupBy) && t.GetProperty("myLabel").GetValue(item) is DateTime)
                    {
                        var dateVal = t.GetProperty("myLabel").GetValue(item) as DateTime?;
                        label = dateVal != null ? ((DateTime)dateVal).ToString("d") : null;
                    }
                    else
                        label = t.GetProperty("myLabel").GetValue(item)?.ToString();

                    // Dynamic LINQ Count() yields an int, so the unboxing cast matches.
                    var count = (int)t.GetProperty("myCount").GetValue(item);
                    // A null label is stored as the empty string. Add throws when two groups
                    // produce the same label text, such as a null key and an empty-string key.
                    returnVal.Add(label ?? string.Empty, count);
                }
                return returnVal;
            }
        }

        /// <summary>
        /// Get all the inspection definition elements
        /// </summary>
        /// <returns>Collection of InspectionDefinitionElements</returns>
        public IEnumerable<InspectionDefinitionElement> GetInspectionDefinitionsElements()
        {
            using (var context = Database.getEntities())
            {
                var inspectionDefinitions = from i in context.MachineInspectionDefinitions.AsNoTracking() where i.AarShopCode == _aarShopCode || _aarShopCode == null
                    select i;
                // The returned list comes from MachineInspectionElements with no shop filter. It
                // is materialized with ToList while the context is still open.
                var definitionViewModels = (from e in context.MachineInspectionElements
                    select new InspectionDefinitionElement { ElementId = e.ElementId, DisplayNameId = e.InspectionElementDescription.DisplayName, DescriptionId = e.InspectionElementDescription.Description })
                    .ToList();

                return definitionViewModels;
            }
        }
        /// <summary>
        /// Get all the inpsection definitions
        /// </summary>
        /// <returns>Collection of InspectionDefinitionViewModels</returns>
        public IEnumerable<InspectionDefinitionViewModel> GetInspectionDefinitions()
        {
            using (var context = Database.getEntities())
            {
                try
                {
                    // AsNoTracking because the rows are only read and projected into view models.
                    var inspectionDefinitions = from i in context.MachineInspectionDefinitions.AsNoTracking()
                        where i.AarShopCode == _aarShopCode || _aarShopCode == null
                        select i;

                    // Element display names and descriptions come from each element's description
                    // record. The whole projection is materialized before the context is disposed.
                    var definitionViewModels = inspectionDefinitions.Select(dbResult => new MachineInspectionDefinitionViewModel
                    {
                        Id = dbResult.Id,
                        Name = dbResult.Name,
                        AARShopCode = dbResult.AarShopCode,
                        Description = dbResult.Description,
                        ApplicationType = dbResult.ApplicationType,
                        Elements = dbResult.MachineInspectionDefinition_Elements.Select(e => new InspectionDefinitionElement
                        {
                            ElementId = e.ElementId,
                            DisplayNameId = e.InspectionElementDescription.DisplayName,
                            DescriptionId = e.InspectionElementDescription.Description,
                            EnforceRequirement = e.EnforceRequirement,
                            LoadPreviousValue = e.LoadPreviousValue
                        })
                            .ToList()
                    })
                        .ToList();

                    return definitionViewModels;
                }
                catch (Exception exc)
                {
                    Debug.WriteLine(exc);
                    // Any failure is written to debug output and null is returned, so callers must
                    // check for null rather than an empty sequence.
                    return null;
                }
            }
        }
        /// <summary>
        /// Get an inpsection definition
        /// </summary>
        /// <returns>an InspectionDefinitionViewModel of specified name</returns>
        public InspectionDefinitionViewModel GetInspectionDefinition(string name)
        {
            using (var context = Database.getEntities())
            {
                // When several definitions in scope share a name, FirstOrDefault without ordering
                // returns any one of them.
                var dbResult = context.MachineInspectionDefinitions.FirstOrDefault(i => (i.AarShopCode == _aarShopCode || _aarShopCode == null) && i.Name == name);

                    if (dbResult == null)
                    {
                        return null;
                    }
               
                    // The element list is read through the navigation property while the context
                    // is still open. Unlike GetInspectionDefinitions, it carries no display name
                    // or description ids.
                    var definitionViewModel = new MachineInspectionDefinitionViewModel
                    {
                        Id = dbResult.Id,
                        Name = dbResult.Name,
                        AARShopCode = dbResult.AarShopCode,
                        Description = dbResult.Description,
                        ApplicationType = dbResult.ApplicationType,
                        Elements = dbResult.MachineInspectionDefinition_Elements.Select(e => new InspectionDefinitionElement { ElementId = e.ElementId, EnforceRequirement = e.EnforceRequirement, LoadPreviousValue = e.LoadPreviousValue })
                            .ToList()
                    };
                    return definitionViewModel;
               
            }
        }

        /// <summary>
        /// Get an inpsection definition based on the guid of the definition
        /// </summary>
        /// <returns>an InspectionDefinitionViewModel of specified id</returns>
        public InspectionDefinitionViewModel GetInspectionDefinition(Guid id)
        {
            using (var context = Database.getEntities())
            {
                // This lookup ignores the shop code and matches any shop's definition with this
                // id.
                var dbResult = context.MachineInspectionDefinitions.FirstOrDefault(i => i.Id == id);

                    if (dbResult == null)
                    {
                        return null;
                    }

                    var definitionViewModel = new MachineInspectionDefinitionViewModel
                    {
                        Id = dbResult.Id,
                        Name = dbResult.Name,
                        AARShopCode = dbResult.AarShopCode,
                        Description = dbResult.Description,
                        ApplicationType = dbResult.ApplicationType,
                        Elements = dbResult.MachineInspectionDefinition_Elements.Select(e => new InspectionDefinitionElement { ElementId = e.ElementId, EnforceRequirement = e.EnforceRequirement, LoadPreviousValue = e.LoadPreviousValue })
                            .ToList()
                    };
                    return definitionViewModel;
                
            }
        }

        /// <summary>
        /// Save the passed in viewmodel..if no Id is passed in, a new definition will be created
        /// </summary>
        /// <param name="definitionVm"></param>
        public void SaveDefinition(InspectionDefinitionViewModel definitionVm)
        {
            using (var context = Database.getEntities())
            {
                var inspectionVm = definitionVm as MachineInspectionDefinitionViewModel;
                // View models of any other type are ignored without error.
                if (inspectionVm == null)
                    return;

                // A null view model id matches no row, so a new definition is created. Its shop
                // code is set only at creation, and existing definitions keep theirs.
                var definition = context.MachineInspectionDefinitions.FirstOrDefault(i => i.Id == inspectionVm.Id);

                if (definition == null)
                {
                    definition = new MachineInspectionDefinition { AarShopCode = inspectionVm.AARShopCode };
                    context.MachineInspectionDefinitions.Add(definition);
                }

                definition.ApplicationType = inspectionVm.ApplicationType;
                definition.Name = inspectionVm.Name;
                definition.Description = inspectionVm.Description;
                
                // ToList takes a snapshot so that removing elements does not change the collection
                // being enumerated. Example: stored elements {A, B} and view model elements {B, C}
                // remove A here, update B, and add C below.
                foreach (var elemDb in definition.MachineInspectionDefinition_Elements.ToList())
                {
                    var elem = inspectionVm.Elements.FirstOrDefault(e => e.ElementId == elemDb.ElementId);

                    if (elem == null)
                    {
                        definition.MachineInspectionDefinition_Elements.Remove(elemDb);
                    }
                }

                foreach (var elem in inspectionVm.Elements)
                {
                    // A repeated element id in the view model finds the element added on its first
                    // occurrence and only updates it, so no duplicate rows are created.
                    var elemDb = definition.MachineInspectionDefinition_Elements.FirstOrDefault(i => i.ElementId == elem.ElementId);

                    if (elemDb == null)
                    {
                        elemDb = new MachineInspectionDefinition_Elements();

                        definition.MachineInspectionDefinition_Elements.Add(elemDb);
                    }

                    elemDb.ElementId = elem.ElementId;
                    elemDb.MachineInspectionDefinition = definition;
                    // Each element takes its shop code from the definition, not from the view
                    // model.
                    elemDb.AarShopCode = definition.AarShopCode;
                    elemDb.EnforceRequirement = elem.EnforceRequirement;
                    elemDb.LoadPreviousValue = elem.LoadPreviousValue;
                }

                // A single SaveChanges commits the header change, the removed elements and the new
                // elements together.
                context.SaveChanges();

                // No definition id exists..this must have been saved newly so set the definition id
                if (inspectionVm.Id == null)
                {
                    // The id is copied back only after SaveChanges, so a caller saving a new
                    // definition can use its id afterwards.
                    inspectionVm.Id = definition.Id;
                }

            }
        }

        /// <summary>
        /// delete definition with the given viewmodel
        /// </summary>
        /// <param name="definitionVm"></param>
        public void DeleteDefinition(InspectionDefinitionViewModel definitionVm)
        {
            using (var context = Database.getEntities())
            {
                if (!(definitionVm is MachineInspectionDefinitionViewModel))
                    return;

                var definition = context.MachineInspectionDefinitions.FirstOrDefault(i => i.Id == definitionVm.Id);

                if (definition == null)
                    return;

                // The element collection is cleared before the definition is removed, and both
                // changes are committed by one SaveChanges.
                definition.MachineInspectionDefinition_Elements.Clear();
                context.MachineInspectionDefinitions.Remove(definition);

                context.SaveChanges();
            }
        }

        public bool InUse(InspectionDefinitionViewModel definitionVm)
        {
            using (var context = Database.getEntities())
                return context.MachineInspections.Any(d => d.InspectionDefinitionId == definitionVm.Id);
        }

        public void SaveInspection(InspectionViewModel inspectionVm)
        {
            using (var context = Database.getEntities())
            {
                var machineInspectionVm = inspectionVm as MachineInspectionViewModel;
                if (machineInspectionVm == null)
                    return;

                MachineInspection inspection = null;
                if (machineInspectionVm.Id != null)
                {
                    // If the id is not found, a new MachineInspection with that id is added to the
                    // context and its Timestamp is set.
                    inspection = context.MachineInspections.FirstOrDefault(bd => bd.Id == machineInspectionVm.Id);
                    if (inspection == null)
                    {
                        // An existing inspection keeps its original Timestamp, and only new
                        // inspections get the current time.
                        inspection = new MachineInspection { Id = (Guid)machineInspectionVm.Id, Timestamp = DateTimeOffset.Now };
                        context.MachineInspections.Add(inspection);
                    }
                }
                else
                {
                    inspection = new MachineInspection();
                    context.MachineInspections.Add(inspection);
                    inspection.Timestamp = DateTimeOffset.Now;
                }

                // These values come from the base view model and overwrite the stored values on
                // every save, including the shop code.
                inspection.UserName = inspectionVm.Operator;
                inspection.MachineNumber = inspectionVm.MachineNumber;
                inspection.AarShopCode = inspectionVm.AarShopCode;
                inspection.InspectionDefinitionId = inspectionVm.InspectionDefinitionId;
                inspection.Shift = inspectionVm.Shift;
                inspection.Status = inspectionVm.Status;

                try
                {
                    // Removes stored reviewers missing from the view model's list, or all of them
                    // when the list is null. Example: stored {X, Y} and view model {Y, Z} remove X
                    // here and add Z below.
                    foreach (var reviewer in inspection.ReviewedBy.Where(x => machineInspectionVm.Reviewers == null || machineInspectionVm.Reviewers.All(r => r != x.Reviewer)).ToList())
                    {
                        inspection.ReviewedBy.Remove(reviewer);
                    }

                    foreach (var reviewer in machineInspectionVm?.Reviewers ?? new ObservableCollection<string>())
                    {
                        var reviewerDb = inspection.ReviewedBy.FirstOrDefault(y => y.Reviewer == reviewer);
                        if (reviewerDb == null)
                        {
                            inspection.ReviewedBy.Add(new MachineInspectionReviewer { Reviewer = reviewer });
                        }
                    }
                }
                catch (Exception e)
                {
                    // A failure while syncing reviewers is logged and the save continues, so the
                    // element changes are still committed.
                    Logger.LogException(e);
                }

                UpdateInspectionElements(inspection, machineInspectionVm);
                context.SaveChanges();
            }
        }

        private void UpdateInspectionElements(MachineInspection inspection, MachineInspectionViewModel inspectionVm)
        {
            foreach (var elem in inspectionVm.Elements)
            {
                // A non-empty value adds or updates the element. A null or empty value removes any
                // stored element, so clearing a field in the form deletes its row.
                if (!string.IsNullOrEmpty(elem.Value))
                {
                    var element =
                        inspection.Elements.FirstOrDefault(
                            ce => ce.InspectionElementDescription != null
                                  &&
                                  ce.InspectionElementDescription.ElementID == elem.ElementId);
                    if (element == null)
                    {
                        inspection.Elements.Add(new MachineInspectionElement() { AarShopCode = inspection.AarShopCode, ElementId = elem.ElementId, Value = elem.Value });
                    }
                    else
                    {
                        element.Value = elem.Value;
                    }
                }
                else
                {
                    var element =
                        inspection.Elements.FirstOrDefault(
                            ce =>
                                ce.InspectionElementDescription != null &&
                                ce.InspectionElementDescription.ElementID == elem.ElementId);

                    if (element != null)
                    {
                        inspection.Elements.Remove(element);
                    }
                }
            }
        }

        public InspectionViewModel GetInspection(Guid id)
        {
            using (var context = Database.getEntities())
            {
                // Elements are eagerly included and nothing is tracked, because the entity is only
                // read.
                var dbResult = context.MachineInspections.Include("Elements").AsNoTracking().FirstOrDefault(m => m.Id == id);

                if (dbResult == null)
                {
                    return null;
                }

              
                    // A missing definition id becomes Guid.Empty.
                    var inspectionVm = new MachineInspectionViewModel(dbResult.AarShopCode,
                        dbResult.MachineNumber, dbResult.UserName, dbResult.InspectionDefinitionId.GetValueOrDefault(),
                        dbResult.Id)
                    {
                        Status = dbResult.Status,
                        Timestamp = dbResult.Timestamp
                    };

                    // Fills only the elements the view model already holds. An element with no
                    // stored row gets a null value.
                    foreach (var elem in inspectionVm.Elements)
                    {

                        var element = dbResult.Elements.FirstOrDefault(e => e.ElementId == elem.ElementId);
                        elem.Value = element?.Value;
                    }

                    try
                    {
                        // ReviewedBy is not included above. A failure while reading it is logged,
                        // and the view model then keeps whatever reviewers it was built with.
                        inspectionVm.Reviewers =
                            new ObservableCollection<string>(
                                dbResult.ReviewedBy.Select(r => r.Reviewer));
                    }
                    catch (Exception e)
                    {
                        Logger.LogException(e);
                    }

                    return inspectionVm;
                
            }
        }

        public IEnumerable<InspectionElementViewModel> GetLastInspectionValues(Guid id, IEnumerable<InspectionElementViewModel> elements, Guid definition)
        {
            var results = new List<InspectionElementViewModel>();

            using (var context = Database.getEntities())
            {
                var inspectionDefinition = context.MachineInspectionDefinitions.FirstOrDefault(d =>
                    (d.AarShopCode == _aarShopCode || _aarShopCode == null) &&
                    d.Id == definition);

                // Only elements flagged LoadPreviousValue are copied. If the definition is not
                // found in scope, this is null and every element passes through unchanged.
                var elementsToSearch = inspectionDefinition?.MachineInspectionDefinition_Elements
                    .Where(e => e.LoadPreviousValue)
                    .ToList();

                // Loads the elements of the single inspection with this id. Despite the ordering,
                // no other inspection is consulted.
                var inspection = context.MachineInspections.Where(i => i.Id == id)
                    .OrderByDescending(i => i.Timestamp);

                var dbElements = inspection.SelectMany(i => i.Elements).OrderByDescending(e => e.MachineInspection.Timestamp)
                    .ToList();

                foreach (var element in elements)
                {
                    // The input view models are changed in place and returned in their original
                    // order. An element whose id is not flagged, or has no stored row, keeps its
                    // current value.
                    if (elementsToSearch != null && elementsToSearch.Any(e => e.ElementId == element.ElementId))
                    {
                        var dbElement = dbElements.FirstOrDefault(e => e.ElementId == element.ElementId);
                        if (dbElement != null)
                        {
                            element.Value = dbElement.Value;
                        }
                    }

                    results.Add(element);
                }
            }

            return results;
        }

        public IEnumerable<InspectionElementViewModel> GetLastInspectionValues(string shopCode, short machineNumber, IEnumerable<InspectionElementViewModel> elements, Guid definition)
        {
            var results = new List<InspectionElementViewModel>();
            using (var context = Database.getEntities())
            {
                var inspectionDefinition = context.MachineInspectionDefinitions.FirstOrDefault(d =>
                    (d.AarShopCode == _aarShopCode || _aarShopCode == null) &&
                    d.Id == definition);

                // Same flag filter as the other overload. A definition outside the shop scope
                // leaves every value as it is.
                var elementsToSearch = inspectionDefinition?.MachineInspectionDefinition_Elements
                    .Where(e => e.LoadPreviousValue)
                    .ToList();

                // This takes the newest inspection of the requested definition for the machine in
                // the given shop.
                var firstInspection = context.MachineInspections.Where(i => i.AarShopCode == shopCode && i.MachineNumber == machineNumber && i.InspectionDefinitionId == definition)
                        .OrderByDescending(i => i.Timestamp).FirstOrDefault();

                // The elements are read through navigation while the context is open. If no
                // matching inspection exists, this is null and nothing is copied.
                var inspectionElements = firstInspection?.Elements.OrderByDescending(e => e.MachineInspection.Timestamp).ToList();

                foreach (var element in elements)
                {
                    if (elementsToSearch != null && elementsToSearch.Any(e => e.ElementId == element.ElementId))
                    {
                        // The elements all belong to one inspection, so the ordering ties.
                        // FirstOrDefault then returns the first stored element with this id.
                        var dbElement = inspectionElements?.FirstOrDefault(e => e.ElementId == element.ElementId);

                        if (dbElement != null)
                        {
                            element.Value = dbElement.Value;
                        }
                    }

                    results.Add(element);
                }
            }

            return results;
        }
    }
}
