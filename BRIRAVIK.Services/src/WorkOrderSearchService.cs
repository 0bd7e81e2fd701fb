/*
 * Searches work orders for the current user's shop and turns matches into numbered result rows,
 * key arrays, totals and grouped counts. The constructor builds a fixed field catalogue that maps
 * field ids to dynamic-LINQ selector strings, and the query methods splice those selectors into
 * textual Select, Where and GroupBy clauses. Every query starts from a GetWorkOrders overload that
 * filters by shop code; the richer overloads then chain the string predicates and narrow further
 * by the text, date or advanced search context through ParseSearch. Each public query opens its
 * own database context and enumerates its results before that context is disposed.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Windows;
using System.Xml.Schema;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Services
{
    public class WorkOrderSearchService : IWorkOrderSearchService
    {
        /// <summary>
        /// Filled once by the constructor and shared by every lookup; a group can hold nested
        /// groups as well as fields.
        /// </summary>
        private List<FieldDefinitionGroup> _availableFields;

        public WorkOrderSearchService()
        {
            SetAvailableFields();
        }

        /// <summary>
        /// Dynamic-LINQ selector for the row key; GetKeys casts the selected values to Guid and
        /// GetQueryResults reads the projected Id property as Guid?.
        /// </summary>
        public string KeySelector => "Id";

        /// <summary>
        /// componentType is not consulted; the date fields of every top-level group are merged,
        /// with Union dropping repeats.
        /// </summary>
        public IEnumerable<FieldDefinition> GetDateFields(string componentType)
        {
            IEnumerable<FieldDefinition> fields = new List<FieldDefinition>();
            foreach (var fieldDefs in _availableFields)
            {
                fields = fields.Union(GetDateFields(fieldDefs));
            }
            return fields;
        }

        /// <summary>
        /// Keeps fields typed DateTime or DateTimeOffset, nullable or not, then recurses into
        /// subgroups; with the current catalogue this yields startDate, dueDate and endDate.
        /// </summary>
        protected IEnumerable<FieldDefinition> GetDateFields(FieldDefinitionGroup group)
        {
            IEnumerable<FieldDefinition> fields =
                group.Fields.OfType<FieldDefinition>().Where(
                    fd => fd.DataType == typeof(DateTimeOffset) || fd.DataType == typeof(DateTimeOffset?) || fd.DataType == typeof(DateTime) || fd.DataType == typeof(DateTime?));
            foreach (var subGroup in group.Fields.OfType<FieldDefinitionGroup>())
            {
                fields = fields.Union(GetDateFields(subGroup));
            }
            return fields;
        }

        /// <summary>
        /// Hands back the catalogue list itself, so callers share the instance the lookups use.
        /// </summary>
        public List<FieldDefinitionGroup> GetAvailableFields(string componentType)
        {
            return _availableFields;
        }

        /// <summary>
        /// The first group whose FindField matches wins; an unknown id gives null.
        /// </summary>
        public FieldDefinition GetField(string id, string componentType = null)
        {
            foreach (var group in _availableFields)
            {
                var field = group.FindField(id);
                if (field != null) return field;
            }
            return null;
        }

        /// <summary>
        /// Same search as GetField but returns the selector, so "customer" gives "Account.Name" and
        /// an unknown id gives null, which callers treat as no selector.
        /// </summary>
        public string GetFieldSelector(string id, string componentType = null)
        {
            foreach (var group in _availableFields)
            {
                var field = group.FindField(id);
                if (field != null) return field.Selector;
            }
            return null;
        }

        /// <summary>
        /// The fourth argument of each definition is the selector the query methods splice into
        /// dynamic LINQ; currentQuantity, for example, counts the Details collection.
        /// </summary>
        private void SetAvailableFields()
        {
            _availableFields = new List<FieldDefinitionGroup>();
            #region Work Order Fields
            _availableFields.Add(new FieldDefinitionGroup {
                DisplayName = "Work Orders",
                Fields = new System.Collections.ObjectModel.ObservableCollection<IFieldNode> {
                    new FieldDefinition("description", "Description", "Description", "Description", typeof(string)),
                    new FieldDefinition("customer", "Account", "Account", "Account.Name", typeof(string)),
                    new FieldDefinition("partnumber", "Part Number", "Part #", "PartNumber", typeof(string)),
                    new FieldDefinition("status", "Status", "Status", "Status", typeof(string)),
                    new FieldDefinition("desiredTotal", "Order Qty", "Order Quantity", "DesiredTotal", typeof(int)),
                    new FieldDefinition("currentQuantity", "Current Qty", "Current Quantity", "Details.Count", typeof(int)),
                    new FieldDefinition("startDate", "Start Date", "Start Date", "StartDate", typeof(DateTimeOffset), false, "g"),
                    new FieldDefinition("dueDate", "Due Date", "Due Date", "DueDate", typeof(DateTimeOffset), false, "g"),
                    new FieldDefinition("endDate", "End Date", "End Date", "EndDate", typeof(DateTimeOffset), false, "g")
                }
            });
            #endregion
        }

        /// <summary>
        /// Fetches rows for a known set of keys with no predicates or search context; numbering
        /// starts at 1 because the start index passed on is 0.
        /// </summary>
        public List<QueryResultViewModel> Query(string componentType, IEnumerable<Guid> keys, FieldDefinitionList selectFields, string orderBy = null)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                // orderBy is a dynamic-LINQ ordering string; without one, newest rows by
                // CreationDate come first.
                var results = GetWorkOrders(context).Where(w => keys.Contains(w.Id)).OrderBy(orderBy ?? "CreationDate DESC");
                results = results.Where(r => r.AarShopCode == BRIRAVIK.Security.CurrentUser.AARShopCode);
                return GetQueryResults(componentType, results, 0, selectFields);
            }
        }

        public List<QueryResultViewModel> Query(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters,
            SearchContext context, FieldDefinitionList selectFields, string orderBy = null, int? index = null, int? count = null)
        {
            // Passes the current user's shop code on to the full overload.
            return Query(BRIRAVIK.Security.CurrentUser.AARShopCode, componentType, predicates, parameters, context, selectFields, orderBy, index, count);
        }

        public List<QueryResultViewModel> Query(string shopCode, string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters,
            SearchContext context, FieldDefinitionList selectedFields, string orderBy = null, int? index = null, int? count = null)
        {
            // A zero or negative count returns an empty list without touching the database; a null
            // count compares false here and means no limit.
            if (count <= 0) return new List<QueryResultViewModel>();
            using (var dbcontext = BRIRAVIK.Data.Database.getEntities())
            {
                var results = GetWorkOrders(dbcontext, predicates, parameters, context).OrderBy(orderBy ?? "CreationDate DESC");

                // These lambda overloads from Entity Framework send the page numbers as query
                // parameters rather than constants; Skip must come before Take for paging.
                if (index.HasValue)
                    results = results.Skip(() => index.Value);
                if (count.HasValue)
                    results = results.Take(() => count.Value);


                // Row numbers continue from the page start, so index 20 numbers the rows 21, 22
                // and so on.
                return GetQueryResults(componentType, results, index ?? 0, selectedFields);
            }
        }

        private IQueryable<WorkOrder> GetWorkOrders(LORRANIA6Entities context)
        {
            // The shop code is read from the current user each time a query is built.
            var results = context.WorkOrders.Where(x => x.AarShopCode == BRIRAVIK.Security.CurrentUser.AARShopCode);
            return results;
        }

        private IQueryable<WorkOrder> GetWorkOrders(LORRANIA6Entities context, List<QueryPredicate> predicates, List<QueryParameter> parameters)
        {
            var results = context.WorkOrders.Where(x => x.AarShopCode == BRIRAVIK.Security.CurrentUser.AARShopCode);

            // A null parameter list becomes an empty map; duplicate parameter names make
            // ToDictionary throw.
            var paramDictionary = parameters?.ToDictionary(k => k.Name, v => v.Value) ?? new Dictionary<string, object>();
            // Each predicate string is parsed by dynamic LINQ with the map as its values and
            // applied as another Where, so all predicates must hold; predicates itself must not be
            // null.
            return predicates.Aggregate(results, (current, predicate) => current.Where(predicate.Query, paramDictionary));
        }

        private IQueryable<WorkOrder> GetWorkOrders(LORRANIA6Entities context, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
        {
            // Shop and predicate filters come first, then the search context narrows the result.
            var results = GetWorkOrders(context, predicates, parameters);
            results = ParseSearch(results, searchContext);
            return results;
        }

        /// <summary>
        /// A null or unrecognised context returns the query unchanged.
        /// </summary>
        public IQueryable<WorkOrder> ParseSearch(IQueryable<WorkOrder> workOrders, SearchContext searchContext)
        {
            var results = workOrders;
            if (searchContext is TextSearchContext)
            {
                var textSearchCtx = (TextSearchContext)searchContext;
                // Empty search text applies no filter.
                if (string.IsNullOrEmpty(textSearchCtx.SearchText)) return results;

                // A row matches when the text appears in any of the four fields.
                results = results.Where(wo => wo.Description.Contains(textSearchCtx.SearchText) ||
                                              wo.Account.Name.Contains(textSearchCtx.SearchText) ||
                                              wo.PartNumber.Contains(textSearchCtx.SearchText) ||
                                              wo.Status.ToString().Contains(textSearchCtx.SearchText));
            }
            else if (searchContext is DateSearchContext)
            {
                var dateSearchCtx = (DateSearchContext)searchContext;
                // The start bound is inclusive and the end bound exclusive; with DateFieldId
                // "dueDate" the clauses read "DueDate >= @0" and "DueDate < @0", and without a
                // known selector StartDate is used.
                if (dateSearchCtx.SearchStartDateOffset != null)
                {
                    // Built from a DateTime, so the offset follows its Kind: UTC gives a zero
                    // offset, local or unspecified gives the local offset.
                    var dateAsDTO = new DateTimeOffset(dateSearchCtx.SearchStartDateOffset.Value);
                    if (string.IsNullOrEmpty(GetFieldSelector(dateSearchCtx.DateFieldId)))
                    {
                        results = results.Where(c => c.StartDate >= dateAsDTO);
                    }
                    else
                    {
                        results = results.Where(GetFieldSelector(dateSearchCtx.DateFieldId) + " >= @0", dateAsDTO);
                    }
                }
                if (dateSearchCtx.SearchEndDateOffset != null)
                {
                    var dateAsDTO = new DateTimeOffset(dateSearchCtx.SearchEndDateOffset.Value);
                    if (string.IsNullOrEmpty(GetFieldSelector(dateSearchCtx.DateFieldId)))
                    {
                        results = results.Where(c => c.StartDate < dateAsDTO);
                    }
                    else
                    {
                        results = results.Where(GetFieldSelector(dateSearchCtx.DateFieldId) + " < @0", dateAsDTO);
                    }
                }
            }
            else if (searchContext is AdvancedSearchContext)
            {
                var advSearchCtx = (AdvancedSearchContext)searchContext;
                // No conditions means no filtering.
                if (advSearchCtx.SearchConditions is null || !advSearchCtx.SearchConditions.Any())
                    return results;
                // Each condition transforms the running query in turn; the cast throws if Evaluate
                // returns a query of another element type.
                results = advSearchCtx.SearchConditions.Aggregate(results, (current, cond) => (IQueryable<WorkOrder>)cond.Evaluate(current));
            }
            return results;


        }

        public Guid[] GetKeys(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null, int? index = null, int? count = null)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                // The keys come from the same search as Query and Count.
                var results = GetWorkOrders(context, predicates, parameters, searchContext)
                    .OrderBy(orderBy ?? "CreationDate DESC")
                    .Select(KeySelector).Cast<Guid>();
                // Paged the same way as Query, so the keys line up with the rows that Query
                // returns for the same arguments.
                if (index.HasValue)
                    results = results.Skip(() => index.Value);
                if (count.HasValue)
                    results = results.Take(() => count.Value);
                return results.ToArray();
            }
        }

        /// <summary>
        /// Counts the same filtered set as Query, ignoring order and paging; componentType is not
        /// consulted.
        /// </summary>
        public int Count(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                var results = GetWorkOrders(context, predicates, parameters, searchContext);
                return results.Count();
            }
        }

        public Dictionary<string, int> GroupCount(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters,
            SearchContext searchContext, FieldDefinition groupBy, string dateGroupBy = null)
        {
            using (var context = BRIRAVIK.Data.Database.getEntities())
            {
                IQueryable results = GetWorkOrders(context, predicates, parameters, searchContext);
                var groups = new Dictionary<string, int>();
                // Bucketing by period happens only when dateGroupBy is set and the field's type,
                // with any Nullable unwrapped, is DateTime or DateTimeOffset; everything else
                // groups in the database.
                if (!string.IsNullOrWhiteSpace(dateGroupBy) && 
                    (
                        (Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) == typeof(DateTime)
                        || (Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) == typeof(DateTimeOffset)
                    ))
                {
                    try
                    {
                        var dates = new List<DateTime>();
                        // Values are loaded into memory and round-tripped through strings;
                        // DateTime.Parse turns a DateTimeOffset string carrying an offset into
                        // local time.
                        foreach (var d in results.Select(GetFieldSelector(groupBy.Id, componentType), "it"))
                        {
                            // Null dates are skipped, so they appear in no bucket.
                            if (d != null) dates.Add(DateTime.Parse(d.ToString()));
                        }

                        switch (dateGroupBy)
                        {
                            case "Day":
                                dates = dates.Select(d => new DateTime(d.Year, d.Month, d.Day)).OrderBy(d => d).ToList();
                                break;
                            case "Week":
                                // Moves each date back to Monday: a Wednesday (3) shifts by -2
                                // days, while a Sunday (0) shifts by +1 to the following Monday.
                                dates = dates.Select(d => d.AddDays((((int)d.DayOfWeek) * -1) + 1)).OrderBy(d => d).ToList();
                                break;
                            case "Month":
                                dates = dates.Select(d => new DateTime(d.Year, d.Month, 1)).OrderBy(d => d).ToList();
                                break;
                            case "Year":
                                dates = dates.Select(d => new DateTime(d.Year, 1, 1)).OrderBy(d => d).ToList();
                                break;
                            // An unrecognised period leaves dates as they are, and the grouping
                            // below then buckets them by day.
                            default:
                                break;
                        }
                        // Grouping by Date drops the time of day; keys come out in
                        // first-appearance order, which the sort above makes chronological.
                        results = dates.AsQueryable().GroupBy(d => d.Date).Select("new (Key as myLabel, Count() as myCount)");
                    }
                    catch (Exception)
                    {
                        // If parsing or grouping fails, rows are grouped in the database by their
                        // raw field value, or all under the constant 1 when the field has no
                        // selector.
                        results = GetWorkOrders(context, predicates, parameters, searchContext)
                            .GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it").Select("new (Key as myLabel, Count() as myCount )");
                    }
                }
                else
                {
                    // Groups in the database by the field's selector; an id without a selector is
                    // passed on as null.
                    results = results.GroupBy(GetFieldSelector(groupBy.Id, componentType), "it").Select("new (Key as myLabel, Count() as myCount)");
                }
                foreach (var r in results)
                {
                    // Each row is an anonymous dynamic type, so its label and count are read by
                    // reflection.
                    var type = r.GetType();
                    string label;
                    // When dateGroupBy is set, labels holding a DateTime are shown as short
                    // dates. Any other label, as after the fallback above, uses its string form.
                    if (!string.IsNullOrWhiteSpace(dateGroupBy) && type.GetProperty("myLabel").GetValue(r) is DateTime)
                    {
                        DateTime? date = type.GetProperty("myLabel").GetValue(r) as DateTime?;
                        label = date?.ToString("d");
                    }
                    else
                        label = type.GetProperty("myLabel").GetValue(r)?.ToString();
                    int count = (int)type.GetProperty("myCount").GetValue(r);
                    // A null label is stored as an empty string; Add throws if two groups end up
                    // with the same label, such as a null key beside an empty-string key.
                    groups.Add(label ?? string.Empty, count);
                }
                return groups;
            }
        }

        /// <summary>
        /// Projects each row into its Id plus one numbered property per requested field that has a
        /// selector, then reads them back into view models.
        /// </summary>
        private List<QueryResultViewModel> GetQueryResults(string componentType, IQueryable whereClause, int startIndex, FieldDefinitionList resultFields, string searchText = null)
        {
            try
            {
                int numFields = 0;
                var selectClause = "new (" + KeySelector + " as Id ";
                // Fields without a selector are dropped, so requesting customer, an unknown id and
                // status gives "new (Id as Id ,Account.Name as Field0, Status as Field1)".
                var fields = resultFields.Where(f => GetFieldSelector(f.Id, componentType) != null).ToList();
                if (fields.Any())
                {
                    // The counter increments as Join enumerates, so Field numbers follow the order
                    // of the filtered list.
                    selectClause += $",{string.Join(", ", fields.Select(f => $"{GetFieldSelector(f.Id, componentType)} as Field{numFields++}"))}";
                }
                selectClause += ")";
                // Enumerating the results runs the query, which must happen while the caller's
                // database context is still open.
                var results = whereClause.Select(selectClause);
                var index = startIndex + 1;
                var lst = new List<QueryResultViewModel>();
                foreach (var r in results)
                {
                    var type = r.GetType();
                    var id = type.GetProperty("Id").GetValue(r) as Guid?;
                    var fieldList = new List<Field>();
                    for (int i = 0; i < fields.Count; i++)
                    {
                        var resValue = type.GetProperty($"Field{ i}").GetValue(r);
                        // Value, format and hidden flag come from the requested definition at the
                        // same position as its FieldN property.
                        fieldList.Add(new Field(fields[i].Id, resValue, fields[i].FormatString)
                        {
                            Hidden = fields[i].Hidden,
                            MatchesSearchCriteria = searchText != null && resValue != null && resValue.ToString().Contains(searchText)
                        });
                    }
                    lst.Add(new QueryResultViewModel(id, fieldList) { Index = index++ });
                }
                return lst;
            }
            catch (Exception ex)
            {
                // Writes the exception to debug output, then rethrows it with its stack trace
                // intact.
                System.Diagnostics.Debug.WriteLine(ex);
                throw;
            }
        }
    }
}
