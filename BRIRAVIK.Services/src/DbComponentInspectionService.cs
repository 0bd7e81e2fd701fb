/*
 * Serves searches, counts and groupings over component inspection records, and reads and writes
 * inspection definitions and inspection element values, opening an entity context for each call.
 * The constructor fixes a shop code and builds a catalogue of field definitions for each component
 * type, whose selectors are Dynamic LINQ expression strings rooted at an inspection row. Query,
 * GetKeys, Count and GroupCount all start from GetInspections, which applies the shop filter, the
 * caller's predicates and ParseSearch. They then turn field ids into selectors through that
 * catalogue. Definition and inspection saves map view models onto tracked entities, reconcile
 * their element collections and commit with SaveChanges.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Windows;
using ALRATRA;
using BRIRAVIK.Data;
using BRIRAVIK.DataContracts;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;
using Field = BRIRAVIK.Services.Search.Field;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Implements three service interfaces on one instance, so the search side and the definition
    /// and inspection side share the same shop code and field catalogue.
    /// </summary>
    public class DbComponentInspectionService : IComponentInspectionService, ISearchService, IInspectionsService
    {
        /// <summary>
        /// The Dynamic LINQ member used as each result's key. GetQueryResults aliases it as Id and
        /// reads it as a Guid, and GetKeys casts it to Guid, so it must name a Guid property of
        /// ComponentInspection.
        /// </summary>
        public string KeySelector { get; } = "ComponentId";
        /// <summary>
        /// Shop code that scopes most queries. When it is null, the `AARShopCode == _aarShopCode ||
        /// _aarShopCode == null` filters match every shop.
        /// </summary>
        private string _aarShopCode;

        public DbComponentInspectionService(string aarShopCode)
        {
            // A null, empty or whitespace argument falls back to the machine-wide shop code from
            // settings.
            _aarShopCode = !string.IsNullOrWhiteSpace(aarShopCode) ? aarShopCode : ALRATRA.MachineSettings.AARShopCode;
            // The catalogue is built once, here, so constructing the service reads the database
            // and the element description service. The catalogue stays fixed for the life of this
            // instance.
            SetAvailableFields();
        }

        private List<ComponentTypeViewModel> GetComponentTypes()
        {
            using (var context = Database.getEntities())
            {
                // Projects every component type into a view model, including the names of its
                // assembly and subcomponent types, and materialises the list before the context is
                // disposed.
                return context.ComponentTypes.Select(ct => new ComponentTypeViewModel
                {
                    Description = ct.Description,
                    Name = ct.Name,
                    IsMountable = ct.IsMountable,
                    AssemblyTypes = ct.AssemblyTypes.Select(t => t.Name).ToList(),
                    SubComponentTypes = ct.SubComponentTypes.Select(t => t.Name).ToList()
                }).ToList();
            }
        }

        /// <summary>
        /// Field catalogue keyed by component type name, with "ALL" for the entry built from the
        /// null-named placeholder. Each value is an ordered list of top-level groups that the
        /// lookup methods search front to back.
        /// </summary>
        private Dictionary<string, List<FieldDefinitionGroup>> _availableFields;

        private void SetAvailableFields()
        {
            _availableFields = new Dictionary<string, List<FieldDefinitionGroup>>();
            List<ComponentTypeViewModel> componentTypes = GetComponentTypes().ToList();
            // A placeholder type with a null Name is put first, so an "All Components" catalogue
            // is built alongside the real types.
            componentTypes.Insert(0, new ComponentTypeViewModel { Name = null, Description = "All Components" });

            foreach (ComponentTypeViewModel componentType in componentTypes)
            {
                List<FieldDefinitionGroup> fieldDefinitions = new List<FieldDefinitionGroup>();

                // The list is registered before its groups are filled. Because the dictionary
                // holds the same list object, the later Adds show up through the dictionary. A
                // duplicate type name would make Add throw.
                _availableFields.Add(componentType.Name ?? "ALL", fieldDefinitions);

                // Selectors here start at Component, navigating from the inspection row to its
                // component, because the query root in GetInspections is ComponentInspection. The
                // last-inspection fields first test FirstOrDefault() == null, so a component with
                // no inspections yields null. The scrap reason selector uses parent to refer to
                // each scrap entry while it looks up the matching reason on the component type.
                FieldDefinitionGroup generalFields = new FieldDefinitionGroup
                {
                    DisplayName = componentType.Description,
                    Fields = new ObservableCollection<IFieldNode>
                    {
                        new FieldDefinition("cid","CID","CID","Component.CID",typeof(string)),
                        new FieldDefinition("wipid","WIP ID","WIP ID","Component.WipIds.FirstOrDefault().WipId",typeof(string)),
                        new FieldDefinition("lastmodified","Last Modified", "Last Modified","Component.LastModified",typeof(DateTimeOffset)),
                        new FieldDefinition("creationDate","Date Created","Creation Date","Component.CreationDate",typeof(DateTimeOffset), false, null),
                        new FieldDefinition("disposition","Disposition","Disposition","Component.Disposition.Value",typeof(string)),
                        new FieldDefinition("componentType","Component Type","ComponentType","Component.ComponentType.Description",typeof(string)),
                        new FieldDefinition("componentIsScrap","Is Scrap","ComponentIsScrap","Component.Scrap.Any()",typeof(bool)),
                        new FieldDefinition("componentScrapReason","Scrap Reason","ComponentScrapReason","Component.Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault()",typeof(string)),
                        new FieldDefinition("componentScrapCode","Scrap Reason Code","ComponentScrapCode","Component.Scrap.Any() ? Component.Scrap.FirstOrDefault().ReasonCode : Int16?(null) ",typeof(int?)),
                        new FieldDefinition("componentScrapTimestamp","Scrap Date","ComponentScrapTimestamp","(Component.Scrap.Any() ? Component.Scrap.FirstOrDefault().Timestamp : DateTimeOffset?(null))",typeof(DateTimeOffset?)),
                        new FieldDefinition("Note","Note","Note","Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note",typeof(string)),
                        new FieldDefinition("lastInspected","Last Inspected","Last Inspected Date","(Component.ComponentInspections.FirstOrDefault() == null ? DateTimeOffset?(null) : Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Timestamp)",typeof(DateTimeOffset?), false, stringFormat:"g"),
                        new FieldDefinition("inspectionOperator","Last Inspected By","Last Inspection Operator","Component.ComponentInspections.FirstOrDefault() == null ? null : Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().UserName",typeof(string)),
                        new FieldDefinition("inspectionStation","Last Inspected At","Last Inspection Station","Component.ComponentInspections.FirstOrDefault() == null ? null : Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Machine.MachineName", typeof(string)),
                        new FieldDefinition("inspectionName","Last Inspection","Last Inspection Name","Component.ComponentInspections.FirstOrDefault() == null ? null : Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().ComponentInspectionDefinition.Name", typeof(string))
                    }
                };
                // The general group is always element 0 of the list, so GetField and
                // GetFieldSelector search it first.
                fieldDefinitions.Add(generalFields);

                // Registration status is rendered as the literal "None" when the stored status is
                // null.
                FieldDefinitionGroup registrationFields = new FieldDefinitionGroup
                {
                    DisplayName = "Registration",
                    Fields = new ObservableCollection<IFieldNode>
                    {
                        new FieldDefinition("registrationstatus","Registration Status","Registration Status","(Component.ComponentRegistration.Status == null ? \"None\" : Component.ComponentRegistration.Status)",typeof(RegistrationStatus?)),
                        new FieldDefinition("registrationdate","Registration Date","Registration Date","Component.ComponentRegistration.DateRegistered",typeof(DateTimeOffset), false, stringFormat:"g"),
                        new FieldDefinition("registrationresponse","Registration Response","Registration Response","Component.ComponentRegistration.Response",typeof(string), false)
                    }
                };
                // This group is nested inside the general group rather than added to the top-level
                // list, so GetDateFields reaches its date field only through its recursion over
                // subgroups.
                generalFields.Fields.Add(registrationFields);

                

                // These selectors have no Component prefix because they read the inspection row
                // itself, such as its own Timestamp and Machine. The general group's
                // last-inspection fields instead summarise all of the component's inspections.
                FieldDefinitionGroup inspectionFields = new FieldDefinitionGroup
                {
                    DisplayName = "Inspection",
                    Fields = new ObservableCollection<IFieldNode>
                    {
                        new FieldDefinition("inspectiontimestamp","Timestamp","Timestamp","Timestamp",typeof(DateTimeOffset?), false, stringFormat:"g"),
                        new FieldDefinition("inspectionshift","Shift","Shift","Shift",typeof(short?), false),
                        new FieldDefinition("inspectionoperator","Inspected By","Inspected By","UserName",typeof(string), false),
                        new FieldDefinition("inspectionstation","Inspected At","Machine","Machine.MachineName", typeof(string), false),
                        new FieldDefinition("inspectionName","Inspection","Inspection Name","ComponentInspectionDefinition.Name", typeof(string), false)
                    }
                };
                // Added as the second top-level group, after the general one.
                fieldDefinitions.Add(inspectionFields);

                // Each shipping selector orders the component's shipment details newest first by
                // shipment creation date and takes the first with the wanted direction, so the
                // values describe the latest inbound or outbound shipment.
                FieldDefinitionGroup shippingFields = new FieldDefinitionGroup
                {
                    DisplayName = "Shipping",
                    Fields = new ObservableCollection<IFieldNode>
                    {
                        new FieldDefinition("LastInboundShipmentLoadNumber","Inbound Load #","LastInboundLoadNumber","Component.ShipmentDetails.OrderByDescending(Shipment.CreationDate).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.LoadNumber",typeof(string), false),
                        new FieldDefinition("LastInboundAccount","Inbound Account","LastInboundAccount","Component.ShipmentDetails.OrderByDescending(Shipment.CreationDate).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.Account.Name",typeof(string), false),
                        new FieldDefinition("LastInboundShipmentDateCompleted","Inbound Date Completed","LastInboundDateCompleted","Component.ShipmentDetails.OrderByDescending(Shipment.CreationDate).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.DateCompleted",typeof(DateTimeOffset?), false),
                        new FieldDefinition("LastInboundShipmentDateReviewed","Inbound Date Reviewed","LastInboundDateReviewed","Component.ShipmentDetails.OrderByDescending(Shipment.CreationDate).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.DateReviewed",typeof(DateTimeOffset?), false),
                        new FieldDefinition("LastOutboundShipmentLoadNumber","Outbound Load #","LastOutboundLoadNumber","Component.ShipmentDetails.OrderByDescending(Shipment.CreationDate).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.LoadNumber",typeof(string), false),
                        new FieldDefinition("LastOutboundAccount","Outbound Account","LastOutboundAccount","Component.ShipmentDetails.OrderByDescending(Shipment.CreationDate).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.Account.Name",typeof(string), false),
                        new FieldDefinition("LastOutboundShipmentDateCompleted","Outbound Date Completed","LastOutboundDateCompleted","Component.ShipmentDetails.OrderByDescending(Shipment.CreationDate).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.DateCompleted",typeof(DateTimeOffset?), false),
                        new FieldDefinition("LastOutboundShipmentDateReviewed","Outbound Date Reviewed","LastOutboundDateReviewed","Component.ShipmentDetails.OrderByDescending(Shipment.CreationDate).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.DateReviewed",typeof(DateTimeOffset?), false)
                    }
                };
                generalFields.Fields.Add(shippingFields);
                
                // The "ALL" catalogue stops here, so it has no Elements group; element fields
                // exist only for real component types.
                if(componentType.Name == null) continue;
                FieldDefinitionGroup elementFields = new FieldDefinitionGroup()
                {
                    DisplayName = "Elements",
                    Fields = new ObservableCollection<IFieldNode>()
                };

                // Resolved for each type inside the loop through the service locator, and passed
                // the type name and this instance's shop code.
                var elementService = ServiceLocator.Instance.GetService<IElementDescriptionService>();
                foreach (ComponentElementViewModel elem in elementService.GetComponentElementDescriptions(componentType.Name, null, _aarShopCode, null))
                {
                    // A lookup element gets two fields: one for the linked lookup's Name, and one
                    // whose id ends in ".Value" for the raw stored value. Other elements get only
                    // the raw value. For an element id X the ids are ElementsX and
                    // ElementsX.Value, and each selector reads the component's first element row
                    // with that ElementId.
                    if (elem.HasLookups)
                    {
                        elementFields.Fields.Add(new FieldDefinition($"Elements{elem.ElementId}", elem.DisplayName, $"{componentType} {elem.DisplayName}",
                            $@"Component.ComponentElements.FirstOrDefault(ElementId == ""{elem.ElementId}"").Lookup.Name", typeof(string)));
                        elementFields.Fields.Add(new FieldDefinition($"Elements{elem.ElementId}.Value", $"{elem.DisplayName}.Value", $"{componentType} {elem.DisplayName} Value",
                            $@"Component.ComponentElements.FirstOrDefault(ElementId == ""{elem.ElementId}"").Value", typeof(string)));
                    }
                    else
                    {
                        elementFields.Fields.Add(new FieldDefinition($"Elements{elem.ElementId}", elem.DisplayName, $"{componentType} {elem.DisplayName}",
                            $@"Component.ComponentElements.FirstOrDefault(ElementId == ""{elem.ElementId}"").Value", typeof(string)));
                    }
                }

                // Nested under the general group, like the registration and shipping groups.
                generalFields.Fields.Add(elementFields);
            }
        }

        /// <summary>
        /// Returns the catalogue's own list, not a copy, so a caller that changes it changes the
        /// catalogue. A null type maps to "ALL", and a name that is not in the catalogue throws
        /// KeyNotFoundException from the dictionary indexer.
        /// </summary>
        public List<FieldDefinitionGroup> GetAvailableFields(string componentType)
        {
            return _availableFields[componentType ?? "ALL"];
        }

        /// <summary>
        /// Collects the date-typed fields from every top-level group of the chosen catalogue. Union
        /// merges each group's results into one sequence and drops repeats under FieldDefinition's
        /// equality.
        /// </summary>
        public IEnumerable<FieldDefinition> GetDateFields(string componentType)
        {
            IEnumerable<FieldDefinition> fields = new List<FieldDefinition>();
            var fieldGroups = _availableFields[componentType ?? "ALL"];
            foreach (var fieldGroup in fieldGroups)
            {
                fields = fields.Union(GetDateFields(fieldGroup));
            }
            return fields;
        }

        /// <summary>
        /// Keeps direct children whose DataType is DateTimeOffset or DateTime, nullable or not,
        /// then recurses into nested groups, so the registration and shipping dates under the
        /// general group are included. The returned sequence is deferred and is evaluated when the
        /// caller reads it.
        /// </summary>
        protected IEnumerable<FieldDefinition> GetDateFields(FieldDefinitionGroup group)
        {
            IEnumerable<FieldDefinition> fields = group.Fields.OfType<FieldDefinition>().Where(fd => (fd.DataType == typeof(DateTimeOffset)) || (fd.DataType == typeof(DateTimeOffset?)) || (fd.DataType == typeof(DateTime)) || (fd.DataType == typeof(DateTime?)));
            foreach (var subgroup in group.Fields.OfType<FieldDefinitionGroup>())
            {
                fields = fields.Union(GetDateFields(subgroup));
            }
            return fields;
        }

        /// <summary>
        /// Asks each top-level group's FindField in order and returns the first hit, so when two
        /// groups hold the same id the earlier group wins. Returns null when no group has the id.
        /// </summary>
        public FieldDefinition GetField(string id, string componentType)
        {
            var fieldGroups = _availableFields[componentType ?? "ALL"];
            foreach (FieldDefinitionGroup fg in fieldGroups)
            {
                var field = fg.FindField(id);
                if (field != null)
                    return field;
            }
            return null;
        }

        /// <summary>
        /// Runs the same search as GetField but returns only the Dynamic LINQ selector string. A
        /// null result is what GroupCount replaces with "1".
        /// </summary>
        public string GetFieldSelector(string id, string componentType)
        {
            var fieldGroups = _availableFields[componentType ?? "ALL"];
            foreach (FieldDefinitionGroup fg in fieldGroups)
            {
                var field = fg.FindField(id);
                if (field != null)
                    return field.Selector;
            }
            return null;
        }

        /// <summary>
        /// Narrows the query according to the search context type. A date context adds a range, an
        /// advanced context applies its conditions, and any other context, including null, leaves
        /// the query unchanged.
        /// </summary>
        private IQueryable<ComponentInspection> ParseSearch(string componentType, IQueryable<ComponentInspection> queryable, SearchContext searchContext)
        {
            IQueryable<ComponentInspection> q = queryable;
            if (searchContext is DateSearchContext)
            {
                DateSearchContext dateSearch = (DateSearchContext)searchContext;
                // Without a DateFieldId the range applies to the inspection's own Timestamp. With
                // one, the field's selector text is put in front of a Dynamic LINQ comparison and
                // the date is bound as @0. The start is inclusive and the end exclusive, so a
                // range from midnight of one day to midnight seven days later covers exactly those
                // seven days.
                if (dateSearch.SearchStartDateOffset != null)
                {
                    var startDate = new DateTimeOffset(dateSearch.SearchStartDateOffset.Value);
                    if (string.IsNullOrEmpty(dateSearch.DateFieldId))
                    {
                        q = q.Where(c => c.Timestamp >= startDate);
                    }
                    else
                    {
                        // For example, the lastmodified field gives the predicate text
                        // "Component.LastModified >= @0".
                        q = q.Where(GetFieldSelector(dateSearch.DateFieldId, componentType) + " >= @0", startDate);
                    }
                }

                if (dateSearch.SearchEndDateOffset != null)
                {
                    var endDate = new DateTimeOffset(dateSearch.SearchEndDateOffset.Value);
                    if (String.IsNullOrEmpty(dateSearch.DateFieldId))
                    {
                        q = q.Where(c => c.Timestamp < endDate);
                    }
                    else
                    {
                        q = q.Where(GetFieldSelector(dateSearch.DateFieldId, componentType) + " < @0", endDate);
                    }
                }

            }
            else if (searchContext is AdvancedSearchContext)
            {
                AdvancedSearchContext advancedSearch = (AdvancedSearchContext)searchContext;
                if ((advancedSearch.SearchConditions != null) && advancedSearch.SearchConditions.Any())
                {
                    // Conditions are applied in list order, each receiving the query built so far.
                    // The cast expects every Evaluate to return an IQueryable of
                    // ComponentInspection.
                    q = advancedSearch.SearchConditions.Aggregate(q, (current, cond) => (IQueryable<ComponentInspection>)cond.Evaluate(current));
                }
            }
            return q;
        }

        /// <summary>
        /// Projects the filtered query into an anonymous Dynamic LINQ type that holds the key and
        /// each selected field, then reads those properties back by reflection to build one view
        /// model per row. Any exception while building, running or reading the query is written to
        /// debug output, and null is returned instead of a partial list.
        /// </summary>
        private List<QueryResultViewModel> GetQueryResults(string componentType, IQueryable whereClause, int startIndex, FieldDefinitionList selectFields, string searchText = null)
        {
            string selectClause;
            List<dynamic> results;
            int i;
            List<QueryResultViewModel> toReturn;
            try
            {
                int numFields = 0;
                // The counter increments as string.Join enumerates, so the aliases follow list
                // order. Selecting cid then lastmodified yields "new (ComponentId as Id
                // ,Component.CID as Field0, Component.LastModified as Field1)". With no fields the
                // comma is left out, giving "new (ComponentId as Id )". The loop below relies on
                // Field{j} matching position j.
                selectClause = "new (" + KeySelector + " as Id " + (selectFields.Any() ? "," : String.Empty)
                               + string.Join(", ", selectFields.Select(f => String.Format("{0} as Field{1}", GetFieldSelector(f.Id, componentType), numFields++))) + ")";

                // The query runs here, once; everything after this works on the materialised rows.
                results = whereClause.Select(selectClause).AsEnumerable().ToList();

                // Index numbers start at 1 and continue across pages: a startIndex of 20 numbers
                // the rows 21, 22 and so on.
                i = startIndex + 1;
                toReturn = new List<QueryResultViewModel>();
                foreach (var result in results)
                {
                    // The as-cast yields null instead of throwing when the key is not a Guid.
                    var id = result.GetType().GetProperty("Id").GetValue(result) as Guid?;

                    var resultFields = new List<Field>();
                    for (int j = 0; j < selectFields.Count; j++)
                    {
                        var value = result.GetType().GetProperty(string.Format("Field{0}", j)).GetValue(result);
                        
                        var field = new Field(selectFields[j].Id, value, selectFields[j].FormatString)
                        {
                            Hidden = selectFields[j].Hidden,
                        };
                        // Highlighting uses a case-sensitive substring test on the value's string
                        // form. With no search text, or a null value, the flag is false. For
                        // search text "12", a value of 4123 matches.
                        var matchesSearch = (searchText != null) && (value != null) && value.ToString().Contains(searchText);
                        field.MatchesSearchCriteria = matchesSearch;
                        resultFields.Add(field);
                    }

                    toReturn.Add(new QueryResultViewModel(id, resultFields) { Index = i++ });
                }
            }
            catch (Exception e)
            {
                System.Diagnostics.Debug.WriteLine(e);
                return null;
            }
            return toReturn;
        }

        /// <summary>
        /// Common starting point for every search method. It restricts rows to this instance's
        /// shop, or to all shops when the shop code is null, applies each predicate's Dynamic LINQ
        /// text in turn, and then calls ParseSearch. The query is built but not run, so the
        /// caller's context must stay open until the query executes.
        /// </summary>
        private IQueryable<ComponentInspection> GetInspections(string componentType, LORRANIA6Entities context, IEnumerable<QueryPredicate> predicates, List<QueryParameter> parameters,
        SearchContext searchContext)
        {
            var inspections = context.ComponentInspections.Where(x => x.AARShopCode == _aarShopCode || _aarShopCode == null);
            if (predicates != null)
            {
                // Parameters are collected into one dictionary that every predicate receives. When
                // two parameters share a name, the first one's value is kept. The parameter list
                // is read only when predicates is non-null.
                Dictionary<string, object> paramDictionary = new Dictionary<string, object>();
                foreach (QueryParameter qp in parameters)
                {
                    if (!paramDictionary.Keys.Contains(qp.Name))
                        paramDictionary.Add(qp.Name, qp.Value);
                }
                inspections = predicates.Aggregate(inspections,
                    (current, predicate) => current.Where(predicate.Query, paramDictionary));
            }
            var parsed = ParseSearch(componentType, inspections, searchContext);
            return parsed;
        }

        /// <summary>
        /// Returns rows for a given set of component ids rather than a search. No predicates or
        /// search context apply, and rows are ordered by the Dynamic LINQ orderBy text or newest
        /// inspection first. The start index is 0, so rows are numbered from 1 and no text is
        /// highlighted.
        /// </summary>
        public List<QueryResultViewModel> Query(string componentType, IEnumerable<Guid> keys, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
        {
            using (var context = Database.getEntities())
            {
                var queryResult = GetInspections(componentType, context, null, null, null)
                    .Where(i => keys.Contains(i.ComponentID))
                    .OrderBy(orderBy ?? "Timestamp DESC");
                // The inspection's component must also carry this instance's shop code, on top of
                // the inspection-level shop filter in GetInspections.
                queryResult = queryResult.Where(r => r.Component.AARShopCode == _aarShopCode);
                return GetQueryResults(componentType, queryResult, 0, selectedFieldDefinitions);
            }
        }

        /// <summary>
        /// Forwards to the overload below with this instance's shop code.
        /// </summary>
        public List<QueryResultViewModel> Query(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext,
            FieldDefinitionList selectFields, string orderBy, int? index, int? count)
        {
            return Query(_aarShopCode, componentType, predicates, parameters, searchContext, selectFields, orderBy, index, count);
        }

        /// <summary>
        /// Paged search for one shop. The index is the number of rows to skip and also the base for
        /// the rows' Index numbers, and count caps the page size.
        /// </summary>
        public List<QueryResultViewModel> Query(string shopCode, string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters,
            SearchContext searchContext, FieldDefinitionList selectedFields, string orderBy = null, int? index = null, int? count = null)
        {
            // A zero or negative count returns an empty list without touching the database. A null
            // count compares false here and means no cap.
            if (count <= 0) 
                return new List<QueryResultViewModel>();
            using (var context = Database.getEntities())
            {
                // Ordering comes before Skip and Take because Entity Framework requires an ordered
                // query for Skip.
                var inspections = GetInspections(componentType, context, predicates, parameters, searchContext)
                    .OrderBy(orderBy ?? "Timestamp DESC");
                // Requires an exact match with the given shop, on top of the instance shop filter
                // in GetInspections. When the instance code is set and differs from shopCode, no
                // rows match.
                inspections = inspections.Where(r => r.AARShopCode == shopCode);
                if (index != null)
                    inspections = inspections.Skip(() => index.Value);
                if (count != null)
                    inspections = inspections.Take(() => count.Value);
                // Only a TextSearchContext supplies text for match highlighting; other contexts
                // pass null.
                return GetQueryResults(componentType, inspections, index ?? 0, selectedFields, (searchContext as TextSearchContext)?.SearchText);
            }
        }

        /// <summary>
        /// Returns the ComponentId of each inspection, with the same filters, order and paging as
        /// the search. There is one entry per inspection row, so a component with several matching
        /// inspections appears once for each of them. Only the instance shop filter from
        /// GetInspections applies here.
        /// </summary>
        public Guid[] GetKeys(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext,
            string orderBy, int? index,
            int? count)
        {
            using (var context = Database.getEntities())
            {
                var inspections = GetInspections(componentType, context, predicates, parameters, searchContext)
                    .OrderBy(orderBy ?? "Timestamp DESC");

                if (index != null)
                    inspections = inspections.Skip(() => index.Value);
                if (count != null)
                    inspections = inspections.Take(() => count.Value);
                // Selecting by the KeySelector string projects the ComponentId column, and
                // Cast<Guid> unboxes it for the array.
                return inspections.Select(KeySelector).Cast<Guid>().ToArray();
            }
        }

        /// <summary>
        /// Counts in the database with the same filters as the search methods, without ordering or
        /// paging.
        /// </summary>
        public int Count(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
        {
            using (var context = Database.getEntities())
            {
                return GetInspections(componentType, context, predicates, parameters, searchContext).Count();
            }
        }

        /// <summary>
        /// Counts matching inspections per value of one field and returns them keyed by string
        /// labels. Grouping runs in the database when there is no date grouping, or when the
        /// field's type, after unwrapping Nullable, is neither DateTime nor DateTimeOffset.
        /// Otherwise the dates are read into memory and bucketed by day, week, month or year.
        /// </summary>
        public Dictionary<string, int> GroupCount(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinition groupBy, string dateGroupBy)
        {
            using (var context = Database.getEntities())
            {
                var toReturn = new Dictionary<string, int>();

                var field = GetInspections(componentType, context, predicates, parameters, searchContext);

                IQueryable results;
                if (string.IsNullOrWhiteSpace(dateGroupBy) || ((Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) != typeof(DateTime)
                                                               && (Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) != typeof(DateTimeOffset)))
                {
                    // When no selector is found for the field, grouping by the constant 1 puts
                    // every row into one group labelled "1". Dynamic LINQ's "it" makes each group
                    // hold the whole inspection row, and the projection names the key and count so
                    // the loop below can read them by reflection.
                    results = field.GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it").Select("new (Key as myLabel, Count() as myCount)");
                }
                else
                {
                    try
                    {
                        // Each value is read into memory and converted to DateTime by parsing its
                        // string form. Null values are skipped, so they are not counted.
                        var dates = new List<DateTime>();
                        foreach (var result in field.Select(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it"))
                        {
                            if (result != null)
                              dates.Add(DateTime.Parse(result.ToString()));
                        }
                        // Each bucket moves a date to the start of its period; Month turns the
                        // 17th at 14:30 into the 1st at midnight. Week shifts a date by one day
                        // minus its day-of-week number, so a Wednesday (3) moves back two days to
                        // Monday and keeps its time. Any other period leaves dates unchanged.
                        switch (dateGroupBy)
                        {
                            case "Day":
                                dates = dates.Select(d => new DateTime(d.Year, d.Month, d.Day)).OrderBy(d => d).ToList();
                                break;
                            case "Week":
                                dates = dates.Select(d => d.AddDays(((int)d.DayOfWeek * -1) + 1)).OrderBy(d => d).ToList();
                                break;
                            case "Month":
                                dates = dates.Select(d => new DateTime(d.Year, d.Month, 1)).OrderBy(d => d).ToList();
                                break;
                            case "Year":
                                dates = dates.Select(d => new DateTime(d.Year, 1, 1)).OrderBy(d => d).ToList();
                                break;
                            default:
                                break;
                        }

                        // Grouping on d.Date drops the time of day, so Week buckets and
                        // unrecognised periods both end up grouped by calendar day.
                        results = dates.AsQueryable().GroupBy(d => d.Date).Select("new (Key as myLabel, Count() as myCount)");
                    }
                    catch (Exception)
                    {
                        // If reading, parsing or bucketing throws, the count falls back to
                        // grouping the raw field values in the database.
                        results = field.GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it")
                            .Select("new (Key as myLabel, Count() as myCount)");
                    }
                }

                foreach (var result in results)
                {
                    Type type = result.GetType();
                    var label = type.GetProperty("myLabel").GetValue(result);
                    string strLabel;
                    // When dateGroupBy is set, DateTime labels are formatted as short dates. A
                    // label that is not a DateTime (including a non-date field) uses its string
                    // form.
                    if (!string.IsNullOrWhiteSpace(dateGroupBy) && label is DateTime)
                    {
                        strLabel = (label as DateTime?)?.ToString("d");
                    }
                    else
                    {
                        strLabel = label?.ToString();
                    }

                    var count = (int)type.GetProperty("myCount").GetValue(result);
                    // A null label is stored under the empty string.
                    toReturn.Add(strLabel ?? string.Empty, count);
                }
                return toReturn;
            }
        }

        /// <summary>
        /// Lists every inspection element with no shop filter, together with the display name and
        /// description from its element description, materialised before the context closes.
        /// </summary>
        public IEnumerable<InspectionDefinitionElement> GetInspectionDefinitionsElements()
        {
            using (var context = Database.getEntities())
            {
                var toReturn = context.ComponentInspectionElements.Select(e =>
                    new InspectionDefinitionElement
                    {
                        ElementId = e.ElementID,
                        DisplayNameId = e.ElementDescription.DisplayName,
                        DescriptionId = e.ElementDescription.Description
                    }).ToList();

                return toReturn;
            }
        }

        /// <summary>
        /// Returns the definitions of this shop, or of every shop when the shop code is null, with
        /// their element settings, read without change tracking.
        /// </summary>
        public IEnumerable<InspectionDefinitionViewModel> GetInspectionDefinitions()
        {
            using (var context = Database.getEntities())
            {
                var query = context.ComponentInspectionDefinitions.AsNoTracking().Where(i => i.AARShopCode == _aarShopCode || _aarShopCode == null);
                var toReturn = query.Select(dbResult => new ComponentInspectionDefinitionViewModel
                {
                    Id = dbResult.Id,
                    Name = dbResult.Name,
                    AARShopCode = dbResult.AARShopCode,
                    Description = dbResult.Description,
                    ComponentTypeName = dbResult.ComponentTypeName,
                    Elements =
                        dbResult.ComponentInspectionDefinition_Elements.Select(
                            e =>
                                new InspectionDefinitionElement
                                {
                                    ElementId = e.ElementID,
                                    DisplayNameId = e.ElementDescription.DisplayName,
                                    DescriptionId = e.ElementDescription.Description,
                                    EnforceRequirement = e.EnforceRequirement,
                                    LoadPreviousValue = e.LoadPreviousValue
                                }).ToList()
                }).ToList();

                return toReturn;
            }
        }

        /// <summary>
        /// Uses the same projection as GetInspectionDefinitions, limited further to one component
        /// type name by exact match.
        /// </summary>
        public IEnumerable<InspectionDefinitionViewModel> GetInspectionDefinitionsByComponentType(string componentType)
        {
            using (var context = Database.getEntities())
            {
                var query = context.ComponentInspectionDefinitions.AsNoTracking().Where(i => (i.AARShopCode == _aarShopCode || _aarShopCode == null) && i.ComponentTypeName == componentType);
                var toReturn = query.Select(dbResult => new ComponentInspectionDefinitionViewModel
                {
                    Id = dbResult.Id,
                    Name = dbResult.Name,
                    AARShopCode = dbResult.AARShopCode,
                    Description = dbResult.Description,
                    ComponentTypeName = dbResult.ComponentTypeName,
                    Elements =
                        dbResult.ComponentInspectionDefinition_Elements.Select(
                            e =>
                                new InspectionDefinitionElement
                                {
                                    ElementId = e.ElementID,
                                    DisplayNameId = e.ElementDescription.DisplayName,
                                    DescriptionId = e.ElementDescription.Description,
                                    EnforceRequirement = e.EnforceRequirement,
                                    LoadPreviousValue = e.LoadPreviousValue
                                }).ToList()
                }).ToList();

                return toReturn;
            }
        }

        /// <summary>
        /// Finds the first definition with this name in the shop, or returns null when there is
        /// none. The element list is built while the context is still open, because it reads
        /// through the entity's navigation collection.
        /// </summary>
        public InspectionDefinitionViewModel GetInspectionDefinition(string name)
        {
            using (var context = Database.getEntities())
            {
                var dbResult = context.ComponentInspectionDefinitions.FirstOrDefault(i => (i.AARShopCode == _aarShopCode || _aarShopCode == null) && i.Name == name);

                if (dbResult == null) return null;

                ComponentInspectionDefinitionViewModel toReturn = new ComponentInspectionDefinitionViewModel();
                toReturn.Id = dbResult.Id;
                toReturn.Name = dbResult.Name;
                toReturn.AARShopCode = dbResult.AARShopCode;
                toReturn.Description = dbResult.Description;
                toReturn.ComponentTypeName = dbResult.ComponentTypeName;
                toReturn.Elements = dbResult.ComponentInspectionDefinition_Elements.Select(
                    e =>
                        new InspectionDefinitionElement
                        {
                            ElementId = e.ElementID,
                            DisplayNameId = e.ElementDescription.DisplayName,
                            DescriptionId = e.ElementDescription.Description,
                            EnforceRequirement = e.EnforceRequirement,
                            LoadPreviousValue = e.LoadPreviousValue
                        }).ToList();
                return toReturn;
            }
        }

        /// <summary>
        /// Looks the definition up by Id alone, with no shop filter, so a definition from any shop
        /// can be returned.
        /// </summary>
        public InspectionDefinitionViewModel GetInspectionDefinition(Guid id)
        {
            using (var context = Database.getEntities())
            {
                var dbResult = context.ComponentInspectionDefinitions.FirstOrDefault(i => i.Id == id);

                if (dbResult == null) return null;

                ComponentInspectionDefinitionViewModel toReturn = new ComponentInspectionDefinitionViewModel();
                toReturn.Id = dbResult.Id;
                toReturn.Name = dbResult.Name;
                toReturn.AARShopCode = dbResult.AARShopCode;
                toReturn.Description = dbResult.Description;
                toReturn.ComponentTypeName = dbResult.ComponentTypeName;
                toReturn.Elements = dbResult.ComponentInspectionDefinition_Elements.Select(
                    e =>
                        new InspectionDefinitionElement
                        {
                            ElementId = e.ElementID,
                            DisplayNameId = e.ElementDescription.DisplayName,
                            DescriptionId = e.ElementDescription.Description,
                            EnforceRequirement = e.EnforceRequirement,
                            LoadPreviousValue = e.LoadPreviousValue
                        }).ToList();
                return toReturn;
            }
        }

        /// <summary>
        /// Upserts one definition by Id and reconciles its element links with the view model. Links
        /// missing from the view model are removed, new ones are added, and every remaining link
        /// takes the view model's flags. Inputs that are not ComponentInspectionDefinitionViewModel
        /// are ignored. Everything commits in one SaveChanges.
        /// </summary>
        public void SaveDefinition(InspectionDefinitionViewModel definitionVm)
        {
            using (var context = Database.getEntities())
            {
                ComponentInspectionDefinitionViewModel inspectionVm = definitionVm as ComponentInspectionDefinitionViewModel;
                if (inspectionVm == null) return;

                ComponentInspectionDefinition inspectionDb = context.ComponentInspectionDefinitions.FirstOrDefault(i => i.Id == inspectionVm.Id);
                if (inspectionDb == null)
                {
                    // The shop code is set only when the row is created; an update leaves the
                    // stored shop unchanged. A supplied Id with no matching row becomes the new
                    // row's key. Without one, the key is left to the entity and the database.
                    inspectionDb = new ComponentInspectionDefinition
                    {
                        AARShopCode = inspectionVm.AARShopCode
                    };
                    if (inspectionVm.Id != null) inspectionDb.Id = inspectionVm.Id.Value;
                    context.ComponentInspectionDefinitions.Add(inspectionDb);
                }

                inspectionDb.Name = inspectionVm.Name;
                inspectionDb.ComponentTypeName = inspectionVm.ComponentTypeName;
                inspectionDb.Description = inspectionVm.Description;

                //Determine which elements are no longer associated with this inspection definition 
                foreach (ComponentInspectionDefinition_Elements elemDb in inspectionDb.ComponentInspectionDefinition_Elements.ToList())
                {
                    // Matching is by ElementID, so a link whose id is still in the view model is
                    // kept and updated in place below rather than recreated.
                    InspectionDefinitionElement allElem =
                        inspectionVm.Elements.FirstOrDefault(
                            e => e.ElementId == elemDb.ElementID);
                    //this element no longer associated with this	inspection, remove from DB
                    if (allElem == null)
                    {
                        inspectionDb.ComponentInspectionDefinition_Elements.Remove(elemDb);
                    }
                }

                //Now determine if any newly created elements exist
                foreach (InspectionDefinitionElement elem in inspectionVm.Elements)
                {
                    ComponentInspectionDefinition_Elements elemFound =
                            inspectionDb.ComponentInspectionDefinition_Elements.FirstOrDefault(i => i.ElementID == elem.ElementId);
                    if (elemFound == null)
                    {
                        elemFound = new ComponentInspectionDefinition_Elements();
                        inspectionDb.ComponentInspectionDefinition_Elements.Add(elemFound);
                    }

                    // Every link, new or existing, is pointed at this definition and takes its
                    // shop code, so element links carry the parent's shop.
                    elemFound.ElementID = elem.ElementId;
                    elemFound.ComponentInspectionDefinition = inspectionDb;
                    elemFound.AARShopCode = inspectionDb.AARShopCode;
                    elemFound.EnforceRequirement = elem.EnforceRequirement;
                    elemFound.LoadPreviousValue = elem.LoadPreviousValue;
                }

                context.SaveChanges();

                // A new definition's key is known only after SaveChanges, so it is copied back to
                // the caller's view model here. A view model that arrived with an Id keeps it.
                if (inspectionVm.Id == null)
                {
                    inspectionVm.Id = inspectionDb.Id;
                }
            }
        }

        /// <summary>
        /// Imports a batch of definitions, matching each one to a stored definition by Name across
        /// all shops rather than by Id. Elements with a blank ElementId are ignored in both the
        /// removal pass and the add pass. The shop code and component type are set only on newly
        /// created rows.
        /// </summary>
        public void SaveDefinitions(IEnumerable<InspectionDefinitionViewModel> definitions)
        {
            using (var context = Database.getEntities())
            {
                var allLocalDefs = context.ComponentInspectionDefinitions.ToList();
                foreach (InspectionDefinitionViewModel definitionVm in definitions)
                {
                    ComponentInspectionDefinitionViewModel inspectionVm = definitionVm as ComponentInspectionDefinitionViewModel;
                    // An entry that is not a component inspection definition is skipped without
                    // stopping the batch.
                    if (inspectionVm == null) continue;

                    ComponentInspectionDefinition inspectionDb = context.ComponentInspectionDefinitions.FirstOrDefault(i => i.Name == inspectionVm.Name);
                    if (inspectionDb == null)
                    {
                        inspectionDb = new ComponentInspectionDefinition()
                        {
                            AARShopCode = inspectionVm.AARShopCode,
                            ComponentTypeName = inspectionVm.ComponentTypeName
                        };
                        context.ComponentInspectionDefinitions.Add(inspectionDb);
                    }

                    inspectionDb.Name = inspectionVm.Name;
                    inspectionDb.Description = inspectionVm.Description;

                    //determine if some elements associated with this inspection definition in the database, but not on client device
                    foreach (ComponentInspectionDefinition_Elements elemDb in inspectionDb.ComponentInspectionDefinition_Elements.ToList())
                    {
                        // Blank ids in the view model never match, so they cannot keep a stored
                        // link in place.
                        InspectionDefinitionElement elemVm =
                            inspectionVm.Elements.FirstOrDefault(
                                e => !string.IsNullOrWhiteSpace(e.ElementId) && e.ElementId == elemDb.ElementID);
                        //this element no longer associated with this	inspection, remove from DB
                        if (elemVm == null)
                        {
                            inspectionDb.ComponentInspectionDefinition_Elements.Remove(elemDb);
                        }
                    }

                    //Now determine if any newly created elements exist
                    foreach (InspectionDefinitionElement elem in inspectionVm.Elements.Where(e => !string.IsNullOrWhiteSpace(e.ElementId)))
                    {
                        ComponentInspectionDefinition_Elements elemFound =
                                inspectionDb.ComponentInspectionDefinition_Elements.FirstOrDefault(i => i.ElementID == elem.ElementId);
                        if (elemFound == null)
                        {
                            elemFound = new ComponentInspectionDefinition_Elements();
                            inspectionDb.ComponentInspectionDefinition_Elements.Add(elemFound);
                        }

                        elemFound.ElementID = elem.ElementId;
                        elemFound.ComponentInspectionDefinition = inspectionDb;
                        elemFound.AARShopCode = inspectionDb.AARShopCode;
                        elemFound.EnforceRequirement = elem.EnforceRequirement;
                        elemFound.LoadPreviousValue = elem.LoadPreviousValue;
                    }
                    // Changes are committed after each definition, so definitions earlier in the
                    // batch stay saved if a later one throws.
                    context.SaveChanges();
                }
            }
        }

        /// <summary>
        /// Removes the definition after clearing its element links. It does nothing for other view
        /// model types, or when the Id is not found.
        /// </summary>
        public void DeleteDefinition(InspectionDefinitionViewModel definitionVm)
        {
            using (var context = Database.getEntities())
            {
                ComponentInspectionDefinitionViewModel componentInspection = definitionVm as ComponentInspectionDefinitionViewModel;
                if (componentInspection == null) return;

                ComponentInspectionDefinition inspectionDb = context.ComponentInspectionDefinitions.FirstOrDefault(i => i.Id == componentInspection.Id);
                if (inspectionDb == null) return;
                // The links are cleared from the collection before the definition is removed, and
                // both changes go to the database in the one SaveChanges below.
                inspectionDb.ComponentInspectionDefinition_Elements.Clear();
                context.ComponentInspectionDefinitions.Remove(inspectionDb);

                context.SaveChanges();
            }
        }

        /// <summary>
        /// True when a definition with this Id exists and is referenced by at least one assembly
        /// definition link or recorded inspection. Returns false for an unknown Id.
        /// </summary>
        public bool InUse(InspectionDefinitionViewModel definitionVm)
        {
            using (var context = Database.getEntities())
            {
                return context.ComponentInspectionDefinitions.Any(d => d.Id == definitionVm.Id
                                                               && (d.AssemblyInspectionDefinition_ComponentInspections.Any() ||
                                                                   d.ComponentInspections.Any()));
            }
        }

        /// <summary>
        /// Updates an inspection by Id, or creates one when the view model has no Id. It then
        /// copies the header fields, reconciles the element values and commits once. Inputs that
        /// are not ComponentInspectionViewModel are ignored.
        /// </summary>
        public void SaveInspection(InspectionViewModel inspectionVm)
        {
            ComponentInspectionViewModel vm = inspectionVm as ComponentInspectionViewModel;
            if (vm == null) return;
            using (var context = Database.getEntities())
            {
                ComponentInspection toSave = context.ComponentInspections.FirstOrDefault(bd => bd.ID == vm.Id);
                if (toSave == null)
                {
                    // A non-null Id with no matching row throws. A null Id creates a new
                    // inspection of the view model's component.
                    if (vm.Id != null)
                    {
                        throw new IndexOutOfRangeException(string.Format("No inspection with ID: {0} found in database.  Cannot update inspection.", vm.Id));
                    }
                    toSave = new ComponentInspection();
                    // A missing ComponentId becomes Guid.Empty through GetValueOrDefault.
                    toSave.ComponentID = vm.ComponentId.GetValueOrDefault();
                    context.ComponentInspections.Add(toSave);
                }

                toSave.UserName = vm.Operator;
                toSave.MachineNumber = vm.MachineNumber;
                toSave.AARShopCode = vm.AarShopCode;
                toSave.ComponentInspectionDefinitionId = vm.InspectionDefinitionId;
                // Timestamp is set by the database; ComponentID is written only on creation.
                toSave.Shift = vm.Shift;

                // Element changes are made on the tracked entity before SaveChanges, so the header
                // and elements are committed together.
                UpdateInspectionElements(toSave, vm);
                context.SaveChanges();
            }
        }

        /// <summary>
        /// Reconciles stored element rows with a list of elements. A non-empty value adds a row or
        /// overwrites the existing one; an empty or null value removes the row if present. Existing
        /// rows are found through their ElementDescription, so a row without a description is never
        /// matched.
        /// </summary>
        private void UpdateInspectionElements(ComponentInspection inspection, List<Element> elements)
        {
            foreach (Element elem in elements)
            {
                //Determine if we need to update
                if (!string.IsNullOrEmpty(elem.Value))
                {
                    //We need to UPDATE or ADD
                    var element =
                        inspection.ComponentInspectionElements.FirstOrDefault(
                            ce => (ce.ElementDescription != null) && (ce.ElementDescription.ElementID == elem.ElementId));
                    if (element == null)
                    {
                        inspection.ComponentInspectionElements.Add(
                            new ComponentInspectionElement
                            {
                                AARShopCode = inspection.AARShopCode,
                                ElementID = elem.ElementId,
                                Value = elem.Value
                            });
                    }
                    else
                    {
                        element.Value = elem.Value;
                    }
                }
                else
                {
                    //We need to REMOVE if it exists, else do nothing
                    var element =
                        inspection.ComponentInspectionElements.FirstOrDefault(
                            ce => (ce.ElementDescription != null) && (ce.ElementDescription.ElementID == elem.ElementId));
                    if (element != null)
                    {
                        inspection.ComponentInspectionElements.Remove(element);
                    }
                }
            }
        }

                /// <summary>
                /// Performs the same reconciliation as the list overload, driven by the view
                /// model's Elements; this is the overload SaveInspection calls. New rows take the
                /// inspection's shop code.
                /// </summary>
                private void UpdateInspectionElements(ComponentInspection inspection, ComponentInspectionViewModel inspectionVm)
                {
                    foreach (ElementViewModel elem in inspectionVm.Elements)
                    {
                        //Determine if we need to update
                        if (!string.IsNullOrEmpty(elem.Value))
                        {
                            //We need to UPDATE or ADD
                            var element =
                                inspection.ComponentInspectionElements.FirstOrDefault(
                                    ce => (ce.ElementDescription != null) && (ce.ElementDescription.ElementID == elem.ElementId));
                            if (element == null)
                            {
                                inspection.ComponentInspectionElements.Add(
                                    new ComponentInspectionElement
                                    {
                                        AARShopCode = inspection.AARShopCode,
                                        ElementID = elem.ElementId,
                                        Value = elem.Value
                                    });
                            }
                            else
                            {
                                element.Value = elem.Value;
                            }
                        }
                        else
                        {
                            //We need to REMOVE if it exists, else do nothing
                            var element =
                                inspection.ComponentInspectionElements.FirstOrDefault(
                                    ce => (ce.ElementDescription != null) && (ce.ElementDescription.ElementID == elem.ElementId));
                            if (element != null)
                            {
                                inspection.ComponentInspectionElements.Remove(element);
                            }
                        }
                    }
                }
        /// <summary>
        /// Builds a view model for each inspection of the component, in the order the database
        /// returns them. Each view model is constructed from the inspection's definition, and its
        /// elements are then filled from stored rows by ElementId. Elements with no stored row get
        /// null, and j tracks the position of the model just added.
        /// </summary>
        public IEnumerable<ComponentInspectionViewModel> GetInspectionByComponentId(Guid componentId)
        {
            using (var context = Database.getEntities())
            {
                var inspectionsDb = context.ComponentInspections.Where(i => i.ComponentID == componentId).ToList();
                if (inspectionsDb == null) return null;

                List<ComponentInspectionViewModel> toReturn = new List<ComponentInspectionViewModel>();
                int j = 0;
                foreach (ComponentInspection i in inspectionsDb)
                {
                    toReturn.Add(new ComponentInspectionViewModel(i.AARShopCode, i.MachineNumber, i.UserName, i.ComponentInspectionDefinition.Id, i.ComponentID));
                    toReturn[j].Id = i.ID;

                    foreach (ElementViewModel element in toReturn[j].Elements)
                    {
                        var elementDb = i.ComponentInspectionElements.FirstOrDefault(e => e.ElementID == element.ElementId);
                        element.Value = elementDb == null ? null : elementDb.Value;
                    }

                    // The Timestamp is copied after construction because the constructor takes no
                    // timestamp.
                    toReturn[j].Timestamp = i.Timestamp;
                    j++;
                }

                return toReturn.ToList();
            }
        }

        /// <summary>
        /// Returns null when no inspection has this Id. Otherwise it returns a view model built the
        /// same way as in GetInspectionByComponentId.
        /// </summary>
        public InspectionViewModel GetInspection(Guid id)
        {
            using (var context = Database.getEntities())
            {
                var inspectionDb = context.ComponentInspections.FirstOrDefault(i => i.ID == id);

                if (inspectionDb == null) return null;

                ComponentInspectionViewModel toReturn = new ComponentInspectionViewModel(inspectionDb.AARShopCode, inspectionDb.MachineNumber, inspectionDb.UserName,
                    inspectionDb.ComponentInspectionDefinition.Id, inspectionDb.ComponentID);
                toReturn.Id = inspectionDb.ID;
                foreach (ElementViewModel elem in toReturn.Elements)
                {
                    var elementDb = inspectionDb.ComponentInspectionElements.FirstOrDefault(e => e.ElementID == elem.ElementId);
                    elem.Value = elementDb == null ? null : elementDb.Value;
                }
                toReturn.Timestamp = inspectionDb.Timestamp;
                return toReturn;
            }
        }

        /// <summary>
        /// Works like GetInspection but is typed as ComponentInspectionViewModel.
        /// </summary>
        public ComponentInspectionViewModel GetComponentInspection(Guid id)
        {
            using (var context = Database.getEntities())
            {
                var inspectionDb = context.ComponentInspections.FirstOrDefault(i => i.ID == id);

                if (inspectionDb == null) return null;

                ComponentInspectionViewModel toReturn = new ComponentInspectionViewModel(inspectionDb.AARShopCode, inspectionDb.MachineNumber, inspectionDb.UserName,
                    inspectionDb.ComponentInspectionDefinition.Id, inspectionDb.ComponentID);
                toReturn.Id = inspectionDb.ID;
                foreach (ElementViewModel elem in toReturn.Elements)
                {
                    var elementDb = inspectionDb.ComponentInspectionElements.FirstOrDefault(e => e.ElementID == elem.ElementId);
                    elem.Value = elementDb == null ? null : elementDb.Value;
                }
                toReturn.Timestamp = inspectionDb.Timestamp;
                return toReturn;
            }
        }

        /// <summary>
        /// Pre-fills the elements flagged LoadPreviousValue in the given definition with the
        /// component's most recent stored value from any of its inspections. Elements that are not
        /// flagged, or that have no earlier value, keep their values. The passed objects are
        /// changed in place and also returned. If the definition is not found in this shop, nothing
        /// is pre-filled.
        /// </summary>
        public IEnumerable<InspectionElementViewModel> GetLastInspectionValues(Guid componentId, IEnumerable<InspectionElementViewModel> elements, Guid definition)
        {
            List<InspectionElementViewModel> toReturn = new List<InspectionElementViewModel>();
            using (var context = Database.getEntities())
            {
                var inspectionDefinition =
                    context.ComponentInspectionDefinitions.FirstOrDefault(d => (d.AARShopCode == _aarShopCode || _aarShopCode == null) && d.Id == definition);

                List<ComponentInspectionDefinition_Elements> loadPrevious =
                    inspectionDefinition == null
                        ? null
                        : inspectionDefinition.ComponentInspectionDefinition_Elements.Where(e => e.LoadPreviousValue).ToList();

                var previous =
                    context.ComponentInspections.Where(i => i.ComponentID == componentId).OrderByDescending(i => i.Timestamp);
                // All element rows of the component's inspections are loaded once, newest
                // inspection first, so the FirstOrDefault below takes the value from the latest
                // inspection that recorded the element. If inspections at 09:00 and 10:00 both
                // hold element X, the 10:00 value is used; if only the 09:00 one does, that value
                // is used.
                var previousElements = previous.SelectMany(i => i.ComponentInspectionElements).OrderByDescending(e => e.ComponentInspection.Timestamp).ToList();

                foreach (InspectionElementViewModel element in elements)
                {
                    if (loadPrevious != null && loadPrevious.Any(e => e.ElementID == element.ElementId))
                    {
                        var prevElement =
                            previousElements.FirstOrDefault(e => e.ElementID == element.ElementId);

                        if (prevElement != null)
                        {
                            element.Value = prevElement.Value;
                        }
                    }
                    toReturn.Add(element);
                }
                return toReturn;
            }
        }

        /// <summary>
        /// Writes per-element requirement settings. A required element sets its flag to true and
        /// stores a default value when one is given. A non-required element sets its flag to false
        /// and clears its value. For element id X the keys are InspectionRequirements\X and
        /// InspectionRequirements\X\Value.
        /// </summary>
        public void SetElementMachineSettings(IEnumerable<ElementMachineSetting> settings)
        {
            using (var context = Database.getEntities())
            {
                foreach (ElementMachineSetting setting in settings)
                {
                    if (setting.Required)
                    {
                        Settings.Set(@"InspectionRequirements\" + setting.ElementId, true);
                        // A required element with a blank default leaves any earlier stored value
                        // in place.
                        if (!String.IsNullOrWhiteSpace(setting.DefaultValue))
                        {
                            Settings.Set(@"InspectionRequirements\" + setting.ElementId + @"\Value", setting.DefaultValue);
                        }
                    }
                    else
                    {
                        Settings.Set(@"InspectionRequirements\" + setting.ElementId, false);
                        Settings.Set(@"InspectionRequirements\" + setting.ElementId + @"\Value", null);
                    }
                }
                // Commits through the context's SaveChanges overload that takes the current user's
                // name.
                context.SaveChanges(CurrentUser.Username);
            }
        }
    }
}
