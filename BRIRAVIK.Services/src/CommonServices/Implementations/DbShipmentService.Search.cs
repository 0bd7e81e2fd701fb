/*
 * Searches the shipments of one shop and counts or groups them. Each public entry point opens its
 * own context through Database.getEntities and builds its query through the GetShipments chain:
 * first the shop filter, then the caller's dynamic LINQ predicate strings with named parameters,
 * then ParseSearch for the search context. It then pages, projects, counts or groups that query
 * inside the same using block. GetQueryResults builds a dynamic "new (...)" projection and reads
 * the anonymous properties back by reflection, so selector order and FieldN positions must stay in
 * step. The file also deletes business rules and replaces the accounts linked to a rule.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Services.Interfaces;
using System.Reflection;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services.CommonServices.Implementations
{
    public partial class DbShipmentService : IShipmentService, ISearchService
    {
        #region Fields
        #endregion

        #region ISearchService

        public List<QueryResultViewModel> Query(String shopCode, String componentType, List<QueryPredicate> predicates,
                                                List<QueryParameter> parameters, SearchContext context, FieldDefinitionList selectedFieldDefinitions,
                                                String orderBy = null, Int32? index = null, Int32? count = null)
        {
            // A lifted comparison with a null count is false, so a null count passes on and means
            // no limit. A count of 0 returns an empty list without opening a context.
            if (count <= 0)
            {
                return new List<QueryResultViewModel>();
            }

            // The context lives only for this block, so GetQueryResults has to enumerate the query
            // before it ends, which it does by building a list.
            using (var db = Database.getEntities())
            {
                // orderBy is a dynamic LINQ string over Shipment members. When it is null, the
                // newest creation date comes first.
                var query = GetShipments(predicates, parameters, context, db, shopCode).OrderBy(orderBy ?? "CreationDate DESC");

                if (index.HasValue)
                {
                    // Skip and Take are given lambdas rather than plain numbers, so Entity
                    // Framework sends index and count as query parameters instead of constants.
                    query = query.Skip(() => index.Value);
                }

                if (count.HasValue && count > 0)
                {
                    query = query.Take(() => count.Value);
                }

                // Repeats the shop filter that GetShipments already applies, placed after paging
                // in the expression.
                query = query.Where(r => r.AarShopCode == shopCode);

                // Row numbers continue from the page start: index 20 numbers the first row 21, and
                // no index numbers it 1.
                return GetQueryResults(componentType, query, index ?? 0, selectedFieldDefinitions);
            }
        }

        public List<QueryResultViewModel> Query(String componentType, List<QueryPredicate> predicates,
            List<QueryParameter> parameters, SearchContext context, FieldDefinitionList selectedFieldDefinitions,
            String orderBy = null, Int32? index = null, Int32? count = null)
        {
            // Same search, with the shop code held by this instance.
            return Query(this._shopCode, componentType, predicates, parameters, context, selectedFieldDefinitions, orderBy, index, count);
        }

        private IQueryable<Shipment> GetShipments(LORRANIA6Entities db, String shopCode)
        {
            // Every search path starts from this query, so no result can leave the given shop.
            return db.Shipments.Where(r => r.AarShopCode == shopCode);
        }

        private IQueryable<Shipment> GetShipments(IEnumerable<QueryPredicate> predicates, List<QueryParameter> parameters, LORRANIA6Entities db, String shopCode)
        {
            try
            {
                var query = GetShipments(db, shopCode);

                // A null parameter list becomes an empty dictionary. Duplicate names make
                // ToDictionary throw, which the catch below turns into a null query.
                Dictionary<string, object> paramDictionary = parameters?.ToDictionary(k => k.Name, v => v.Value) ?? new Dictionary<string, object>();

                // Each predicate's Query text is parsed at this point and chained with Where, so
                // all predicates must hold. The texts refer to parameters by their dictionary
                // names.
                return predicates.Aggregate(query, (current, predicate) => current.Where(predicate.Query, paramDictionary));
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return null;
            }
        }

        private IQueryable<Shipment> GetShipments(IEnumerable<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, LORRANIA6Entities db, String shopCode)
        {
            // Caller predicates are applied first and the search context narrows their result.
            var query = ParseSearch(GetShipments(predicates, parameters, db, shopCode), searchContext);
            return query;
        }

        private IQueryable<Shipment> ParseSearch(IQueryable<Shipment> shipment, SearchContext searchContext)
        {
            var query = shipment;

            // Exactly one filter is chosen, by the runtime type of the context. A null or unknown
            // context leaves the query unchanged.
            if (searchContext is TextSearchContext)
            {
                TextSearchContext textSearchContext = (TextSearchContext)searchContext;
                // Blank search text adds no filter at all.
                if (String.IsNullOrWhiteSpace(textSearchContext.SearchText))
                    return query;
                // Matches the text anywhere in the load number or in the account name, and either
                // match is enough.
                query = query.Where(s => s.LoadNumber.Contains(textSearchContext.SearchText) || s.Account.Name.Contains(textSearchContext.SearchText));
            }
            else if (searchContext is Search.CustomerSearchContext customerContext)
            {
                // A customer search keeps only shipments whose AccountId equals the selected
                // customer's Id.
                query = query.Where(c => c.AccountId == customerContext.SearchCustomer.Id);
            }
            else if (searchContext is DateSearchContext)
            {
                DateSearchContext dateContext = (DateSearchContext)searchContext;
                if (dateContext.SearchStartDateOffset.HasValue)
                {
                    // The start bound is inclusive and the end bound below is exclusive, so a
                    // start on the 1st and an end on the 8th cover seven whole days.
                    DateTimeOffset dateAsDTO = new DateTimeOffset(dateContext.SearchStartDateOffset.Value);
                    // Without a selector for DateFieldId the bound applies to CreationDate.
                    // Otherwise the selector text becomes a dynamic LINQ comparison with the date
                    // passed as @0.
                    if (String.IsNullOrEmpty(GetFieldSelector(dateContext.DateFieldId)))
                    {
                        query = query.Where(c => c.CreationDate >= dateAsDTO);
                    }
                    else
                    {
                        query = query.Where(GetFieldSelector(dateContext.DateFieldId) + " >= @0", dateAsDTO);
                    }
                }

                if (dateContext.SearchEndDateOffset.HasValue)
                {
                    DateTimeOffset dateAsDTO = new DateTimeOffset(dateContext.SearchEndDateOffset.Value);
                    if (String.IsNullOrEmpty(GetFieldSelector(dateContext.DateFieldId)))
                    {
                        query = query.Where(c => c.CreationDate < dateAsDTO);
                    }
                    else
                    {
                        query = query.Where(GetFieldSelector(dateContext.DateFieldId) + " < @0", dateAsDTO);
                    }
                }
            }
            else if (searchContext is AdvancedSearchContext)
            {
                AdvancedSearchContext advancedSearchContext = (AdvancedSearchContext)searchContext;

                if (advancedSearchContext.SearchConditions != null && advancedSearchContext.SearchConditions.Any())
                {
                    // Each condition receives the query built so far. Its Evaluate result is cast
                    // back to IQueryable<Shipment>, so it must still be a Shipment query.
                    // Conditions apply in list order.
                    query = advancedSearchContext.SearchConditions.Aggregate(query, (current, cond) => (IQueryable<Shipment>)cond.Evaluate(current));
                }
            }

            return query;
        }

        private Object[] ParsePredicate(ref String predicate)
        {
            List<Object> parameters = new List<Object>();
            Regex r = new Regex(@"(?<key>@Today|@ThisWeek|@ThisMonth|@ThisYear)(?:(?<operator>\s*[\+-]\s*)(?<value>\d+))?");
            if (predicate != null && r.IsMatch(predicate))
            {
                foreach (Match m in r.Matches(predicate))
                {
                    String key = m.Groups["key"].Value.Trim();
                    String op = m.Groups["operator"].Value.Trim();
                    String value = m.Groups["value"].Value.Trim();

                    DateTime date = DateTime.MaxValue;
                    switch (key)
                    {
                        case "@Today":
                            date = DateTime.Today;
                            break;
                        case "@ThisWeek":
                            // DayOfWeek counts Sunday as 0, so the week starts on Sunday: on a
                            // Wednesday (3) this moves back three days.
                            date = DateTime.Today.AddDays(-1 * ((int)DateTime.Today.DayOfWeek));
                            break;
                        case "@ThisMonth":
                            // On day 15 this subtracts 14 days, giving the first of the month.
                            date = DateTime.Today.AddDays(-1 * (DateTime.Today.Day - 1));
                            break;
                        case "@ThisYear":
                            date = DateTime.Today.AddDays(-1 * (DateTime.Today.DayOfYear - 1));
                            break;
                    }

                    // The operator group can include spaces, so the trimmed text is compared. "-"
                    // subtracts the days and anything else adds them, so "@ThisMonth + 2" is the
                    // third of the month.
                    if (!String.IsNullOrEmpty(op) && !String.IsNullOrEmpty(value))
                    {
                        Int32 val = Convert.ToInt32(value);
                        date = date.AddDays(op == "-" ? -1 * val : val);
                    }

                    // The token is escaped so it matches literally, and only its first occurrence
                    // is replaced, so repeated tokens each get their own index. Numbering uses the
                    // count before the Add, so the first token becomes @0.
                    Regex paramRegex = new Regex(Regex.Escape(m.Value));
                    predicate = paramRegex.Replace(predicate, String.Format("@{0}", parameters.Count), 1);
                    parameters.Add(new DateTimeOffset(date));
                }
            }

            return parameters.ToArray();
        }

        private List<QueryResultViewModel> GetQueryResults(string componentType, IQueryable whereClause, int startIndex,
                                                           FieldDefinitionList resultFields, String searchText = null)

        {
            try
            {
                int numFields = 0;
                // Produces text such as "new (key as Id, a as Field0, b as Field1)". The Id entry
                // always comes first.
                string selections = $"new ({KeySelector} as Id ";
                // Fields with no selector for this componentType are dropped, so FieldN follows
                // the position in selectFields, not in resultFields.
                List<FieldDefinition> selectFields = resultFields.Where(f => GetFieldSelector(f.Id, componentType) != null).ToList();
                if (selectFields.Any())
                {
                    // Join enumerates the Select once, in order, so numFields++ yields 0, 1, 2 to
                    // match the selectFields indexes read back below.
                    selections += "," + String.Join(", ", selectFields.Select(f => String.Format("{0} as Field{1}", GetFieldSelector(f.Id, componentType), numFields++)));
                }

                selections += ")";

                var res = whereClause.Select(selections);
                var idx = startIndex + 1;
                var returnVal = new List<QueryResultViewModel>();

                // Enumerating here runs the query against the database.
                foreach (var r in res)
                {
                    var type = r.GetType();
                    // The key is read with "as Guid?", so a key of another type yields null rather
                    // than an exception.
                    var key = type.GetProperty("Id").GetValue(r) as Guid?;
                    var fields = new List<Field>();
                    for (var i = 0; i < selectFields.Count; i++)
                    {
                        var val = type.GetProperty(String.Format("Field{0}", i)).GetValue(r);

                        fields.Add(new Field(selectFields[i].Id, val, selectFields[i].FormatString)
                        {
                            Hidden = selectFields[i].Hidden,
                            MatchesSearchCriteria = searchText != null && val != null && val.ToString().Contains(searchText)
                        });
                    }

                    returnVal.Add(new QueryResultViewModel(key, fields) { Index = idx++ });
                }

                return returnVal;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                // The exception is written to the console and then rethrown, keeping its stack
                // trace.
                throw;
            }

        }

        public Guid[] GetKeys(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null, int? index = null, int? count = null)
        {
            if (count <= 0)
            {
                return new Guid[0];
            }

            using (var db = Database.getEntities())
            {
                // Applies the same filters as Query but always orders newest first.
                var query = GetShipments(predicates, parameters, searchContext, db, this._shopCode).OrderBy("CreationDate DESC").AsQueryable();

                if (index.HasValue)
                {
                    query = query.Skip(() => index.Value);
                }

                if (count.HasValue)
                {
                    query = query.Take(() => count.Value);
                }

                // Cast<Guid> runs when ToArray enumerates, and a null or non-Guid key then throws.
                IQueryable keys = query.Select(KeySelector);
                return Enumerable.Cast<Guid>(keys).ToArray();
            }
        }

        public int Count(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
        {
            using (var db = Database.getEntities())
            {
                // The filtered set is counted in the database, without paging.
                return GetShipments(predicates, parameters, searchContext, db, this._shopCode).Count();
            }
        }

        public Dictionary<string, int> GroupCount(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext,
                                                  FieldDefinition groupBy, string dateGroupBy = null)
        {
            using (var db = Database.getEntities())
            {
                IQueryable query = GetShipments(predicates, parameters, searchContext, db, this._shopCode);
                var retVal = new Dictionary<string, int>();

                // Grouping by period is used only when dateGroupBy is set and the field type,
                // unwrapped from Nullable, is DateTime or DateTimeOffset. Every other case groups
                // on the raw field value.
                if (String.IsNullOrWhiteSpace(dateGroupBy)
                        || (((Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) != typeof(DateTime) &&
                            (Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) != typeof(DateTimeOffset))))
                {
                    // Grouping runs in the database, and each group key becomes a label.
                    query = query.GroupBy(GetFieldSelector(groupBy.Id), "it").Select("new (Key as myLabel, Count() as myCount)");
                }
                else
                {
                    try
                    {
                        List<DateTime> dates = new List<DateTime>();

                        // The date path loads every value of the field into memory and rebuilds a
                        // DateTime from its string form. Null values are skipped and are not
                        // counted.
                        foreach (var item in query.Select(GetFieldSelector(groupBy.Id), "it"))
                        {
                            if (item != null)
                                dates.Add(DateTime.Parse(item.ToString()));
                        }
                        switch (dateGroupBy)
                        {
                            case "Day":
                                // group the dates to each day
                                dates = dates.Select(d => new DateTime(d.Year, d.Month, d.Day)).OrderBy(d => d).ToList();

                                break;
                            case "Week":
                                // set the dates to the Monday of each week
                                dates = dates.Select(d => d.AddDays((((int)d.DayOfWeek) * -1) + 1)).OrderBy(d => d).ToList();

                                break;
                            case "Month":
                                // set the dates to the first of each month
                                dates = dates.Select(d => new DateTime(d.Year, d.Month, 1)).OrderBy(d => d).ToList();

                                break;
                            case "Year":
                                // set the dates to January 1 of each year
                                dates = dates.Select(d => new DateTime(d.Year, 1, 1)).OrderBy(d => d).ToList();
                                break;

                            // Any other period leaves the dates unchanged, and the grouping below
                            // then counts per calendar day.
                            default:
                                break;
                        }

                        // Grouping by d.Date drops the time part, so dates that still carry a time
                        // fall into day buckets. The projection uses the same myLabel and myCount
                        // names as the database path, so the loop below reads both shapes.
                        query = dates.AsQueryable().GroupBy(d => d.Date).Select("new (Key as myLabel, Count() as myCount)");
                    }
                    catch (Exception)
                    {
                        // Any failure in the date path, such as a string DateTime.Parse rejects,
                        // falls back to plain grouping on the raw field.
                        query = GetShipments(predicates, parameters, searchContext, db, this._shopCode).GroupBy(GetFieldSelector(groupBy.Id), "it").Select("new (Key as myLabel, Count() as myCount)");
                    }
                }

                foreach (var item in query)
                {
                    var type = item.GetType();
                    // When a period was requested, DateTime labels become short date strings; any
                    // other label uses its string form.
                    String key = !String.IsNullOrWhiteSpace(dateGroupBy) && type.GetProperty("myLabel").GetValue(item) is DateTime ? (type.GetProperty("myLabel").GetValue(item) as DateTime?) != null ? (type.GetProperty("myLabel").GetValue(item) as DateTime?).GetValueOrDefault().ToString("d") : null : (type.GetProperty("myLabel").GetValue(item))?.ToString();
                    // The database Count() and the in-memory Count() both give an int, so the
                    // unbox holds.
                    int count = (int)type.GetProperty("myCount").GetValue(item);

                    // A null label is stored under the empty string. Two labels that end up as the
                    // same string make Add throw ArgumentException.
                    retVal.Add(key ?? string.Empty, count);
                }

                return retVal;
            }
        }


        #endregion

        public void RemoveBusinessRules(ShipmentBusinessRule ruleViewModel)
        {
            using (var db = Database.getEntities())
            {
                // An unknown rule id returns without saving anything.
                var rule = db.ShipmentTypeBusinessRules.FirstOrDefault(b => b.Id == ruleViewModel.Id);
                if (rule == null) return;
                try
                {
                    // Linked account rows are queued for deletion before the rule itself, and one
                    // SaveChanges below commits both. If reading that table raises
                    // EntityCommandExecutionException, the event is logged and the rule is still
                    // removed.
                    if (rule.ShipmentTypeBusinessRules_Accounts.Any())
                    {
                        db.ShipmentTypeBusinessRules_Accounts.RemoveRange(rule.ShipmentTypeBusinessRules_Accounts);
                    }
                }
                catch (EntityCommandExecutionException)
                {
                    ALRATRA.Logging.Logger.LogInfo("Table ShipmentTypeBusinessRules_Accounts does not exist.");
                }

                db.ShipmentTypeBusinessRules.Remove(rule);
                db.SaveChanges();
            }
        }

        public bool HasBusinessRulesAccountsTable()
        {
            try
            {
                using (var db = Database.getEntities())
                {
                    // Reading one row is a probe: the result is true whenever the query runs, even
                    // on an empty table. Only EntityCommandExecutionException yields false, and
                    // other exceptions propagate.
                    var table = db.ShipmentTypeBusinessRules_Accounts.FirstOrDefault();
                    return true;
                }
            }
            catch (EntityCommandExecutionException)
            {
                ALRATRA.Logging.Logger.LogInfo("ShipmentTypeBusinessRules_Accounts table does not exist.");
                return false;
            }
        }

        public void SaveRuleAccounts(ShipmentBusinessRule ruleViewModel)
        {
            using (var db = Database.getEntities())
            {
                // Existing links for the rule are deleted and committed first, so they stay
                // deleted even if adding the new links fails later.
                db.ShipmentTypeBusinessRules_Accounts.RemoveRange(db.ShipmentTypeBusinessRules_Accounts.Where(s => s.ShipmentTypeBusinessRuleId == ruleViewModel.Id));
                db.SaveChanges();

                if (ruleViewModel?.RequireAccounts?.Any() == true)
                {
                    // One row is added per id in RequireAccounts. A rule without an Id links them
                    // to rule id 0 through GetValueOrDefault.
                    db.ShipmentTypeBusinessRules_Accounts.AddRange(
                        ruleViewModel.RequireAccounts.Select(s => new ShipmentTypeBusinessRules_Accounts()
                        {
                            AccountId = s,
                            ShipmentTypeBusinessRuleId = ruleViewModel.Id.GetValueOrDefault()
                        })
                    );
                }
                // Commits the new links. When RequireAccounts is null or empty, nothing is pending
                // and the rule is left with no accounts.
                db.SaveChanges();
            }
        }
    }
}
