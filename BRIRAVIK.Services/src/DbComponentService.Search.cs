/*
 * Builds the catalog of searchable component fields and runs component searches against the entity
 * context. SetAvailableFields fills _availableFields, keyed by component type name or "ALL", with
 * trees of FieldDefinitionGroup and FieldDefinition nodes; the fourth FieldDefinition argument is
 * a dynamic LINQ expression string evaluated against a component. Inspection groups come from
 * GetInspectionNames and GetInspectionElements, each of which opens and disposes its own context.
 * GetKeys, Count and the predicate-based Query overloads all start from GetComponents with the
 * same predicates, parameters and search context, then sort, page, count or project. Each public
 * method passes its query on or runs it while its own context is still open, since the context is
 * disposed when the method returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Data;
using System.Linq;
using System.Collections.ObjectModel;
using System.Xml.Serialization;
using System.ServiceModel.Syndication;

using System.Data.Entity;
using System.Data.Entity.SqlServer;
using System.Linq.Expressions;
using Microsoft.Win32;
using System.Linq.Dynamic.Core;
using System.Security.Cryptography;
using System.Runtime.Serialization.Json;
using BRIRAVIK.Common;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using RENBEVIA.Reports;
using D = System.Collections.Generic.KeyValuePair<Microsoft.Reporting.WinForms.ReportParameter[], System.Collections.Generic.KeyValuePair<string, System.Data.DataTable>[]>;
using ALRATRA.Logging;
using System.Windows.Controls;
using Database = BRIRAVIK.Data.Database;




namespace BRIRAVIK.Services
{
    #region Search
    public partial class DbComponentService : IComponentService, ISearchService
    {
        /// <summary>
        /// Returns the element descriptions of one inspection definition as Element objects, with
        /// display names localized through IResourceService.
        /// </summary>
        private static List<Element> GetInspectionElements(Guid? definitionId)
        {
            var resSvc = ServiceLocator.Instance.GetService<IResourceService>();
            using (var ctx = Database.getEntities())
            {
                // The ToList before the Select brings the element descriptions into memory,
                // because the projection calls resSvc.GetValue, which is not a database operation.
                // ElementLookups.Any() is also evaluated in memory, which is why the list is built
                // and returned inside the using block while the context is still open.
                // FormatString uses the element's own Format if it is non-empty, falls back to
                // "Pass,Fail,Scrap" for status elements, and is null otherwise.
                var ret = ctx.ComponentInspectionDefinitions
                    .Where(d => d.Id == definitionId)
                    .SelectMany(d => d.ComponentInspectionDefinition_Elements.Select(e => e.ElementDescription))
                    .ToList()
                    .Select(d => new Element()
                    {
                        DisplayName = resSvc.GetValue(d.DisplayName, null),
                        ElementId = d.ElementID,
                        FormatString = !string.IsNullOrEmpty(d.Format) ? d.Format : (d.IsStatusElement ? "Pass,Fail,Scrap" : null),
                        HasLookups = d.ElementLookups.Any(),
                    }).ToList();
                return ret;
            }
        }

        private void SetAvailableFields()
        {
            // Replaces any earlier catalog completely, so calling this again rebuilds every entry
            // from the database.
            _availableFields = new Dictionary<string, List<FieldDefinitionGroup>>();
            var componentTypes = GetComponentTypes().ToList();
            // A pseudo type with a null Name is put first. It is stored under the key "ALL", gets
            // no per-definition inspection groups, and loads element descriptions through the
            // overload that takes no type name.
            componentTypes.Insert(0, new ComponentTypeViewModel() { Name = null, Description = "All Components" });

            foreach (var componentType in componentTypes)
            {
                List<FieldDefinitionGroup> retList = new List<FieldDefinitionGroup>();
                // Each FieldDefinition gets a key, two labels, an expression and a value type. For
                // example, "Notes.OrderByDescending(Timestamp).FirstOrDefault().Note" selects the
                // text of the newest note. In the scrap expressions, parent refers to the outer
                // Scrap row inside the nested FirstOrDefault, so the reason or machine is matched
                // on that scrap's own code or machine number.
                FieldDefinitionGroup componentFields = new FieldDefinitionGroup()
                {
                    DisplayName = componentType.Description,
                    Fields = new ObservableCollection<IFieldNode>()
                    {
                        new FieldDefinition("cid","CID","CID","CID", typeof(string), false),
                        new FieldDefinition("wipid" , "WIP ID", "WIP ID", "WipIds.FirstOrDefault().WipId", typeof(string), false),
                        new FieldDefinition("lastmodified", "Last Modified", "Last Modified","LastModified", typeof(DateTimeOffset), false),
                        new FieldDefinition("creationDate" , "Date Created", "Creation Date","CreationDate", typeof(DateTimeOffset), false),
                        new FieldDefinition("disposition"    ,"Disposition","Disposition", "Disposition.Value", typeof(string), false),
                        new FieldDefinition("componentType", "Component Type", "ComponentType","ComponentType.Description", typeof(string), false),
                        new FieldDefinition("customer", "Customer", "Customer","Account.Name",typeof(SearchResultAccount), false), 
                        new FieldDefinition("Note", "Note", "Note", "Notes.OrderByDescending(Timestamp).FirstOrDefault().Note", typeof(string), false),
                        new FieldDefinition("HasAttachment", "Has Attachment", "Has Attachment", "Attachments.Any()", typeof(bool), false),
                        new FieldDefinition("CurrentLocation", "Location", "Current Location", "ComponentLocations.OrderByDescending(TimeIn).FirstOrDefault(TimeOut == null).Location.Name", typeof(string), false),
                        new FieldDefinition("LastLocation", "Last Location", "Last Location", "ComponentLocations.OrderByDescending(TimeIn).FirstOrDefault(TimeOut != null).Location.Name", typeof(string), false),
                        new FieldDefinition("HasRecall", "Has Recall", "Has Recall", "ComponentRecalls.Any(Acknowledged != true)", typeof(bool), false),
                        new FieldDefinition("componentIsScrap", "Is Scrap", "Is Scrap", "Scrap.Any()", typeof(bool), false),

                        new FieldDefinition("componentScrapReason", "Scrap Reason", "Scrap Reason","Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault()", typeof(string), false),
                        new FieldDefinition("componentScrapCode", "Scrap Reason Code", "Scrap Code","(Scrap.Any() ? Scrap.FirstOrDefault().ReasonCode : Int16?(null)) ", typeof(short?), false),
                        new FieldDefinition("componentScrapTimestamp", "Scrap Date", "ComponentScrapTimestamp","(Scrap.Any() ? Scrap.FirstOrDefault().Timestamp : DateTimeOffset?(null))", typeof(DateTimeOffset?), false),
                        new FieldDefinition("componentScrappedBy", "Scrapped By", "Scrapped By","Scrap.FirstOrDefault().Operator", typeof(SearchResultUser), false),
                        new FieldDefinition("componentScrappedAt", "Scrap Station", "Scrapped At","Scrap.Select(Component.Shop.Machines.FirstOrDefault(MachineNumber == parent.MachineNumber)).Select(it.MachineName).FirstOrDefault()", typeof(SearchResultMachine), false),
                    }
                };


                // These fields describe the most recent inspection of any definition. Each
                // expression first checks ComponentInspections.FirstOrDefault() == null, so a
                // component that has no inspections yields null instead of reading through a
                // missing row.
                FieldDefinitionGroup inspectionFields = new FieldDefinitionGroup()
                {
                    DisplayName = "Inspections",
                    Fields = new ObservableCollection<IFieldNode>()
                    {
                        new FieldDefinition("lastInspected", "Last Inspected", "Last Inspected Date", "(ComponentInspections.FirstOrDefault() == null ? DateTimeOffset?(null) : ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Timestamp)", typeof(DateTimeOffset?), false, "g"),
                        new FieldDefinition("inspectionOperator", "Last Inspected By", "Last Inspection Operator", "ComponentInspections.FirstOrDefault() == null ? null : ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().UserName", typeof(string), false),
                        new FieldDefinition("inspectionStation", "Last Inspected At", "Last Inspection Station", "ComponentInspections.FirstOrDefault() == null ? null : ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Machine.MachineName", typeof(string), false),
                        new FieldDefinition("inspectionName", "Last Inspection", "Last Inspection Name", "ComponentInspections.FirstOrDefault() == null ? null : ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().ComponentInspectionDefinition.Name", typeof(string), false),
                        new FieldDefinition("inspectionShift", "Last Inspected Shift", "Last Inspected Shift", "ComponentInspections.FirstOrDefault() == null ? null : ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Shift", typeof(SearchResultShift), false)

                    }
                };

                //Add inspection fields
                if (componentType.Name != null)
                {
                    // Only real component types get one nested group per inspection definition.
                    // The pseudo "ALL" entry skips this loop.
                    foreach (var inspectionDef in GetInspectionNames(componentType.Name))
                    {
                        // Builds the key prefix by lowercasing the name and removing spaces,
                        // backslashes and slashes, so "Final Check/QA" becomes "finalcheckqa".
                        // Names that differ only in those characters produce the same prefix.
                        var inspectionName = inspectionDef.Name.ToLower().Replace(" ", "").Replace("\\", "").Replace("/", "");
                        // The definition Id is written into each expression as a Guid("...")
                        // literal. Every field therefore reads the newest inspection of this
                        // definition only, not the newest inspection overall.
                        FieldDefinitionGroup group = new FieldDefinitionGroup()
                        {
                            DisplayName = inspectionDef.Name,
                            Fields = new ObservableCollection<IFieldNode>()
                            {
                                new FieldDefinition(inspectionName + "timestamp", inspectionDef.Name + " Timestamp", inspectionDef.Name + " Timestamp",
                                    $"(ComponentInspections.FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{inspectionDef.Id}\")) == null " +
                                    $"  ? DateTimeOffset?(null) " +
                                    $"  : ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{inspectionDef.Id}\")).Timestamp)", typeof(DateTimeOffset), false, "g"),
                                new FieldDefinition(inspectionName + "Operator", inspectionDef.Name + " Operator", "Last " + inspectionDef.Name + " Operator",
                                    $"(ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{inspectionDef.Id}\")).UserName)", typeof(SearchResultUser), false),
                                new FieldDefinition(inspectionName + "Station", inspectionDef.Name + " Station", "Last " + inspectionDef.Name + " Station",
                                    $"(ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{inspectionDef.Id}\")).Machine.MachineName)", typeof(SearchResultMachine), false, "g"),
                                new FieldDefinition(inspectionName + "Shift", inspectionDef.Name + " Shift", "Last " + inspectionDef.Name + " Shift",
                                    $"(ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{inspectionDef.Id}\")).Shift)", typeof(SearchResultShift), false, "g")
                        }
                        };

                        var inspectionGroup = group;
                        // Makes one database round trip per inspection definition, on top of the
                        // one for each component type's definition list.
                        foreach (var inspectionElement in GetInspectionElements(inspectionDef.Id))
                        {
                            // Lookup elements get two fields: one for the lookup's Name and one
                            // for the raw Value. The second field's key is "Elements" + ElementId
                            // + ".Value" and has no inspection-name prefix.
                            if (inspectionElement.HasLookups)
                            {
                                inspectionGroup.Fields.Add(new FieldDefinition(inspectionName + inspectionElement.ElementId,
                                    inspectionElement.DisplayName,
                                    "Last " + inspectionElement.DisplayName,
                                    $"(ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{inspectionDef.Id}\")).ComponentInspectionElements.FirstOrDefault(ElementID == \"{inspectionElement.ElementId}\").Lookup.Name)", typeof(string), false, inspectionElement.FormatString));

                                inspectionGroup.Fields.Add(new FieldDefinition("Elements" + inspectionElement.ElementId + ".Value",
                                    inspectionElement.DisplayName + ".Value",
                                    "Last " + inspectionElement.DisplayName+ " Value",
                                    $"(ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{inspectionDef.Id}\")).ComponentInspectionElements.FirstOrDefault(ElementID == \"{inspectionElement.ElementId}\").Value)", typeof(string), false, inspectionElement.FormatString));
                            }
                            else
                            {
                                // Elements without lookups expose only the stored Value, under the
                                // prefixed key.
                                inspectionGroup.Fields.Add(new FieldDefinition(inspectionName + inspectionElement.ElementId,
                                    inspectionElement.DisplayName,
                                    "Last " + inspectionElement.DisplayName,
                                    $"(ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{inspectionDef.Id}\")).ComponentInspectionElements.FirstOrDefault(ElementID == \"{inspectionElement.ElementId}\").Value)", typeof(string), false, inspectionElement.FormatString));
                            }
                        }
                        // Nests the definition group inside the Inspections group, giving the tree
                        // component fields, then Inspections, then one group per definition.
                        inspectionFields.Fields.Add(inspectionGroup);
                    }
                }

                // Adds the Inspections group as a child node of the component fields, not as a
                // separate top-level group.
                componentFields.Fields.Add(inspectionFields);
                // fields is the same collection as componentFields.Fields, so the registration
                // group is added right after Inspections.
                var fields = componentFields.Fields;

                FieldDefinitionGroup registrationFields = new FieldDefinitionGroup()
                {
                    DisplayName = "ComponentRegistration",
                    Fields = new ObservableCollection<IFieldNode>()
                    {
                        new FieldDefinition("registrationstatus", "Registration Status", "Registration Status", "(ComponentRegistration.Status == null ? \"None\" : ComponentRegistration.Status)", typeof(RegistrationStatus?), false),
                        new FieldDefinition("registrationdate", "Registration Date", "Registration Date", "ComponentRegistration.DateRegistered", typeof(DateTimeOffset), false,"g"),
                        new FieldDefinition("registrationresponse", "Registration Response", "Registration Response", "ComponentRegistration.Response", typeof(string), false)
                    }
                };
                fields.Add(registrationFields);

                // The element descriptions depend on the pseudo entry. "ALL" calls the
                // two-argument overload with a null type, while a real type passes its name, and
                // both calls are scoped to _shopCode.
                var elements = componentType.Name == null
                    ? ServiceLocator.Instance.GetService<IElementDescriptionService>().GetComponentElementDescriptions(null, _shopCode)
                    : ServiceLocator.Instance.GetService<IElementDescriptionService>().GetComponentElementDescriptions(componentType.Name, null, _shopCode);
                
                foreach (var element in elements)
                {
                    // Component elements follow the same split as inspection elements: lookup
                    // elements read Lookup.Name, and the others read Value. The key is "Elements"
                    // + ElementId in both cases, and a null DisplayName becomes "" for the second
                    // label.
                    if (element.HasLookups)
                    {
                        componentFields.Fields.Add(new FieldDefinition("Elements" + element.ElementId, element.DisplayName, element.DisplayName ?? "", "ComponentElements.FirstOrDefault(ElementId == \"" + element.ElementId + "\").Lookup.Name", typeof(string), false));
                    }
                    else
                    {
                        componentFields.Fields.Add(new FieldDefinition("Elements" + element.ElementId, element.DisplayName, element.DisplayName ?? "", "ComponentElements.FirstOrDefault(ElementId == \"" + element.ElementId + "\").Value", typeof(string), false));
                    }
                }
                // retList only ever holds this one root group per component type.
                retList.Add(componentFields);

                // Dictionary.Add throws ArgumentException on a duplicate key, so a component type
                // actually named "ALL" would collide with the pseudo entry.
                _availableFields.Add(componentType.Name ?? "ALL", retList);
            }
        }

        /// <summary>
        /// Matches definitions whose ComponentTypeName equals the argument exactly, and loads only
        /// the name and id.
        /// </summary>
        private List<InspectionDefinitionName> GetInspectionNames(string componentType)
        {
            using (var ctx = Database.getEntities())
            {
                return ctx.ComponentInspectionDefinitions
                    .Where(d => d.ComponentTypeName == componentType)
                    .Select(d => new InspectionDefinitionName() { Name = d.Name, Id = d.Id })
                        .ToList();
            }
        }

        /// <summary>
        /// Returns only the key column of the matching components, sorted and paged like Query, so
        /// callers can fetch full rows later through the keys-based Query overload. Unlike the
        /// shopCode overload of Query, this method adds no AARShopCode filter of its own.
        /// </summary>
        public Guid[] GetKeys(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy = null, int? index = null, int? count = null)
        {
            using (var ctx = Database.getEntities())
            {
                // orderBy is a dynamic LINQ ordering string. The default here is "LastModified
                // DESC", while the Query overloads default to "CreationDate DESC".
                var query = GetComponents(componentType, ctx, predicates, parameters, searchContext).OrderBy(orderBy ?? "LastModified DESC");
                // Skip runs before Take, on the already sorted query. For example, index 20 and
                // count 10 return the 21st through 30th rows.
                if (index != null)
                    query = query.Skip(index.Value);
                if (count != null)
                    query = query.Take(count.Value);
                // KeySelector projects each row to its key, and the Cast<Guid> gives a strongly
                // typed query that ToArray runs inside the open context.
                var keyselectQuery = query.Select(KeySelector).Cast<Guid>();
                var ret = keyselectQuery.ToArray();
                return ret;
            }
        }

        /// <summary>
        /// Loads display rows for a known set of keys, in the given or default CreationDate order.
        /// </summary>
        public List<QueryResultViewModel> Query(string componentType, IEnumerable<Guid> keys, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
        {
            using (var ctx = Database.getEntities())
            {
                // This overload restricts results to the given keys of the service's own shop and
                // sorts them.
                var query =
                    ctx.Components.Where(x => x.AARShopCode == _shopCode && keys.Contains(x.ID)).OrderBy(orderBy ?? "CreationDate DESC");
                // Always passes 0 as the starting index and null as the search text, because these
                // rows are not a page of a text search.
                var ret = GetQueryResults(componentType, query, 0, selectedFieldDefinitions, null);
                return ret;
            }
        }


        /// <summary>
        /// Runs a filtered, sorted and paged search restricted to the given shop and returns the
        /// selected fields for each row.
        /// </summary>
        public List<QueryResultViewModel> Query(string shopCode, string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectedFields, string orderBy = null, int? index = null, int? count = null)
        {
            // A zero or negative count returns an empty list without touching the database. A null
            // count makes the comparison false, so the result is not limited.
            if (count <= 0)
                return new List<QueryResultViewModel>();

            using (var ctx = Database.getEntities())
            {
                var query = GetComponents(componentType, ctx, predicates, parameters, searchContext).OrderBy(orderBy ?? "CreationDate DESC");
                // The shop filter is added after the sort but before paging, so Skip and Take
                // count only rows from this shop.
                query = query.Where(r => r.AARShopCode == shopCode);
                if (index != null)
                    query = query.Skip(index.Value);
                if (count != null)
                    query = query.Take(count.Value);
                // index is passed on as the offset of the first row, or 0 when there is no paging.
                // The search text is only sent when the context is a TextSearchContext, and is
                // null otherwise.
                var ret = GetQueryResults(componentType, query, index ?? 0, selectedFields, searchText: (searchContext as TextSearchContext)?.SearchText);
                return ret;
            }
        }

        /// <summary>
        /// Same search as the shopCode overload, scoped to the service's own _shopCode.
        /// </summary>
        public List<QueryResultViewModel> Query(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinitionList selectFields, string orderBy = null, int? index = null, int? count = null) {
            return Query(_shopCode, componentType, predicates, parameters, searchContext, selectFields, orderBy, index, count);
        }

        /// <summary>
        /// Counts every match of the same base query with no sort or paging, which gives the total
        /// size for paging through the Query or GetKeys results. No AARShopCode filter is added
        /// here.
        /// </summary>
        public int Count(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
        {
            using (var ctx = Database.getEntities())
            {
                var query = GetComponents(componentType, ctx, predicates, parameters, searchContext);
                return query.Count();
            }
        }
    }
#endregion
}
