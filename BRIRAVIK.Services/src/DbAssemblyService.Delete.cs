/*
 * Deletes an assembly with its dependent records and optional subcomponents, syncs child element
 * rows from view models, and runs paged dynamic queries over assemblies. Delete stages its
 * removals on one context, saves once, and then recursively deletes subcomponents that are
 * themselves assemblies inside the same ambient transaction. The two Update helpers add, change or
 * drop element rows on entities the caller has already loaded, and never save. Find and
 * GetQueryResults both filter through GetQueryable, merge the conditions' parameters into one
 * dictionary for dynamic ordering, and then page with Skip and Take.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using System.Linq.Expressions;
using BRIRAVIK.Data;
using System.Linq.Dynamic.Core;
using RENBEVIA.Reports;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// Removes an assembly, every record linked to it and, when asked, its subcomponents. All
        /// removals are staged on one context and saved together at the end; sub-assemblies are
        /// deleted after that save in the same transaction, so a throw leaves the database unchanged.
        /// </summary>
        public void Delete(ViewModels.AssemblyViewModel assembly, bool deleteSubcomponents)
        {
            // A null view model or a null Id ends the call before any transaction or context is
            // opened.
            if (assembly?.Id == null) return;

            // A new scope with default options joins an ambient transaction if one exists. That is
            // how the recursive calls below join the outer delete's transaction.
            using (var scope = new System.Transactions.TransactionScope())
            using (var context = Database.getEntities())
            {
                // The assembly row shares its key with its component, so the view model's Id is
                // matched against ComponentID.
                var dbAssembly = context.Assemblies.FirstOrDefault(a => a.ComponentID == assembly.Id);

                // Returning here disposes the scope without Complete, but nothing has been written
                // at this point.
                if (dbAssembly == null) return;
                var subAssembliesToDelete = new List<ViewModels.AssemblyViewModel>();

                context.MountDatas.RemoveRange(context.MountDatas.Where(dm => dm.ComponentID == dbAssembly.ComponentID));
                // Reviewer and chart rows have no ComponentID of their own. They are reached
                // through their MountData's ComponentID.
                context.MountDataReviewers.RemoveRange(
                    context.MountDataReviewers.Where(md => md.MountData.ComponentID == dbAssembly.ComponentID));
                context.MountChartDatas.RemoveRange(
                    context.MountChartDatas.Where(md => md.MountData.ComponentID == dbAssembly.ComponentID));
                context.DemountDatas.RemoveRange(context.DemountDatas.Where(dm => dm.ComponentID == dbAssembly.ComponentID));
                var subcomponents = context.AssemblySubcomponents.Where(s => s.ComponentID == dbAssembly.ComponentID);
                context.AssemblySubcomponents.RemoveRange(subcomponents);
                context.ComponentElements.RemoveRange(dbAssembly.Component.ComponentElements);
                context.ComponentWipIds.RemoveRange(dbAssembly.Component.WipIds);
                context.ComponentRecalls.RemoveRange(dbAssembly.Component.ComponentRecalls);
                context.ComponentNotes.RemoveRange(dbAssembly.Component.Notes);
                context.ComponentScraps.RemoveRange(dbAssembly.Component.Scrap);

                // ToList takes a snapshot, so removing queue entries inside the loop does not
                // change the sequence being enumerated.
                foreach (var q in dbAssembly.Component.ComponentQueues.ToList())
                {
                    // Each queue entry is a node in a doubly linked list for its QueueId. Prev and
                    // next are looked up in the same queue only.
                    var prev = context.ComponentQueues.FirstOrDefault(cq => cq.ComponentId == q.PreviousComponentId && cq.QueueId == q.QueueId);
                    var next = context.ComponentQueues.FirstOrDefault(cq => cq.ComponentId == q.NextComponentId && cq.QueueId == q.QueueId);

                    //Remove this from the queue
                    if (prev != null)
                    {
                        // Example: with A <-> B <-> C, removing B sets A.Next to C and C.Previous
                        // to A. If B is the head, prev is null and C.Previous becomes null.
                        prev.NextComponentId = next?.ComponentId;
                    }

                    if (next != null)
                    {
                        next.PreviousComponentId = prev?.ComponentId;
                    }

                    context.ComponentQueues.Remove(q);
                }

                context.ShipmentDetails.RemoveRange(dbAssembly.Component.ShipmentDetails);
                context.WorkOrderDetails.RemoveRange(dbAssembly.WorkOrderDetails);
                if (dbAssembly.Component.ComponentInventory!= null ) context.ComponentInventories.Remove(dbAssembly.Component.ComponentInventory); 
                context.DemountDatas.RemoveRange(dbAssembly.DemountDatas);
                context.MountDataReviewers.RemoveRange(dbAssembly.MountDatas.SelectMany(md => md.ReviewedBy));
                context.MountChartDatas.RemoveRange(dbAssembly.MountDatas.Where(md => md.Chart != null).Select(md => md.Chart));
                context.MountDatas.RemoveRange(dbAssembly.MountDatas);
                context.AssemblySnapshot_Components.RemoveRange(dbAssembly.Snapshots.SelectMany(s => s.Subcomponents));
                context.AssemblySnapshots.RemoveRange(dbAssembly.Snapshots);
                context.AssemblySnapshot_Components.RemoveRange(dbAssembly.Component.AssemblySnapshot_Components);

                var compInspections = context.ComponentInspections.Where(ci => ci.ComponentID == dbAssembly.ComponentID);
                context.ComponentInspectionElements.RemoveRange(compInspections.SelectMany(ci => ci.ComponentInspectionElements));
                context.ComponentInspections.RemoveRange(compInspections);
                context.AssemblyInspectionSubInspections.RemoveRange(dbAssembly.AssemblyInspections.SelectMany(si => si.AssemblyInspectionSubInspections));
                context.AssemblyInspections.RemoveRange(dbAssembly.AssemblyInspections);
                context.ComponentLocations.RemoveRange(dbAssembly.Component.ComponentLocations);
                context.ShipmentDetails.RemoveRange(dbAssembly.Component.ShipmentDetails);

                if (deleteSubcomponents)
                {
                    // A subcomponent blocks the delete if it has subcomponent rows, mount data or
                    // demount data under a different assembly, or an inspection used by another
                    // assembly's inspection. The check runs before anything is saved.
                    if (dbAssembly.AssemblySubcomponents.Any(s =>
                                s.Component.AssemblySubcomponents.Any(x => x.AssemblyID != dbAssembly.ComponentID) ||
                                s.Component.MountDatas.Any(x => x.AssemblyID != dbAssembly.ComponentID) ||
                                s.Component.ComponentInspections.Any(x => x.AssemblyInspectionSubInspections.Any(si => si.AssemblyInspection.AssemblyId != dbAssembly.ComponentID)) ||
                                s.Component.DemountDatas.Any(x => x.AssemblyID != dbAssembly.ComponentID)
                        ))
                    {
                        throw new Exception("One or more subcomponents is linked to another assembly and cannot be deleted.");
                    }
                    // ToList snapshots the link rows, because the removals staged in the loop and
                    // at the link-row removal below touch this same collection.
                    foreach (var subAssembly in dbAssembly.AssemblySubcomponents.ToList())
                    {
                        // A subcomponent that is itself an assembly is deleted recursively. That
                        // call is made after this outer delete saves, inside the same
                        // transaction, so the shared link row is removed only once.
                        var subcomponent = Find(subAssembly.ComponentID);

                        // A non-null result means the subcomponent is an assembly and is queued
                        // for deletion after the save. Otherwise the plain component and its
                        // dependent rows are removed here on this context.
                        if (subcomponent != null)
                        {
                            subAssembliesToDelete.Add(subcomponent);
                        }
                        else
                        {
                            // Inspection elements are staged before their inspections, mirroring
                            // the order used for the parent assembly.
                            context.ComponentInspectionElements.RemoveRange(subAssembly.Component.ComponentInspections.SelectMany(i => i.ComponentInspectionElements));
                            context.ComponentInspections.RemoveRange(subAssembly.Component.ComponentInspections);
                            context.ComponentElements.RemoveRange(subAssembly.Component.ComponentElements);
                            context.ComponentWipIds.RemoveRange(subAssembly.Component.WipIds);
                            context.ComponentRecalls.RemoveRange(subAssembly.Component.ComponentRecalls);
                            context.ComponentNotes.RemoveRange(subAssembly.Component.Notes);
                            context.ComponentScraps.RemoveRange(subAssembly.Component.Scrap);
                            context.ShipmentDetails.RemoveRange(subAssembly.Component.ShipmentDetails);
                            context.ComponentLocations.RemoveRange(subAssembly.Component.ComponentLocations);
                            context.ShipmentDetails.RemoveRange(subAssembly.Component.ShipmentDetails);
                            if (subAssembly.Component.ComponentInventory != null) context.ComponentInventories.Remove(subAssembly.Component.ComponentInventory);

                            // Same unlinking as for the parent: each neighbour in the same queue
                            // is pointed past the removed entry.
                            foreach (var q in subAssembly.Component.ComponentQueues.ToList())
                            {
                                var prev = context.ComponentQueues.FirstOrDefault(cq => cq.ComponentId == q.PreviousComponentId && cq.QueueId == q.QueueId);
                                var next = context.ComponentQueues.FirstOrDefault(cq => cq.ComponentId == q.NextComponentId && cq.QueueId == q.QueueId);

                                //Remove this from the queue
                                if (prev != null)
                                {
                                    prev.NextComponentId = next?.ComponentId;
                                }

                                if (next != null)
                                {
                                    next.PreviousComponentId = prev?.ComponentId;
                                }

                                context.ComponentQueues.Remove(q);
                            }

                            // Any exception from staging the registration removal is swallowed,
                            // and deletion of the component continues.
                            try
                            {
                                if (subAssembly.Component.ComponentRegistration != null)
                                {
                                    context.ComponentRegistrations.Remove(subAssembly.Component.ComponentRegistration);
                                }
                            }
                            catch { }

                            context.Components.Remove(subAssembly.Component);
                        }
                    }
                }

                // Link rows between this assembly and its subcomponents are removed whether or not
                // deleteSubcomponents is set. Without it, the subcomponents themselves survive,
                // detached from the assembly.
                context.AssemblySubcomponents.RemoveRange(dbAssembly.AssemblySubcomponents);

                try
                {
                    if (dbAssembly.Registration != null)
                    {
                        context.Registrations.Remove(dbAssembly.Registration);
                    }
                }
                catch { }

                try
                {
                    if (dbAssembly.Component.ComponentRegistration != null)
                    {
                        context.ComponentRegistrations.Remove(dbAssembly.Component.ComponentRegistration);
                    }
                }
                catch { }

                // The component and the assembly row are staged last, and all staged removals go
                // to the database in this single save.
                context.Components.Remove(dbAssembly.Component);
                context.Assemblies.Remove(dbAssembly);
                // The current user's username is passed along with the save.
                context.SaveChanges(BRIRAVIK.Security.CurrentUser.Username);
                foreach (var pending in subAssembliesToDelete)
                {
                    // Each recursive call opens its own context but joins this transaction. It
                    // passes true, so nested subcomponents are deleted too, and it performs its
                    // own linked-assembly check.
                    Delete(pending, true);
                }
                // Completing an inner scope that joined the ambient transaction does not commit
                // it. The commit happens only here, after every recursive delete has returned
                // without throwing.
                scope.Complete();
            }
        }

        /// <summary>
        /// Syncs a component's element rows with the view model, keyed by ElementID. A non-empty
        /// value updates the matching row or adds one stamped with the component's AARShopCode. An
        /// empty or null value removes the matching row.
        /// </summary>
        private void UpdateComponentElements(Component component, ViewModels.ComponentViewModel componentVm)
        {
            // A null Elements list leaves the component's elements untouched, whereas an empty
            // value on an entry deletes that entry's row.
            if (componentVm.Elements == null) return;
            foreach (var elem in componentVm.Elements)
            {
                if (!string.IsNullOrEmpty(elem.Value))
                {
                    var componentElem = component.ComponentElements.FirstOrDefault(
                        ce => ce.ElementID == elem.ElementId);

                    if (componentElem == null)
                    {
                        // A new row is added to the same collection that is searched. If the view
                        // model repeats an ElementId, the later entry finds this row and
                        // overwrites its value, so the last value wins.
                        component.ComponentElements.Add(new ComponentElement()
                        {
                            AARShopCode = component.AARShopCode,
                            ElementID = elem.ElementId,
                            Value = elem.Value
                        });
                    }
                    else
                    {
                        componentElem.Value = elem.Value;
                    }
                }
                else
                {
                    var existing = component.ComponentElements.FirstOrDefault(ce => ce.ElementID == elem.ElementId);
                    if (existing != null)
                    {
                        component.ComponentElements.Remove(existing);
                    }
                }

            }
        }

        /// <summary>
        /// Same add/update/remove rule as UpdateComponentElements, applied to inspection elements.
        /// </summary>
        private void UpdateInspectionElements(ComponentInspection inspection, ViewModels.ComponentInspectionViewModel inspectionVm)
        {
            if (inspectionVm.Elements == null) return;
            foreach (var elem in inspectionVm.Elements)
            {
                if (!string.IsNullOrEmpty(elem.Value))
                {
                    // Matching goes through ElementDescription.ElementID rather than the row's own
                    // ElementID. A row whose ElementDescription is null never matches.
                    var inspectionElem = inspection.ComponentInspectionElements.FirstOrDefault(
                        ce => ce.ElementDescription != null && ce.ElementDescription.ElementID == elem.ElementId);

                    if (inspectionElem == null)
                    {
                        inspection.ComponentInspectionElements.Add(new ComponentInspectionElement()
                        {
                            AARShopCode = inspection.AARShopCode,
                            ElementID = elem.ElementId,
                            Value = elem.Value
                        });
                    }
                    else
                    {
                        inspectionElem.Value = elem.Value;
                    }
                }
                else
                {
                    var existing = inspection.ComponentInspectionElements.FirstOrDefault(ce => ce.ElementDescription != null && ce.ElementDescription.ElementID == elem.ElementId);
                    if (existing != null)
                    {
                        inspection.ComponentInspectionElements.Remove(existing);
                    }
                }

            }
        }

        /// <summary>
        /// Returns one page of assembly view models. The WhereCondition filters are applied by
        /// GetQueryable, and the result is sorted by orderBy or by newest component first.
        /// </summary>
        public IEnumerable<ViewModels.AssemblyViewModel> Find(List<WhereCondition> whereConditions, int skip, int take, string orderBy, string searchText = null)
        {
            // A non-positive take returns an empty list without opening a context.
            if (take <= 0) return new List<ViewModels.AssemblyViewModel>();
            using (var context = Database.getEntities())
            {
                var query = GetQueryable(context.Assemblies.AsQueryable(), whereConditions);

                // Every condition's Parameters is cast to a dictionary and merged. A key that
                // appears in two conditions makes ToDictionary throw.
                var map = whereConditions.SelectMany(w => (Dictionary<string,object>)w.Parameters).ToDictionary(pair => pair.Key, pair => pair.Value);
                // The lambda forms of Skip and Take let Entity Framework send the paging values as
                // query parameters rather than constants.
                var data = query.OrderBy(orderBy ?? "Component.CreationDate DESC", map).Skip(() => skip).Take(() => take);

                return CreateAssemblyViewModel(data, false);
            }

        }

        /// <summary>
        /// Returns one page of rows for the current shop. Each row carries the key and the
        /// requested fields, read from a dynamically built projection, and a 1-based running index.
        /// </summary>
        public IEnumerable<QueryResultViewModel> GetQueryResults(string componentType, IEnumerable<WhereCondition> whereConditions, IReadOnlyList<SelectField> resultFields, int skip, int take, string orderBy, string searchText = null)
        {
            if (take <= 0) return new List<QueryResultViewModel>();
            using (var context = Database.getEntities())
            {
                
                var numFields = 0;
                // Builds a Dynamic LINQ projection string. Example: for fields A and C, the result
                // is "new (key as Id ,selA as Field0, selC as Field1)".
                var select = "new (" + KeySelector + " as Id ";
                // Fields with no selector for this component type are dropped. Field indices
                // follow this filtered list, not resultFields, so if B is dropped from A, B, C,
                // then C is Field1.
                var fields = resultFields?.Where(f => GetFieldSelector(f.Id, componentType) != null).ToList();
                if (fields != null && fields.Any())
                {
                    // numFields is incremented inside the Select lambda as string.Join enumerates
                    // it, giving consecutive indices in field order.
                    select += "," + string.Join(", ", fields.Select(f => string.Format("{0} as Field{1}", GetFieldSelector(f.Id, componentType), numFields++)));
                }
                select += ")";
                var assemblies = context.Assemblies.AsQueryable();
                var query = GetQueryable(assemblies, whereConditions.ToList());
                // Restricts results to components whose AARShopCode equals the service's
                // _shopCode.
                query = query.Where(r => r.Component.AARShopCode == _shopCode);
                // The parameter dictionary is passed to OrderBy only when some condition carries
                // parameters. Conditions with null Parameters are skipped when merging.
                if (whereConditions.Any( w => w.Parameters != null && w.Parameters.Any()))
                {
                    var map = whereConditions.Where(w => w.Parameters != null).SelectMany(w => (Dictionary<string, object>) w.Parameters).ToDictionary(pair => pair.Key, pair => pair.Value);
                    query = query.OrderBy(orderBy ?? "Component.CreationDate DESC", map);
                }
                else
                {
                    query = query.OrderBy(orderBy ?? "Component.CreationDate DESC");
                }
                // Ordering is applied before paging, so Skip and Take work on a defined order.
                query = query.Skip(() => skip).Take(() => take);
                var results = query.Select(select);
                var i = skip + 1;
                var viewModels = new List<QueryResultViewModel>();
                // The projected rows are of a runtime-generated type, so Id and each Field{n} are
                // read by reflection.
                foreach (var result in results)
                {
                    var rType = result.GetType();
                    // The key is cast with as Guid?, giving null when the projected key is not a
                    // Guid.
                    var id = rType.GetProperty("Id").GetValue(result) as Guid?;
                    var fieldVms = new List<Field>();
                    // The loop bound is zero when resultFields was null, so the row then has only
                    // its Id.
                    for (int f = 0; f < (fields?.Count ?? 0); f++)
                    {
                        var value = rType.GetProperty($"Field{f}").GetValue(result);
                        fieldVms.Add(new Field(fields[f].Id, value, fields[f].FormatString)
                        {
                            Hidden = fields[f].Hidden,
                            MatchesSearchCriteria =(searchText != null && value != null && value.ToString().ToUpperInvariant().Contains(searchText.ToUpperInvariant()))
                        });
                    }
                    // Index continues from the page offset. With skip = 20, the rows are numbered
                    // 21, 22 and onward.
                    viewModels.Add(new QueryResultViewModel(id, fieldVms){Index = i++});
                }
                return viewModels;
            }
        }

    }
}
