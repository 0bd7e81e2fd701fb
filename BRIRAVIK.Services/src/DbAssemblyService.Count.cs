/*
 * Counts and groups assembly records, and builds result rows, by composing Dynamic LINQ queries
 * from string selectors and predicates. GetAssemblies builds the shared base query: it starts from
 * ParseSearch, narrows it by shop code, then applies each predicate string with named parameters.
 * Count and GroupCount each open an entity context, build on that query and finish enumerating it
 * before the context is disposed. GetQueryResults takes an already filtered query, projects the
 * key and every selectable field into generated properties, and reads them back by reflection.
 * GroupCount groups on a field selector and can bucket date fields by day, week, month or year in
 * memory.
 */
#pragma warning disable 1591 // Missing XML comments

using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;
using System.ServiceModel;
using ALRATRA.Logging;
using ALRATRA;
using Microsoft.CSharp.RuntimeBinder;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
// ReSharper disable AssignNullToNotNullAttribute
// ReSharper disable HeuristicUnreachableCode
// ReSharper disable PossibleInvalidOperationException
// ReSharper disable PossibleNullReferenceException
// ReSharper disable SwitchStatementMissingSomeCases

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        private List<QueryResultViewModel> GetQueryResults(string componentType, IQueryable whereClause, int startIndex, FieldDefinitionList resultFields, string searchText = null)
        {
            try
            {
                var results = new List<QueryResultViewModel>();

                var sw = Stopwatch.StartNew();


                var numFields = 0;
                // The projection is built as a Dynamic LINQ string: the key becomes Id and each
                // field becomes Field0, Field1 and so on, for example "new (key as Id, (selA) as
                // Field0, (selB) as Field1)".
                var selectorToRun = $"new ({KeySelector} as Id ";
                // Fields without a selector for this component type are dropped here, so position
                // i in this list always matches the generated property Field{i} read back below.
                var fields = resultFields?.Where(f => GetFieldSelector(f.Id, componentType) != null).ToList();
                if(fields != null && fields.Any())
                {
                    // numFields is incremented inside the lambda, and string.Join enumerates in
                    // list order, so the suffixes run 0 to Count-1 in the same order as fields.
                    selectorToRun += "," + string.Join(", ", fields.Select(f =>
                                   $"({GetFieldSelector(f.Id, componentType)}) as Field{numFields++}"));
                }

                selectorToRun += ")";

                Debug.WriteLine($"Creating select statement took {sw.ElapsedMilliseconds} ms");
                sw.Restart();


                // ToList runs the query once and materializes every row, so all later reads are in
                // memory.
                var newQuery = whereClause
                    .Select(selectorToRun)
                    .AsEnumerable()
                    .ToList();
                Debug.WriteLine($"Querying for all results took {sw.ElapsedMilliseconds} ms");

                sw.Restart();
                // Indexes are one-based from the caller's offset: with startIndex 20, the rows get
                // Index 21, 22, 23 and so on.
                var resultIndex = startIndex + 1;
                foreach (dynamic sqlResult in newQuery)
                {
                    // The projected type is generated at runtime, so Id is read by reflection; a
                    // key that is not a Guid yields null rather than throwing.
                    Guid? guid = sqlResult.GetType().GetProperty("Id").GetValue(sqlResult) as Guid?;
                    var assemblyResults = new List<Field>();
                    for (var i = 0; i < (fields?.Count ?? 0); i++)
                    {
                        var value = sqlResult.GetType().GetProperty($"Field{i}").GetValue(sqlResult);
                        // MatchesSearchCriteria uses string.Contains, which is case-sensitive, on
                        // the value's ToString; it is false when there is no search text or the
                        // value is null.
                        assemblyResults.Add(new Field(fields[i].Id, value, fields[i].FormatString)
                        {
                            Hidden = fields[i].Hidden,
                            MatchesSearchCriteria = searchText != null && value != null && value.ToString().Contains(searchText)
                        });
                    }

                    results.Add(new QueryResultViewModel(guid, assemblyResults)
                    {
                        Index = resultIndex++
                    });
                }
                Debug.WriteLine($"returning QueryResults took {sw.ElapsedMilliseconds} ms");
                return results;
            }
            catch (Exception ex)
            {
                Debug.WriteLine(ex);
                throw;
            }
        }


        public int Count(
            string componentType,
            List<QueryPredicate> predicates,
            List<QueryParameter> parameters,
            SearchContext searchContext)
        {
            // Uses the service's _shopCode field as the shop filter.
            return Count(_shopCode, componentType, predicates, parameters, searchContext);
        }

        public int Count(
            string aarShopCode,
            string componentType,
            List<QueryPredicate> predicates,
            List<QueryParameter> parameters,
            SearchContext searchContext)
        {
            using (var context = Database.getEntities())
            {
                // Count runs inside the using block because the query is bound to this context and
                // cannot run after it is disposed.
                var results = GetAssemblies(aarShopCode, componentType, context, predicates, parameters, searchContext);
                return results.Count();
            }
        }

        public Dictionary<string, int> GroupCount(
            string componentType,
            List<QueryPredicate> predicates,
            List<QueryParameter> parameters,
            SearchContext searchContext,
            FieldDefinition groupBy,
            string dateGroupBy = null)
        {
            return GroupCount(_shopCode, componentType, predicates, parameters, searchContext, groupBy, dateGroupBy);
        }

        public Dictionary<string, int> GroupCount(
            string aarShopCode,
            string componentType,
            List<QueryPredicate> predicates,
            List<QueryParameter> parameters,
            SearchContext searchContext,
            FieldDefinition groupBy,
            string dateGroupBy = null)
        {
            using (var context = Database.getEntities())
            {
                var result = new Dictionary<string, int>();

                // Grouping results are enumerated further down while still inside the using block,
                // for the same reason as in Count.
                var assemblies = GetAssemblies(aarShopCode, componentType, context, predicates, parameters, searchContext);

                dynamic grouped;
                // The date path is taken only when dateGroupBy has text and the field type, with
                // any Nullable wrapper removed, is DateTime or DateTimeOffset.
                if (!string.IsNullOrWhiteSpace(dateGroupBy) && ((Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) == typeof(DateTime)
                    || (Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) == typeof(DateTimeOffset)))
                {
                    // Formatting dates with ToString("d") inside the query cannot be translated to a store expression,
                    // so the date values are read into a List<DateTime> and grouped from the list contents.
                    try
                    {
                        var list = new List<DateTime>();
                        // The "1" fallback selector gives every row the same value; in the other
                        // branches it puts all rows into one group labelled "1".
                        foreach (var o in assemblies.Select(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it"))
                        {
                            // Null dates are skipped, so they are not counted in the date path. A
                            // value that DateTime.Parse cannot read throws, and control passes to
                            // the fallback grouping in the catch block.
                            if (o != null)
                                list.Add(DateTime.Parse(o.ToString()));
                        }

                        switch (dateGroupBy)
                        {
                            case "Day":
                                // this strips the time component
                                list = list.Select(d => new DateTime(d.Year, d.Month, d.Day)).OrderBy(d => d).ToList();
                                break;
                            // For a Wednesday, DayOfWeek is 3, so the date moves back 3 days and
                            // forward 1, landing on the Monday of that week; the time is kept here
                            // but removed by d.Date in the GroupBy below.
                            case "Week":
                                // This subtracts the day-of-week number and adds one day.
                                list = list.Select(d => d.AddDays((int)d.DayOfWeek * -1 + 1)).OrderBy(d => d).ToList();
                                break;
                            case "Month":
                                // strips the day number (which strips the time as well)
                                list = list.Select(d => new DateTime(d.Year, d.Month, 1)).OrderBy(d => d).ToList();
                                break;
                            case "Year":
                                list = list.Select(d => new DateTime(d.Year, 1, 1)).OrderBy(d => d).ToList();
                                break;
                        }

                        // An unrecognised dateGroupBy value leaves the list unchanged, so the
                        // values are grouped by calendar day through d.Date.
                        grouped = list.AsQueryable().GroupBy(d => d.Date)
                            .Select("new (Key as myLabel, Count() as myCount)");

                    }
                    catch (Exception)
                    {
                        // Falls back to grouping on the raw field values.
                        grouped = assemblies.GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it")
                            .Select("new (Key as myLabel, Count() as myCount)");

                    }
                }
                else
                {
                    grouped = assemblies.GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it")
                        .Select("new (Key as myLabel, Count() as myCount)");
                }

                foreach (dynamic g in grouped)
                {
                    var type = g.GetType();
                    // When dateGroupBy is set, DateTime labels are formatted as short dates. A label
                    // that is not a DateTime (for example a DateTimeOffset key from the fallback
                    // grouping, or a non-date field) uses its ToString value.
                    var label = !string.IsNullOrWhiteSpace(dateGroupBy) && type.GetProperty("myLabel").GetValue(g) is DateTime
                        ? (type.GetProperty("myLabel").GetValue(g) as DateTime?)?.ToString("d")
                        : type.GetProperty("myLabel").GetValue(g)?.ToString();
                    var count = (int)type.GetProperty("myCount").GetValue(g);
                    // Null labels become the empty string; Dictionary.Add throws if two groups
                    // produce the same label, for example a null key and an empty-string key.
                    result.Add(label ?? string.Empty, count);
                }

                return result;
            }
        }

        private IQueryable<Assembly> GetAssemblies(
            string aarShopCode,
            string componentType,
            LORRANIA6Entities context,
            List<QueryPredicate> predicates,
            List<QueryParameter> parameters,
            SearchContext searchContext)
        {
            var ret = ParseSearch(componentType, context, searchContext);

            // A null or whitespace shop code applies no shop filter.
            if (!string.IsNullOrWhiteSpace(aarShopCode))
            {
                ret = ret.Where(a => aarShopCode == null || a.Component.AARShopCode == aarShopCode);
            }
                
            // ToDictionary throws if two parameters share a name, and a null list gives an empty
            // dictionary.
            var paramDictionary = parameters?.ToDictionary(k => k.Name, v => v.Value) ?? new Dictionary<string, object>();

            // Each predicate adds a further Where, so the predicates are combined with AND; an
            // empty list returns the query unchanged, while a null list makes Aggregate throw.
            return predicates.Aggregate(ret, (current, predicate) => current.Where(predicate.Query, paramDictionary));
        }
    }
}
