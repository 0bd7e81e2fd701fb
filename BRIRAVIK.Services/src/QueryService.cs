/*
 * Loads saved query rows from the database, turns them into IQuery objects, and adds default
 * top-level queries for component types, shipment directions, work-order statuses, inspection
 * definitions and queues, saving each default it creates. The cached list in _queries is filled
 * lazily by the Queries getter and rebuilt from the database after every save, delete or update.
 * GetQueryGroups and the recursive GetChildren turn that cache into grouped PocoQuery trees for
 * display. The PocoQuery-based SaveQuery and UpdateQueries write edited trees back, storing
 * display names as resources keyed by each query's ID.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using DataQuery = BRIRAVIK.Data.Query;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using ShipmentStatus = BRIRAVIK.Data.ShipmentStatus;


namespace BRIRAVIK.Services
{
    /// <summary>
    /// Each instance keeps its own in-memory list of IQuery objects. Every write method clears that
    /// list and reloads it, so reads after a write match the database.
    /// </summary>
    public class QueryService : IQueryService
    {
        #region Fields

        /// <summary>
        /// Null means not loaded yet. The Queries getter treats null as a signal to reload, and the
        /// write methods set it to null before reloading.
        /// </summary>
        private List<IQuery> _queries;
        /// <summary>
        /// Pairs each database row touched during one UpdateQueries call with the PocoQuery whose
        /// names must be written as resources. UpdateQueries and AddChildQuery fill it. A row may
        /// appear only once, because Dictionary.Add rejects duplicate keys.
        /// </summary>
        private Dictionary<DataQuery, PocoQuery> UpdatedQueries;

        #endregion Fields

        /// <summary>
        /// Does no work; loading waits until Queries is first read.
        /// </summary>
        public QueryService()
        {
        }

        #region Properties

        public List<IQuery> Queries
        {
            get
            {
                // Lazy load: the first read runs GetQueries, which installs a new list through the
                // setter. If GetQueries fails before that assignment, it logs the error and this
                // getter returns null.
                if (_queries == null)
                    GetQueries();
                return _queries;
            }
            // GetQueries installs its new list through this setter.
            set { _queries = value; }
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Rebuilds the list in stages. Saved rows become queries, then each source of defaults
        /// adds a top-level query for every item that lacks one, and a last pass links parents by
        /// ParentID. An exception outside the per-row try ends the rebuild and is logged, leaving
        /// whatever was added so far.
        /// </summary>
        public void GetQueries()
        {
            try
            {
                // Each call opens its own context. SaveQuery calls made from inside this block
                // open their own contexts.
                using (var db = Database.getEntities())
                {
                    // Assigning through the property replaces the cache before any row is read, so
                    // a later failure leaves a partial list rather than the previous one.
                    Queries = new List<IQuery>();
                    // Rows are read into memory once. The same list is used in the final pass to
                    // restore parent links.
                    var TheQueries = db.Queries.ToList();
                    var resourceService = ServiceLocator.Instance.GetService<IResourceService>();
                    foreach (var customQuery in TheQueries)
                    {
                        // Each row has its own try, so a failing row is logged and the remaining
                        // rows still load.
                        try
                        {
                            // Display names are stored as resources under the row's Name and
                            // FullName keys. A row with either resource missing is skipped and
                            // logged.
                            var longName = resourceService.GetValue(customQuery.FullName, null);
                            var shortName = resourceService.GetValue(customQuery.Name, null);
                            QueryType type;
                            // The stored type is upper-cased and WHEELSET is replaced by ASSEMBLY
                            // before a case-insensitive parse, so a row typed "WheelSet" loads as
                            // QueryType.Assembly. A type that fails to parse goes to the same
                            // logging branch as missing names.
                            if (longName != null && shortName != null && Enum.TryParse((customQuery.Type.ToUpper().Replace("WHEELSET", "ASSEMBLY")), true, out type))
                            {
                                // CreateQuery returns null for any type it has no case for, and
                                // such rows are dropped without logging.
                                var q = CreateQuery(type, customQuery.Value, customQuery.ComponentTypeName);
                                if (q != null)
                                {
                                    // Parent is not set here. It is linked in the last pass,
                                    // because the parent may appear later in the list.
                                    q.ID = customQuery.ID;
                                    q.LongName = longName;
                                    q.ShortName = shortName;
                                    q.ShowOnDashBoard = customQuery.Default;
                                    Queries.Add(q);
                                }
                            }
                            else
                            {
                                Logger.LogError("Query resource name cannot be found: Name = " + shortName +
                                                "; FullName = " + longName);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogException(ex);
                        }
                    }

                    // Assembly types produce top-level Component queries, one per type name that
                    // has no query yet.
                    var assemblyTypes = ServiceLocator.Instance.GetService<IComponentService>().GetAssemblyTypes();
                    if (assemblyTypes != null && assemblyTypes.Any())
                    {
                        foreach (var ct in assemblyTypes)
                        {
                            // Parents are linked only at the end, so Parent is still null on every
                            // query loaded from a row. As a result, any loaded Component query
                            // with this type name counts as existing.
                            var query =
                                Queries.FirstOrDefault(
                                    x =>
                                        x.Parent == null && x.QueryType == QueryType.Component &&
                                        x.ComponentTypeName == ct.Name);
                            if (query != null)
                                continue;
                            // Example: a type named Bogie gives the predicate
                            // Component.ComponentTypeName == "Bogie" with a trailing space.
                            // ComponentTypeName is set to Bogie, which is the key that later
                            // lookups match on.
                            var add = CreateQuery(QueryType.Component, "Component.ComponentTypeName == \"" + ct.Name + "\" ", ct.Name);
                            if (add != null)
                            {
                                // Defaults get a new Guid, and SaveQuery derives their resource
                                // keys from it.
                                add.ID = Guid.NewGuid();
                                add.LongName = "All " + ct.Description;
                                add.ShortName = ct.Description ?? "";
                                Queries.Add(add);
                                // SaveQuery persists the query and then reruns GetQueries, which
                                // replaces the list. The remaining iterations read that rebuilt
                                // list through the property.
                                SaveQuery(add);
                            }

                        }
                    }

                    // Sub-component types follow the same pattern but make Assembly queries, whose
                    // predicate has no Component. prefix, for example ComponentTypeName == "Axle".
                    foreach (var ct in ServiceLocator.Instance.GetService<IComponentService>().GetSubComponentTypes())
                    {
                        var query =
                            Queries.FirstOrDefault(
                                x =>
                                    x.Parent == null && x.QueryType == QueryType.Assembly &&
                                    x.ComponentTypeName == ct.Name);
                        if (query != null)
                            continue;
                        var add = CreateQuery(QueryType.Assembly, "ComponentTypeName == \"" + ct.Name + "\"", ct.Name);
                        if (add != null)
                        {
                            add.ID = Guid.NewGuid();
                            add.LongName = "All " + ct.Description;
                            add.ShortName = ct.Description ?? "";
                            Queries.Add(add);
                            SaveQuery(add);
                        }
                    }

                    var shipments = ServiceLocator.Instance.GetService<IShipmentService>().GetShipmentTypes();
                    if (shipments != null && shipments.Any())
                    {
                        // Defaults are made per shipment direction, not per shipment type.
                        // Example: three types with directions In, In and Out give two directions
                        // after Distinct.
                        var dirs = shipments.Select(x => x.Direction.ToString()).Distinct();
                        foreach (var dir in dirs)
                        {
                            // The direction text is stored in ComponentTypeName, and it is the key
                            // matched here.
                            var query =
                                Queries.FirstOrDefault(
                                    x =>
                                        x.Parent == null && x.QueryType == QueryType.Shipment &&
                                        x.ComponentTypeName == dir);
                            // Status children are created only in the pass that creates the
                            // direction query. A direction that already has a top-level query gets
                            // no new status children.
                            if (query == null)
                            {
                                var add = CreateQuery(QueryType.Shipment, "Direction == \"" + dir + "\"", dir);
                                if (add != null)
                                {
                                    add.ID = Guid.NewGuid();
                                    add.LongName = "All " + dir + " Shipments";
                                    add.ShortName = dir ?? "";
                                    Queries.Add(add);
                                    SaveQuery(add);
                                }
                                // Adds one child per ShipmentStatus name, so with N statuses each
                                // new direction adds N+1 saved rows.
                                foreach (var status in Enum.GetNames(typeof(ShipmentStatus)))
                                {
                                    // Status queries sit under their direction's query, whose
                                    // predicate narrows them to that direction.
                                    var statusQuery = CreateQuery(QueryType.Shipment, "Status == \"" + status + "\"", dir);
                                    if (statusQuery != null)
                                    {
                                        statusQuery.ID = Guid.NewGuid();
                                        // Parent is set before SaveQuery so that the row stores
                                        // the direction query's ID as its ParentID.
                                        statusQuery.Parent = add;
                                        statusQuery.LongName = status + " " + dir + " Shipments";
                                        statusQuery.ShortName = status ?? "";
                                        Queries.Add(statusQuery);
                                        SaveQuery(statusQuery);
                                    }
                                }
                            }
                        }
                    }

                    // Work-order defaults are added only if this call returns any maintenance work
                    // orders for the current user's shop. The orders themselves are not read.
                    var orders = ServiceLocator.Instance.GetService<IAssemblyService>()
                        .GetWorkOrders(CurrentUser.AARShopCode, false, (int) WorkOrderType.Maintenance);
                    if (orders != null && orders.Any())
                    {
                        // Adds one top-level WorkOrder query per WorkOrderStatus name. The status
                        // name is stored in ComponentTypeName as the match key.
                        foreach (var status in Enum.GetNames(typeof(WorkOrderStatus)))
                        {
                            var query =
                                Queries.FirstOrDefault(
                                    x =>
                                        x.Parent == null && x.QueryType == QueryType.WorkOrder &&
                                        x.ComponentTypeName == status);
                            if (query != null)
                                continue;
                            // For a status S, this gives the predicate Status == "S", ShortName S
                            // and LongName All S Work Orders.
                            var add = CreateQuery(QueryType.WorkOrder, "Status == \"" + status + "\"", status);
                            if (add != null)
                            {
                                add.ID = Guid.NewGuid();
                                add.ShortName = status ?? "";
                                add.LongName = "All " + status + " Work Orders";
                                Queries.Add(add);
                                SaveQuery(add);
                            }
                        }
                    }
                    // Inspection defaults carry no ComponentTypeName, so they are matched on the
                    // predicate text, ignoring case.
                    var definitions = ServiceLocator.Instance.GetService<IMachineInspectionService>().GetInspectionDefinitions();
                    if (definitions != null && definitions.Any())
                    {
                        foreach (var definition in ServiceLocator.Instance.GetService<IMachineInspectionService>().GetInspectionDefinitions())
                        {
                            var query =
                                Queries.FirstOrDefault(
                                    x =>
                                        x.Parent == null && x.QueryType == QueryType.Inspection &&
                                        x.Value.Equals(string.Format("InspectionDefinitionId == Guid(\"{0}\")", definition.Id), StringComparison.OrdinalIgnoreCase));
                            if (query != null)
                                continue;
                            // The predicate built here must match the text in the lookup above,
                            // apart from case. Otherwise every load would treat the definition as
                            // lacking a query and add another default.
                            var add = CreateQuery(QueryType.Inspection, string.Format("InspectionDefinitionId == Guid(\"{0}\")", definition.Id), null);
                            if (add != null)
                            {
                                add.ID = Guid.NewGuid();
                                add.ShortName = definition.Name ?? "";
                                add.LongName = "All " + definition.Name + " Inspections";
                                Queries.Add(add);
                                SaveQuery(add);
                            }
                        }
                    }

                    // Queue defaults reuse the queue's own Id as the query ID, so they are looked
                    // up by ID instead of by name.
                    var queues = ServiceLocator.Instance.GetService<IQueueService>().GetAllQueues();
                    if (queues != null && queues.Any())
                    {
                        foreach (var queue in queues)
                        {
                            var query =
                                Queries.FirstOrDefault(
                                    x =>
                                        x.Parent == null && x.QueryType == QueryType.Queue &&
                                        x.ID == queue.Id);
                            if (query != null)
                                continue;
                            var value = string.Format("QueueId == Guid(\"{0}\")", queue.Id);
                            var add = CreateQuery(QueryType.Queue, value, queue.ComponentType);
                            if (add != null)
                            {
                                // queue.Id is read through Value, so it must be non-null here.
                                add.ID = queue.Id.Value;
                                add.ShortName = queue.Name ?? "";
                                add.LongName = "Queued in " + queue.Name + " ";
                                Queries.Add(add);
                                SaveQuery(add);
                            }
                        }
                    }

                    // Final pass: each query whose ID matches a row read at the start gets as
                    // Parent the cached query whose ID equals that row's ParentID, or null if none
                    // does. GetChildren later compares these Parent objects by reference.
                    foreach (var query in Queries)
                    {
                        var customQuery = TheQueries.FirstOrDefault(x => x.ID == query.ID);
                        if (customQuery != null)
                        {
                            var parentId = customQuery.ParentID;
                            query.Parent = Queries.FirstOrDefault(x => x.ID == parentId);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The error is logged and not rethrown, so callers of the Queries getter see
                // whatever list was built.
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Builds display groups in a fixed order: Assemblies, Components, Shipments, Work Orders,
        /// Machine Inspections, Queues. Each group holds one top-level entry per source item, taken
        /// from the matching cached query where one exists. This method only reads and saves
        /// nothing.
        /// </summary>
        public List<PocoQueryGroup> GetQueryGroups()
        {
            var groups = new List<PocoQueryGroup>();
            var assemblyTypes = ServiceLocator.Instance.GetService<IComponentService>().GetAssemblyTypes();
            if (assemblyTypes != null && assemblyTypes.Any())
            {
                var group = new PocoQueryGroup()
                {
                    Queries = new ObservableCollection<PocoQuery>(),
                    Name = "Assemblies",
                    Type = QueryType.Component
                };
                foreach (var ct in assemblyTypes)
                {
                    // The lookup mirrors the one in GetQueries. Now that parents are linked,
                    // Parent null here means a genuinely top-level query.
                    var query =
                        Queries.FirstOrDefault(
                            x =>
                                x.Parent == null && x.QueryType == QueryType.Component &&
                                x.ComponentTypeName == ct.Name);
                    // With no cached query, the entry uses generated text and a new Guid that is
                    // not saved. Its ID therefore changes on each call, and it has no children.
                    var pocoQuery = new PocoQuery
                    {
                        ComponentTypeName = query?.ComponentTypeName ?? ct.Name,
                        ShortName = query?.ShortName ?? ct.Description,
                        LongName = query?.LongName ?? ct.Description,
                        Value = query?.Value ?? "Component.ComponentTypeName == \"" + ct.Name + "\" ",
                        Type = QueryType.Component,
                        ID = query != null ? query.ID : Guid.NewGuid()
                    };
                    group.Queries.Add(pocoQuery);
                    // Children come from the cached tree below the matched query, turned into
                    // PocoQuery nodes whose Parent is this entry.
                    pocoQuery.Children = GetChildren(query, pocoQuery);
                }
                groups.Add(group);
            }

            // Unlike the other groups, Components is added even when there are no sub-component
            // types, which gives an empty group.
            var wheelGroup = new PocoQueryGroup() { Queries = new ObservableCollection<PocoQuery>(), Name = "Components", Type = QueryType.Assembly };
            foreach (var ct in ServiceLocator.Instance.GetService<IComponentService>().GetSubComponentTypes())
            {
                var query =
                Queries.FirstOrDefault(
                    x =>
                        x.Parent == null && x.QueryType == QueryType.Assembly &&
                        x.ComponentTypeName == ct.Name);
                var pocoQuery = new PocoQuery
                {
                    ComponentTypeName = query?.ComponentTypeName ?? ct.Name,
                    ShortName = query?.ShortName ?? ct.Description,
                    LongName = query?.LongName ?? ct.Description,
                    Value = query?.Value ?? "ComponentTypeName == \"" + ct.Name + "\" ",
                    Type = QueryType.Assembly,
                    ID = query != null ? query.ID : Guid.NewGuid()
                };
                wheelGroup.Queries.Add(pocoQuery);
                pocoQuery.Children = GetChildren(query, pocoQuery);
            }
            groups.Add(wheelGroup);

            var shipments = ServiceLocator.Instance.GetService<IShipmentService>().GetShipmentTypes();
            if (shipments != null && shipments.Any())
            {
                var group = new PocoQueryGroup() { Queries = new ObservableCollection<PocoQuery>(), Name = "Shipments", Type = QueryType.Shipment };
                var dirs = shipments.Select(x => x.Direction.ToString()).Distinct();
                foreach (var dir in dirs)
                {
                    var query =
                        Queries.FirstOrDefault(
                            x =>
                                x.Parent == null && x.QueryType == QueryType.Shipment &&
                                x.ComponentTypeName == dir);
                    // Directions without a cached top-level query are left out of the group.
                    if(query == null)
                        continue;
                    var pocoQuery = new PocoQuery
                    {
                        ShortName = query?.ShortName ?? dir ?? "",
                        LongName = query?.LongName ?? "All " + dir + " Shipments",
                        Value = query?.Value ?? "Direction == \"" + dir + "\" ",
                        Type = QueryType.Shipment,
                        ID = query == null
                            ? (Guid?) null
                            : query.ID,
                        ComponentTypeName = query?.ComponentTypeName ?? dir
                    };
                    group.Queries.Add(pocoQuery);
                    pocoQuery.Children = GetChildren(query, pocoQuery);
                }
                groups.Add(group);
            }

            // The Work Orders group appears when the current shop holds any maintenance license.
            // This is a different condition from the one GetQueries uses to create the work-order
            // defaults.
            var license =
                ServiceLocator.Instance.GetService<ILicenseService>()
                    .GetAllLicenses(CurrentUser.AARShopCode)
                    .Where(l => l.LicenseType == LicenseType.Maintenance);

            if (license != null && license.Any())
            {
                var group = new PocoQueryGroup() { Queries = new ObservableCollection<PocoQuery>(), Name = "Work Orders", Type = QueryType.WorkOrder };
                foreach (var status in Enum.GetNames(typeof(WorkOrderStatus)))
                {
                    var query =
                        Queries.FirstOrDefault(
                            x =>
                                x.Parent == null && x.QueryType == QueryType.WorkOrder &&
                                x.ComponentTypeName == status);

                    // A status with no saved query shows with a null ID. SaveQuery and
                    // UpdateQueries treat a null ID as unsaved and assign a new Guid.
                    var pocoQuery = new PocoQuery
                    {
                        ShortName = query?.ShortName ?? status ?? "",
                        LongName = query?.LongName ?? "All " + status + " Work Orders",
                        Value = query?.Value ?? "Status == \"" + status + "\" ",
                        Type = QueryType.WorkOrder,
                        ID = query == null
                            ? (Guid?) null
                            : query.ID,
                        ComponentTypeName = query?.ComponentTypeName ?? status
                    };
                    group.Queries.Add(pocoQuery);
                    pocoQuery.Children = GetChildren(query, pocoQuery);
                }
                groups.Add(group);
            }

            var definitions = ServiceLocator.Instance.GetService<IMachineInspectionService>().GetInspectionDefinitions();
            if (definitions != null && definitions.Any())
            {
                var group = new PocoQueryGroup()
                {
                    Queries = new ObservableCollection<PocoQuery>(),
                    Name = "Machine Inspections",
                    Type = QueryType.Inspection
                };
                foreach (var definition in definitions)
                {
                    // Uses the same text match as GetQueries, so the entry lines up with the
                    // default created there.
                    var query =
                        Queries.FirstOrDefault(
                            x =>
                                x.Parent == null && x.QueryType == QueryType.Inspection &&
                                x.Value.Equals(string.Format("InspectionDefinitionId == Guid(\"{0}\")", definition.Id), StringComparison.OrdinalIgnoreCase));

                    var pocoQuery = new PocoQuery
                    {
                        ShortName = query?.ShortName ?? definition.Name ?? "",
                        LongName = query?.LongName ?? "All " + definition.Name + " Inspections",
                        Value = query?.Value ?? string.Format("InspectionDefinitionId == Guid(\"{0}\")", definition.Id),
                        Type = QueryType.Inspection,
                        ID = query == null
                            ? (Guid?) null
                            : query.ID,
                        ComponentTypeName = query?.ComponentTypeName
                    };
                    group.Queries.Add(pocoQuery);
                    pocoQuery.Children = GetChildren(query, pocoQuery);
                }
                groups.Add(group);
            }

            var queues = ServiceLocator.Instance.GetService<IQueueService>().GetAllQueues();
            if (queues != null && queues.Any())
            {
                var group = new PocoQueryGroup()
                {
                    Queries = new ObservableCollection<PocoQuery>(),
                    Name = "Queues",
                    Type = QueryType.Queue
                };
                foreach (var queue in queues)
                {
                    var query =
                        Queries.FirstOrDefault(
                            x =>
                                x.Parent == null && x.QueryType == QueryType.Queue &&
                                x.ID == queue.Id);

                    // Queue entries take their names from the queue, not from the cached query, so
                    // a renamed queue shows its current name.
                    var pocoQuery = new PocoQuery
                    {
                        ShortName = queue.Name ?? "",
                        LongName = "Queued in " + queue.Name,
                        Value = query?.Value ?? string.Format("QueueId == Guid(\"{0}\")", queue.Id),
                        Type = QueryType.Queue,
                        ID = query == null
                            ? (Guid?) null
                            : query.ID,
                        ComponentTypeName = query?.ComponentTypeName ?? queue.ComponentType
                    };
                    group.Queries.Add(pocoQuery);
                    pocoQuery.Children = GetChildren(query, pocoQuery);
                }
                groups.Add(group);
            }
            
            return groups;
        }

        /// <summary>
        /// Children are matched by reference equality on Parent. An entry with no saved query has
        /// no children.
        /// </summary>
        private ObservableCollection<PocoQuery> GetChildren(IQuery query, PocoQuery pocoQuery)
        {
            // Matches against the Parent objects set in GetQueries' final pass, so a child appears
            // only if it is linked to this exact cached instance.
            var children = Queries.Where(x => query != null && x.Parent == query).ToList();
            var pocoQueries = new ObservableCollection<PocoQuery>();
            foreach (var child in children)
            {
                var pocoQ = new PocoQuery()
                {
                    ShortName = child.ShortName,
                    LongName = child.LongName,
                    ID = child.ID,
                    Value = child.Value,
                    Parent = pocoQuery,
                    Type = child.QueryType,
                    ComponentTypeName = child.ComponentTypeName
                };
                // Recursion follows Parent links down the cached tree, and each new node's Parent
                // is the PocoQuery just built.
                pocoQ.Children = GetChildren(child, pocoQ);
                pocoQueries.Add(pocoQ);
            }
            return pocoQueries;
        }

        /// <summary>
        /// Upserts one row by ID, writes its names to default-culture resources, and reloads the
        /// cache. A new row takes its ParentID, Type and ComponentTypeName from the query. An
        /// existing row changes only Value and Default.
        /// </summary>
        private void SaveQuery(IQuery query)
        {
            using (var db = Database.getEntities())
            {
                var resourceService = ServiceLocator.Instance.GetService<IResourceService>();
                var TheQueries = db.Queries.ToList();
                var theQuery = TheQueries.FirstOrDefault(x => x.ID == query.ID);
                if (theQuery == null)
                {
                    theQuery = new DataQuery()
                    {
                        ID = query.ID,
                        ParentID = query.Parent?.ID,
                        Type = query.QueryType.ToString(),
                        ComponentTypeName = query.ComponentTypeName
                    };
                    // Resource keys are built from the ID, giving QueryName_ and QueryFullName_
                    // followed by the Guid text, so each row has its own pair of keys.
                    theQuery.Name = string.Format("QueryName_{0}", theQuery.ID);
                    theQuery.FullName = string.Format("QueryFullName_{0}", theQuery.ID);
                    db.Queries.Add(theQuery);
                }
                if (theQuery != null)
                {
                    theQuery.Value = query.Value;
                    theQuery.Default = query.ShowOnDashBoard;
                }
                var value = resourceService.GetValue(theQuery.Name);
                // A resource is written only when it is missing or differs from the in-memory
                // name.
                if (value == null || value != query.ShortName)
                {
                    resourceService.SaveResource(resourceService.DefaultCulture, theQuery.Name, query.ShortName);
                }
                var fullNameValue = resourceService.GetValue(theQuery.FullName);
                if (fullNameValue == null || fullNameValue != query.LongName)
                {
                    resourceService.SaveResource(resourceService.DefaultCulture, theQuery.FullName, query.LongName);
                }
                // Row changes are committed here. Resource writes go through the resource service,
                // not this context.
                db.SaveChanges();
            }

            // Rebuilds the cache from the database so it includes this row with its parent link.
            _queries = null;
            GetQueries();
        }

        /// <summary>
        /// Chooses the service handed to the Query constructor by type: Component queries get the
        /// assembly service, and Assembly queries get the component service. Any other type leaves
        /// query null, and callers skip a null result.
        /// </summary>
        public IQuery CreateQuery(QueryType type, string value, string componentType = null)
        {
            IQuery query = null;
            switch (type)
            {
                case QueryType.Component:
                    query = new global::BRIRAVIK.Services.Query.Query(type, ServiceLocator.Instance.GetService<IAssemblyService>(),
                        value, componentType);
                    break;
                case QueryType.Assembly:
                    query = new global::BRIRAVIK.Services.Query.Query(type, ServiceLocator.Instance.GetService<IComponentService>(),
                        value, componentType);
                    break;
                case QueryType.WorkOrder:
                    query = new global::BRIRAVIK.Services.Query.Query(type,
                        ServiceLocator.Instance.GetService<IWorkOrderSearchService>(), value, componentType);
                    break;
                case QueryType.Shipment:
                    query = new global::BRIRAVIK.Services.Query.Query(type, ServiceLocator.Instance.GetService<IShipmentService>(), value, componentType);
                    break;
                case QueryType.Inspection:
                    query = new global::BRIRAVIK.Services.Query.Query(type,
                        ServiceLocator.Instance.GetService<IMachineInspectionService>(), value, componentType);
                    break;
                case QueryType.Queue:
                    query = new global::BRIRAVIK.Services.Query.Query(type,
                        ServiceLocator.Instance.GetService<IQueueService>(), value, componentType);
                    break;
            }
            
            return query;
        }

        /// <summary>
        /// Refuses to delete an entry whose PocoQuery has children, checking the passed tree rather
        /// than the database. Otherwise it removes the row, its UserQueries links and its two name
        /// resources, then commits and reloads.
        /// </summary>
        public void DeleteQuery(PocoQuery query)
        {
            if (query.Children?.Any() == true)
            {
                // Throws a plain Exception, so callers must catch it to report the refusal.
                throw new Exception("Cannot delete a query that has sub-queries.");
            }
            using (var db = Database.getEntities())
            {
                var resourceService = ServiceLocator.Instance.GetService<IResourceService>();
                var theQuery = db.Queries.FirstOrDefault(q => q.ID == query.ID);
                // Linked UserQueries rows are removed in the same SaveChanges as the query row.
                if (theQuery?.UserQueries?.Any() == true)
                {
                    db.UserQueries.RemoveRange(theQuery.UserQueries);
                }
                db.Queries.Remove(theQuery);
                // Resources are deleted only if they exist, checked by reading each key first.
                var name = resourceService.GetValue(theQuery.Name);
                if (name != null)
                {
                    resourceService.DeleteResource(theQuery.Name);
                }
                var fullName = resourceService.GetValue(theQuery.FullName);
                if (fullName != null)
                {
                    resourceService.DeleteResource(theQuery.FullName);
                }
                db.SaveChanges();
            }
            _queries = null;
            GetQueries();
        }
        
        /// <summary>
        /// Same upsert as the private overload, but driven by a PocoQuery. Its ShowOnDashboard flag
        /// becomes the row's Default.
        /// </summary>
        public void SaveQuery(PocoQuery query)
        {
            using (var db = Database.getEntities())
            {
                var resourceService = ServiceLocator.Instance.GetService<IResourceService>();
                var TheQueries = db.Queries.ToList();
                var theQuery = TheQueries.FirstOrDefault(x => x.ID == query.ID);
                if (theQuery == null)
                {
                    // query.ID ?? (query.ID = Guid.NewGuid()).Value writes a new Guid back to the
                    // caller's PocoQuery and uses it in one expression. A non-null ID with no
                    // matching row is kept as the new row's ID.
                    theQuery = new DataQuery()
                    {
                        ID = query.ID ?? (query.ID = Guid.NewGuid()).Value,
                        ParentID = query.Parent?.ID,
                        Type = query.Type.ToString(),
                        ComponentTypeName = query.ComponentTypeName
                    };
                    theQuery.Name = string.Format("QueryName_{0}", theQuery.ID);
                    theQuery.FullName = string.Format("QueryFullName_{0}", theQuery.ID);
                    db.Queries.Add(theQuery);
                }
                if (theQuery != null)
                {
                    theQuery.Value = query.Value;
                    theQuery.Default = query.ShowOnDashboard;
                }
                var value = resourceService.GetValue(theQuery.Name);
                if (value == null || value != query.ShortName)
                {
                    resourceService.SaveResource(resourceService.DefaultCulture, theQuery.Name, query.ShortName);
                }
                var fullNameValue = resourceService.GetValue(theQuery.FullName);
                if (fullNameValue == null || fullNameValue != query.LongName)
                {
                    resourceService.SaveResource(resourceService.DefaultCulture, theQuery.FullName, query.LongName);
                }
                db.SaveChanges();
            }
            // Reloads the cache so it includes the new or changed row.
            _queries = null;
            GetQueries();
        }

        /// <summary>
        /// Replaces the saved query set with the given trees. Rows whose IDs appear nowhere in the
        /// trees are deleted along with their UserQueries links. Each tree node is then inserted or
        /// updated, names are written as resources, and one SaveChanges commits the rows.
        /// </summary>
        public void UpdateQueries(IEnumerable<PocoQuery> queries)
        {
            using (var db = Database.getEntities())
            {
                var resourceService = ServiceLocator.Instance.GetService<IResourceService>();
                // Materialized once, because the sequence is walked several times.
                var pocoQueries = queries as PocoQuery[] ?? queries.ToArray();
                var allQueries = db.Queries.ToList();
                // Every entry is walked, so stored children of an unsaved entry are kept too.
                var queriesToKeep = this.GetQueryIDs(pocoQueries.ToList());
                // Example: stored rows A, B and C with trees holding A, which has child C, means
                // only B is deleted.
                var queriesToDelete = allQueries.Where(x => !queriesToKeep.Contains(x.ID)).ToList();
                
                // Loads and removes the UserQueries links of each row to delete, before those rows
                // are removed.
                foreach (var userQueryList in queriesToDelete.Select(query => db.UserQueries.Where(x => x.QueryID == query.ID).ToList()))
                {
                    db.UserQueries.RemoveRange(userQueryList);
                }
                // Recreated on each call, so names queued by an earlier call are not written
                // again.
                UpdatedQueries = new Dictionary<DataQuery, PocoQuery>();
                db.Queries.RemoveRange(queriesToDelete);
                foreach (var pocoQuery in pocoQueries)
                {
                    // allQueries still holds the rows removed above. Their IDs are in no tree, so
                    // they are never matched here.
                    var theQuery = allQueries.FirstOrDefault(x => x.ID == pocoQuery.ID);
                    if (theQuery == null)
                    {
                        // A new row's Guid is written back to the PocoQuery, as in SaveQuery, so
                        // later nodes and the caller see the saved ID.
                        theQuery = new DataQuery()
                        {
                            ID = pocoQuery.ID ?? (pocoQuery.ID = Guid.NewGuid()).Value,
                            ParentID = pocoQuery.Parent?.ID,
                            Type = pocoQuery.Type.ToString(),
                            ComponentTypeName = pocoQuery.ComponentTypeName
                        };
                        theQuery.Name = string.Format("QueryName_{0}", theQuery.ID);
                        theQuery.FullName = string.Format("QueryFullName_{0}", theQuery.ID);
                        db.Queries.Add(theQuery);
                    }
                    if (theQuery != null)
                    {
                        UpdatedQueries.Add(theQuery, pocoQuery);
                        theQuery.Value = pocoQuery.Value;
                        theQuery.Default = pocoQuery.ShowOnDashboard;
                    }
                    // Passing the parent entity lets AddChildQuery set the Parent navigation,
                    // which also places existing rows under this node.
                    if (pocoQuery.Children != null && pocoQuery.Children.Any())
                    {
                        foreach (var child in pocoQuery.Children)
                        {
                            AddChildQuery(db, allQueries, child, theQuery);
                        }
                    }
                }
                // Names are written once all rows are known. Each row keeps its own Name and
                // FullName keys, so existing rows reuse their stored keys.
                foreach (var pocoQuery in UpdatedQueries)
                {
                    var value = resourceService.GetValue(pocoQuery.Key.Name);
                    if (value == null || value != pocoQuery.Value.ShortName)
                    {
                        resourceService.SaveResource(resourceService.DefaultCulture, pocoQuery.Key.Name, pocoQuery.Value.ShortName);
                    }
                    var fullNameValue = resourceService.GetValue(pocoQuery.Key.FullName);
                    if (fullNameValue == null || fullNameValue != pocoQuery.Value.LongName)
                    {
                        resourceService.SaveResource(resourceService.DefaultCulture, pocoQuery.Key.FullName, pocoQuery.Value.LongName);
                    }
                }
                db.SaveChanges();
            }
            _queries = null;
            GetQueries();
        }

        /// <summary>
        /// Inserts or updates one child node and recurses into its children. A null ID means new: a
        /// row is created under parent with a fresh Guid written back to the PocoQuery. A non-null
        /// ID is looked up in the rows read at the start. If nothing matches, the node is not
        /// saved, and its children are visited with a null parent.
        /// </summary>
        private void AddChildQuery(LORRANIA6Entities db, IEnumerable<DataQuery> allQueries, PocoQuery pocoQuery, DataQuery parent)
        {
            DataQuery theQuery;
            if (pocoQuery.ID == null)
            {
                theQuery = new DataQuery()
                {
                    ID = pocoQuery.ID ?? (pocoQuery.ID = Guid.NewGuid()).Value,
                    Parent = parent,
                    Type = pocoQuery.Type.ToString(),
                    ComponentTypeName = pocoQuery.ComponentTypeName
                };
                theQuery.Name = string.Format("QueryName_{0}", theQuery.ID);
                theQuery.FullName = string.Format("QueryFullName_{0}", theQuery.ID);
                db.Queries.Add(theQuery);
            }
            else
            {
                // Looks up the node in the rows read at the start of UpdateQueries.
                theQuery = allQueries.FirstOrDefault(x => x.ID == pocoQuery.ID);   
            }
            if (theQuery != null)
            {
                UpdatedQueries.Add(theQuery, pocoQuery);
                theQuery.Value = pocoQuery.Value;
                theQuery.Default = pocoQuery.ShowOnDashboard;
                // Setting Parent on an existing row moves it under the node it sits beneath in the
                // tree.
                theQuery.Parent = parent;
            }
            if (pocoQuery.Children != null && pocoQuery.Children.Any())
            {
                foreach (var child in pocoQuery.Children)
                {
                    AddChildQuery(db, allQueries, child, theQuery);
                }
            }
        }
        
        /// <summary>
        /// This collects IDs recursively. Entries with a null ID add no ID, but their
        /// descendants are still collected.
        /// </summary>
        private List<Guid> GetQueryIDs(IEnumerable<PocoQuery> pocoQueries)
        {
            // Example: a tree A with null ID, children B and C, where C has a null ID and a child
            // D, yields B and D.
            var guids = pocoQueries.Where(x => x.ID != null)
                .Select(x => x.ID.Value)
                .ToList();
            foreach (var pocoQuery in pocoQueries.Where(x => x.Children != null && x.Children.Any()))
            {
                var childIds = GetQueryIDs(pocoQuery.Children);
                // Child IDs are appended after their level's IDs. UpdateQueries uses only which
                // IDs are present, not their order.
                guids.AddRange(childIds.Select(childID => childID));
            }
            return guids;
        }

        #endregion Methods
    }
}
