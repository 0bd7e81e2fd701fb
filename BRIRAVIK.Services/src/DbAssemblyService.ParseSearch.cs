/*
 * Builds an untracked Entity Framework query over assemblies from a search context, choosing one
 * filter by the context's runtime type. The type checks run in a fixed order and the first match
 * decides the whole result. ID, WIP and serial searches treat input wrapped in double quotes as an
 * exact match and anything else as a substring match. Date, advanced, shipment and location
 * searches start from every assembly and narrow it, so a context with no criteria set returns all
 * rows, as does a null or unrecognised context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Data.Entity;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// Returns a deferred query, so nothing runs against the database until the caller
        /// enumerates it. componentType is read only by the date branch, where GetFieldSelector
        /// uses it.
        /// </summary>
        public IQueryable<Data.Assembly> ParseSearch(string componentType, LORRANIA6Entities context, SearchContext searchContext)
        {
            // Each as-cast yields null when searchContext is not of that type, and all of them
            // yield null when searchContext itself is null.
            var cidSearchContext = searchContext as CidSearchContext;
            var wipIdSearchContext = searchContext as WipIdSearchContext;
            var serialSearchContext = searchContext as SerialNumberSearchContext;
            var dateSearchContext = searchContext as DateSearchContext;
            var advancedSearchContext = searchContext as AdvancedSearchContext;
            var shipmentSearchContext = searchContext as ShipmentSearchContext;
            var locationSearchContext = searchContext as LocationSearchContext;
            if (cidSearchContext != null)
            {
                // A blank ID is treated as no filter and returns every assembly, not none.
                if (string.IsNullOrWhiteSpace(cidSearchContext.Cid)) return context.Assemblies.AsNoTracking().AsQueryable();
                // Quotes and asterisks are stripped from both ends, so *ABC* becomes ABC; the
                // quote test below still reads the untrimmed input.
                var Cid = cidSearchContext.Cid.Trim('"', '*');
                Guid guid;
                // Text that parses as a GUID is matched against ComponentID and never compared
                // with the CID column.
                if (Guid.TryParse(Cid, out guid))
                {
                    return context.Assemblies.Where(a => a.ComponentID == guid).AsNoTracking();
                }
                else if((cidSearchContext.Cid.StartsWith("\"")  && cidSearchContext.Cid.EndsWith("\"")) || Cid.Length == 14)
                {
                    // Exact match when the input was quoted or the trimmed value is 14 characters
                    // long; an unquoted 13-character value falls through to the substring search.
                    // The value is passed as the dynamic LINQ parameter @0 rather than spliced
                    // into the expression text.
                    return context.Assemblies.Where(@"Component.CID != null && Component.CID == @0", Cid).AsNoTracking();
                }
                else
                {
                    return context.Assemblies.Where(@"Component.CID != null && Component.CID.Contains(@0)", Cid).AsNoTracking();
                }
            }

            if (wipIdSearchContext != null)
            {
                if (string.IsNullOrWhiteSpace(wipIdSearchContext.WipId)) return context.Assemblies.AsNoTracking().AsQueryable();
                // Only quotes are trimmed here; unlike the CID branch, asterisks stay in the
                // search text.
                var Wip = wipIdSearchContext.WipId.Trim('"');
                if (wipIdSearchContext.WipId.StartsWith("\"") && wipIdSearchContext.WipId.EndsWith("\""))
                {
                    // An assembly matches through its own component, any mounted subcomponent, or,
                    // when IncludeDemounted is set, any demounted component. The flag is captured
                    // into the expression and evaluated inside the query.
                    return context.Assemblies.Where(s => s.Component.WipIds.Any(w => w.WipId == Wip) ||
                                                         s.AssemblySubcomponents.Any(x => x.Component.WipIds.Any(w => w.WipId == Wip)) ||
                                                         (wipIdSearchContext.IncludeDemounted && s.DemountDatas.Any(x => x.Component.WipIds.Any(w => w.WipId == Wip))))
                                                         .AsNoTracking();
                }
                else
                {
                    return context.Assemblies.Where(s => s.Component.WipIds.Any(w => w.WipId.Contains(Wip)) ||
                                                     s.AssemblySubcomponents.Any(x => x.Component.WipIds.Any(w => w.WipId.Contains(Wip))) ||
                                                     (wipIdSearchContext.IncludeDemounted && s.DemountDatas.Any(x => x.Component.WipIds.Any(w => w.WipId.Contains(Wip)))))
                                                     .AsNoTracking();
                }
            }

            if (serialSearchContext != null)
            {
                if (string.IsNullOrWhiteSpace(serialSearchContext.SerialNumber)) return context.Assemblies.AsNoTracking().AsQueryable();
                // Only the trimmed value is compared; the quote test reads the raw input.
                var Sn = serialSearchContext.SerialNumber.Trim('"');
                if (serialSearchContext.SerialNumber.StartsWith("\"") && serialSearchContext.SerialNumber.EndsWith("\""))
                {

                    // Seven queries are unioned, covering the own component, direct subcomponents,
                    // demounted components, and the subcomponents and demounted components of the
                    // assemblies those subcomponents and demounted components belong to. Each path
                    // requires the same component type, element ID and exact value. Union drops
                    // assemblies found by more than one path.
                    return context.Assemblies
                        .Where(c => c.Component.ComponentTypeName == serialSearchContext.ComponentType && c.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value == Sn))
                        .Union(context.Assemblies.Where(a => a.AssemblySubcomponents.Any(c => c.ComponentTypeName == serialSearchContext.ComponentType && c.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value == Sn))))
                        .Union(context.Assemblies.Where(a => a.AssemblySubcomponents.Any(c2 => c2.Component.Assembly.AssemblySubcomponents.Any(c => c.ComponentTypeName == serialSearchContext.ComponentType && c.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value == Sn)))))
                        .Union(context.Assemblies.Where(a => a.AssemblySubcomponents.Any(c2 => c2.Component.Assembly.DemountDatas.Any(c => c.Component.ComponentTypeName == serialSearchContext.ComponentType && c.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value == Sn)))))
                        .Union(context.Assemblies.Where(a => a.DemountDatas.Any(dm => dm.Component.ComponentTypeName == serialSearchContext.ComponentType && dm.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value == Sn))))
                        .Union(context.Assemblies.Where(a => a.DemountDatas.Any(c2 => c2.Component.Assembly.AssemblySubcomponents.Any(dm => dm.Component.ComponentTypeName == serialSearchContext.ComponentType && dm.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value == Sn)))))
                        .Union(context.Assemblies.Where(a => a.DemountDatas.Any(c2 => c2.Component.Assembly.DemountDatas.Any(dm => dm.Component.ComponentTypeName == serialSearchContext.ComponentType && dm.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value == Sn)))))
                        .AsNoTracking();
                }
                else
                {
                    // Same seven paths as the quoted case, but the element value only has to
                    // contain the search text.
                    return context.Assemblies
                        .Where(c => c.Component.ComponentTypeName == serialSearchContext.ComponentType && c.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value.Contains(Sn)))
                        .Union(context.Assemblies.Where(a => a.AssemblySubcomponents.Any(c => c.ComponentTypeName == serialSearchContext.ComponentType && c.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value.Contains(Sn)))))
                        .Union(context.Assemblies.Where(a => a.AssemblySubcomponents.Any(c2 => c2.Component.Assembly.AssemblySubcomponents.Any(c => c.ComponentTypeName == serialSearchContext.ComponentType && c.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value.Contains(Sn))))))
                        .Union(context.Assemblies.Where(a => a.AssemblySubcomponents.Any(c2 => c2.Component.Assembly.DemountDatas.Any(c => c.Component.ComponentTypeName == serialSearchContext.ComponentType && c.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value.Contains(Sn))))))
                        .Union(context.Assemblies.Where(a => a.DemountDatas.Any(dm => dm.Component.ComponentTypeName == serialSearchContext.ComponentType && dm.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value.Contains(Sn)))))
                        .Union(context.Assemblies.Where(a => a.DemountDatas.Any(c2 => c2.Component.Assembly.AssemblySubcomponents.Any(dm => dm.Component.ComponentTypeName == serialSearchContext.ComponentType && dm.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value.Contains(Sn))))))
                        .Union(context.Assemblies.Where(a => a.DemountDatas.Any(c2 => c2.Component.Assembly.DemountDatas.Any(dm => dm.Component.ComponentTypeName == serialSearchContext.ComponentType && dm.Component.ComponentElements.Any(ce => ce.ElementID == serialSearchContext.ElementId && ce.Value.Contains(Sn))))))
                        .AsNoTracking();
                }

            }

            if (dateSearchContext != null)
            {
                // Each bound that is set narrows this query in turn; with neither bound set, every
                // assembly is returned.
                IQueryable<Data.Assembly> q = context.Assemblies.AsNoTracking();

                if (dateSearchContext.SearchStartDateOffset != null)
                {
                    // The new DateTimeOffset takes its offset from the DateTime's Kind: zero for
                    // UTC and the local offset otherwise.
                    DateTimeOffset dateAsDTO = new DateTimeOffset(dateSearchContext.SearchStartDateOffset.GetValueOrDefault());
                    // With no date field named, the assembly's own Timestamp is filtered and rows
                    // without a timestamp are excluded.
                    if (string.IsNullOrEmpty(dateSearchContext.DateFieldId))
                    {
                        // The start bound is inclusive and the end bound exclusive, so midnight to
                        // midnight of the next day covers that day once.
                        q = q.Where(a => a.Timestamp != null && a.Timestamp.Value >= dateAsDTO);
                    }
                    else
                    {
                        // The date goes in as a named parameter. A null date compares false, so
                        // the selector needs no null check (which a non-nullable date can't take).
                        q = q.Where(GetFieldSelector(dateSearchContext.DateFieldId, componentType) + " >= @startDate", new Dictionary<string, object> { { "@startDate", dateAsDTO } });
                    }
                }

                if (dateSearchContext.SearchEndDateOffset != null)
                {
                    DateTimeOffset dateAsDTO = new DateTimeOffset(dateSearchContext.SearchEndDateOffset.GetValueOrDefault());
                    if (string.IsNullOrEmpty(dateSearchContext.DateFieldId))
                    {
                        // Same exclusive end bound on Timestamp, again skipping null timestamps.
                        q = q.Where(a => a.Timestamp != null && a.Timestamp.Value < dateAsDTO);
                    }
                    else
                    {
                        // Uses the same field selector as the start bound, so both bounds compare
                        // the same field.
                        q = q.Where(GetFieldSelector(dateSearchContext.DateFieldId, componentType) + " < @endDate", new Dictionary<string, object> { { "@endDate", dateAsDTO } });
                    }
                }

                return q;
            }

            if (advancedSearchContext != null)
            {
                IQueryable<Data.Assembly> q = context.Assemblies.AsNoTracking();

                if (advancedSearchContext.SearchConditions != null && advancedSearchContext.SearchConditions.Any())
                {
                    // Conditions are applied in list order, each Evaluate receiving the query
                    // produced by the one before. If an Evaluate result is not an IQueryable of
                    // assemblies, the cast throws InvalidCastException.
                    q = advancedSearchContext.SearchConditions.Aggregate(q, (current, cond) => (IQueryable<Data.Assembly>)cond.Evaluate(current));
                }

                return q.AsNoTracking();
            }

            if (shipmentSearchContext != null)
            {
                IQueryable<Data.Assembly> q = context.Assemblies.AsNoTracking();

                // An empty load number leaves the query unfiltered, and the direction is then
                // ignored.
                if (!string.IsNullOrEmpty(shipmentSearchContext.LoadNumber))
                {
                    // The double cast maps the direction by its numeric value into
                    // ShipmentDirection.
                    var direction = (ShipmentDirection)(short)shipmentSearchContext.Direction;
                    // Both direction and load number must match on the same shipment detail of the
                    // assembly's own component; subcomponents are not searched.
                    q = q.Where(s => s.Component.ShipmentDetails.Any(x => x.Shipment.Direction == direction && x.Shipment.LoadNumber == shipmentSearchContext.LoadNumber));
                }

                return q;
            }

            if (locationSearchContext != null)
            {
                IQueryable<Data.Assembly> q = context.Assemblies.AsNoTracking();

                // A null location ID means no location filter.
                if (locationSearchContext.Id != null)
                {
                    // Only location records whose TimeOut is still null count, so a component that
                    // has left the location no longer matches.
                    q = q.Where(c => c.Component.ComponentLocations.Any(cl => cl.LocationId == locationSearchContext.Id && cl.TimeOut == null));
                }

                return q;
            }
            // Reached for a null context or any type not tested above, returning every assembly.
            return context.Assemblies.AsNoTracking();
        }
    }
}
