/*
 * Builds the catalogue of searchable fields for assembly records and stores it in
 * _availableFields. The catalogue holds one list of field groups per assembly type, plus an "ALL"
 * entry. SetAvailableFields walks the assembly types. For each type it nests inspection, element,
 * mount/demount, registration and association groups under one main group, then adds subcomponent,
 * shipping and work-order groups beside that main group. Each field pairs a key and labels with an
 * expression string that is resolved against an assembly record. The helpers below read inspection
 * definitions and configured subcomponent positions from the database, filtered by the shared
 * _shopCode.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.SqlClient;
using System.Linq;
using System.Windows;
using ALRATRA.Logging;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Tools.ConditionEvaluator;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Services;
using DemountDisposition = BRIRAVIK.Data.DemountDisposition;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// Replaces _availableFields as a whole instead of merging into it, so a second call
        /// rebuilds every type's groups from the current database contents. It runs several
        /// database queries for each assembly type, so its cost grows with the number of types,
        /// inspection definitions, elements and subcomponent positions.
        /// </summary>
        private void SetAvailableFields()
        {
            // Lookups ignore case, so "wheelset" and "WHEELSET" reach the same list. Because of
            // this, the Add below throws ArgumentException if two assembly types differ only in
            // case or if one of them is named "ALL".
            _availableFields = new Dictionary<string, List<FieldDefinitionGroup>>(StringComparer.OrdinalIgnoreCase);
            var componentTypes = AssemblyTypeList();
            // The null placed first stands for "no specific type". It is stored under "ALL" and
            // gets only the general and inspection fields, because every type-specific group is
            // built in the else branch below.
            componentTypes.Insert(0, null);

            foreach (var componentType in componentTypes)
            {
                // Groups are added to this list in display order: the main assembly group first,
                // then the subcomponent groups, then Shipping and Work Order.
                var fieldNodeGroups = new List<FieldDefinitionGroup>();
                // The list is registered before it is filled. Later Adds to fieldNodeGroups still
                // show up through the dictionary, because both refer to the same list object.
                _availableFields.Add(componentType ?? "ALL", fieldNodeGroups);

                var group = new FieldDefinitionGroup();
                // The "ALL" entry's main group is labelled "All Assembly Types"; for any other
                // type it carries the type name itself.
                group.DisplayName = componentType ?? "All Assembly Types";

                // Each FieldDefinition takes a key, a short label, a longer label, an expression
                // path resolved from the assembly record, and the value type; date fields also
                // pass false and "g". Paths ending in
                // OrderByDescending(Timestamp).FirstOrDefault() pick the newest related row, so
                // "Note" is the latest note's text. "CurrentLocation" is the newest location stay
                // whose TimeOut is still null. "HasRecall" is true when any subcomponent, or any
                // subcomponent of a subcomponent, has a recall whose Acknowledged is not true
                // (null counts).
                group.Fields = new ObservableCollection<IFieldNode>
                {
                    new FieldDefinition("cid", "CID", "CID",
                        "Component.CID", typeof(string)),
                    new FieldDefinition("lastWipId", "Last WIP ID", "Last WIP ID",
                        "Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId", typeof(string)),
                    new FieldDefinition("FirstWipId", "First WIP ID", "First WIP ID",
                        "Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId", typeof(string)),
                    new FieldDefinition("datecreated", "Date Created", "Date Created",
                        "Component.CreationDate", typeof(DateTimeOffset), false, "g"),
                    new FieldDefinition("lastmodified", "Last Modified", "Last Modified",
                        "Component.LastModified", typeof(DateTimeOffset), false, "g"),


                    new FieldDefinition("disposition", "Disposition", "Disposition",
                        "Component.Disposition.Value", typeof(string)),
                    new FieldDefinition("customer", "Customer", "Customer",
                        "Component.Account.Name", typeof(SearchResultAccount)),

                    new FieldDefinition("config", "Configuration", "Configuration",
                        "AssemblyConfiguration.Name", typeof(string)),
                    new FieldDefinition("Timestamp", "Timestamp", "Timestamp", "Timestamp",
                        typeof(DateTimeOffset), false, "g"),
                    new FieldDefinition("Note", "Note", "Note",
                        "Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note", typeof(string)),
                    new FieldDefinition("HasAttachment", "Has Attachment", "Has Attachment",
                        "Component.Attachments.Any()", typeof(bool)),

                    new FieldDefinition("CurrentLocation", "Location", "Current Location",
                        "Component.ComponentLocations.OrderByDescending(TimeIn).FirstOrDefault(TimeOut == null).Location.Name", typeof(string)),
                    new FieldDefinition("LastLocation", "LastLocation", "Last Location",
                        "Component.ComponentLocations.OrderByDescending(TimeIn).FirstOrDefault(TimeOut != null).Location.Name", typeof(string)),

                    new FieldDefinition("HasRecall", "Has Recall", "Has Recall",
                        "( AssemblySubcomponents.Any( Component.ComponentRecalls.Any(Acknowledged != true) || Component.Assembly.AssemblySubcomponents.Any(Component.ComponentRecalls.Any(Acknowledged != true)) ) )",
                        typeof(bool))
                };
                // Kept in its own variable because `group` is reused for every later group.
                // assemblyGroup stays the parent that the inspection, element, mount, registration
                // and association groups are nested into.
                var assemblyGroup = group;
                fieldNodeGroups.Add(assemblyGroup);

                group = new FieldDefinitionGroup { DisplayName = "Inspections" };
                // These fields track the most recent inspection of any definition. Each expression
                // first tests FirstOrDefault() == null, so an assembly with no inspections yields
                // null instead of navigating into a missing row. The timestamp branch uses
                // DateTimeOffset?(null) so that both branches of the conditional have a nullable
                // type.
                group.Fields = new ObservableCollection<IFieldNode>
                {
                    new FieldDefinition("lastInspected","Last Inspected","Last Inspected - Timestamp",
                        "(AssemblyInspections.FirstOrDefault() == null ? DateTimeOffset?(null) : AssemblyInspections.OrderByDescending(Timestamp).FirstOrDefault().Timestamp)",
                        typeof (DateTimeOffset?),
                            false, "g"),
                    new FieldDefinition("inspectionOperator","Last Inspected By", "Last Inspection - Operator",
                        "(AssemblyInspections.FirstOrDefault() == null ? null : AssemblyInspections.OrderByDescending(Timestamp).FirstOrDefault().UserName)",
                        typeof(string)),
                    new FieldDefinition("inspectionStation", "Last Inspected At", "Last Inspection - Station",
                        "(AssemblyInspections.FirstOrDefault() == null ? null : AssemblyInspections.OrderByDescending(Timestamp).FirstOrDefault().Machine.MachineName)",
                        typeof(string)),
                    new FieldDefinition("inspectionName", "Last Inspection", "Last Inspection - Name",
                        "(AssemblyInspections.FirstOrDefault() == null ? null : AssemblyInspections.OrderByDescending(Timestamp).FirstOrDefault().AssemblyInspectionDefinition.Name)",
                        typeof(string)),
                    new FieldDefinition("inspectionShift", "Last Inspected Shift", "Last Inspected - Shift",
                        "(AssemblyInspections.FirstOrDefault() == null ? null : AssemblyInspections.OrderByDescending(Timestamp).FirstOrDefault().Shift)",
                        typeof(SearchResultShift))
                };
                var inspectionGroup = group;
                // For "ALL", the inspection group holds only these five latest-inspection fields.
                // For a real type it first receives one sub-group per inspection definition and is
                // then attached.
                if (componentType == null)
                    assemblyGroup.Fields.Add(inspectionGroup);
                else
                {
                    // Definitions are matched on the exact assembly type and on _shopCode; when
                    // _shopCode is null, definitions of every shop match.
                    var inspections = this.GetInspectionDefinitionNames(componentType);

                    foreach (var inspectionResult in inspections)
                    {
                        // Builds the key prefix by lower-casing the name and removing spaces,
                        // backslashes and forward slashes. For example, "Final Check/Wheel"
                        // becomes "finalcheckwheel", giving keys such as
                        // "finalcheckwheeltimestamp" and "finalcheckwheelOperator". Names that
                        // differ only in case, spaces or slashes produce the same prefix.
                        var inspectionFieldName = inspectionResult.Name.ToLower().Replace(" ", "").Replace(@"\", "").Replace("/", "");
                        group = new FieldDefinitionGroup { DisplayName = inspectionResult.Name };
                        // Every expression filters on AssemblyInspectionDefinitionId equal to this
                        // definition's Id, written into the string as a Guid literal. These fields
                        // therefore show the newest inspection of this one definition, not of any
                        // kind. The existence test uses the same filter as the value path, so an
                        // assembly inspected only under other definitions yields null.
                        group.Fields = new ObservableCollection<IFieldNode>
                        {
                            new FieldDefinition(inspectionFieldName + "timestamp","Timestamp",inspectionResult.Name + " Timestamp",
                                $"(AssemblyInspections.FirstOrDefault(AssemblyInspectionDefinitionId == Guid(\"{inspectionResult.Id}\")) == null ? DateTimeOffset?(null) : AssemblyInspections.OrderByDescending(Timestamp).FirstOrDefault(AssemblyInspectionDefinitionId == Guid(\"{inspectionResult.Id}\")).Timestamp)",
                                typeof (DateTimeOffset),
                                false, "g"),
                            new FieldDefinition(inspectionFieldName + "Operator","Operator", inspectionResult.Name + " Operator",
                                $"(AssemblyInspections.FirstOrDefault(AssemblyInspectionDefinitionId == Guid(\"{inspectionResult.Id}\")) == null ? null : AssemblyInspections.OrderByDescending(Timestamp).FirstOrDefault(AssemblyInspectionDefinitionId == Guid(\"{inspectionResult.Id}\")).UserName)",
                                typeof(string)),
                            new FieldDefinition(inspectionFieldName + "Station", "Station", inspectionResult.Name + " Station",
                                $"(AssemblyInspections.FirstOrDefault(AssemblyInspectionDefinitionId == Guid(\"{inspectionResult.Id}\")) == null ? null : AssemblyInspections.OrderByDescending(Timestamp).FirstOrDefault(AssemblyInspectionDefinitionId == Guid(\"{inspectionResult.Id}\")).Machine.MachineName)",
                                typeof(string)),
                            new FieldDefinition(inspectionFieldName + "Shift", "Shift", inspectionResult.Name + " Shift",
                                $"(AssemblyInspections.FirstOrDefault(AssemblyInspectionDefinitionId == Guid(\"{inspectionResult.Id}\")) == null ? null : AssemblyInspections.OrderByDescending(Timestamp).FirstOrDefault(AssemblyInspectionDefinitionId == Guid(\"{inspectionResult.Id}\")).Shift)",
                                typeof(SearchResultShift))
                        };
                        // Per-definition groups are nested inside the Inspections group, so the
                        // tree has three levels here: main group, then Inspections, then one group
                        // per definition.
                        inspectionGroup.Fields.Add(group);
                    }

                    // Added after the general fields of the main group, so Inspections is the
                    // first nested group there, in this branch as in the "ALL" branch above.
                    assemblyGroup.Fields.Add(inspectionGroup);

                    #region Elements
                    group = new FieldDefinitionGroup
                    {
                        DisplayName = "Elements",
                        Fields = new ObservableCollection<IFieldNode>()
                    };

                    // Element descriptions come from the IElementDescriptionService obtained
                    // through ServiceLocator, filtered by this component type and the shop code.
                    var elements = ServiceLocator.Instance.GetService<IElementDescriptionService>()
                        .GetComponentElementDescriptions(componentType, null, _shopCode, null);
                    foreach (var element in elements)
                    {
                        // An element with lookups gets two fields: one resolving the chosen
                        // lookup's Name, keyed "Elements{id}", and one with the raw Value, keyed
                        // "Elements{id}.Value". Without lookups, only the raw Value field is made,
                        // under the plain "Elements{id}" key.
                        if (element.HasLookups)
                        {
                            // The long label joins the type and element names; for example, type
                            // "WHEELSET" and element "Rim Width" give "WHEELSET Rim Width".
                            group.Fields.Add(new FieldDefinition("Elements" + element.ElementId,
                                element.DisplayName,
                                $"{ componentType } { element.DisplayName }",
                                $"Component.ComponentElements.FirstOrDefault(ElementId == \"{ element.ElementId }\").Lookup.Name",
                                typeof (string), false));
                            group.Fields.Add(new FieldDefinition("Elements" + element.ElementId + ".Value",
                                element.DisplayName + ".Value",
                                $"{ componentType } { element.DisplayName } Value",
                                $"Component.ComponentElements.FirstOrDefault(ElementId == \"{ element.ElementId }\").Value",
                                typeof (string), false));
                        }
                        else
                        {
                            group.Fields.Add(
                                new FieldDefinition(
                                    "Elements" + element.ElementId,
                                    element.DisplayName,
                                    $"{ componentType } { element.DisplayName }",
                                    $"Component.ComponentElements.FirstOrDefault(ElementId == \"{ element.ElementId }\").Value",
                                    typeof(string), false));
                        }
                    }
                    // The Elements group is attached even when the service returns no elements,
                    // which leaves an empty group.
                    assemblyGroup.Fields.Add(group);
                    #endregion

                    #region Subcomponents

                    // Positions directly under this type. The same result drives both the
                    // mountable check here and the subcomponent loop further down.
                    var subcomponentGroups = GetSubcomponentTypesForAssemblyType(componentType);
                    // The `== true` comparison treats a null result the same as "no mountable
                    // positions". The Mount/Demount group is built only when at least one position
                    // is mountable.
                    if (subcomponentGroups?.Any(s => s.IsMountable) == true)
                    {
                        var subGroup = new FieldDefinitionGroup() { DisplayName = "Mount/Demount" };

                        // The "Has" fields look only at MountDatas rows flagged IsCurrent, while
                        // the "Had" fields look at every row; a misfit counts when Misfit > 0. The
                        // "last" fields order by MountTimeStamp or DemountDate and guard with
                        // FirstOrDefault() == null, like the inspection fields.
                        subGroup.Fields = new ObservableCollection<IFieldNode>
                        {
                            new FieldDefinition("HasMisfit", "Has Misfit", "Has Misfits",
                                "MountDatas.Any(IsCurrent == true && Misfit > 0)",
                                typeof (bool)),
                            new FieldDefinition("HadMisfit", "Had Misfit", "Had Misfits",
                                "MountDatas.Any(Misfit > 0)", typeof (bool)),
                            new FieldDefinition("HasRemount", "Has Remount", "Has Remount",
                                "MountDatas.Any(IsCurrent == true && Remount == true)",
                                typeof (bool)),
                            new FieldDefinition("HadRemount", "Had Remount", "Had Remount",
                                "MountDatas.Any(Remount == true)", typeof (bool)),
                            new FieldDefinition("lastMountDate", "Last Mount Date", "Last Mount Date",
                                "(MountDatas.FirstOrDefault() == null ? DateTimeOffset?(null) : MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault().MountTimeStamp)",
                                typeof (DateTimeOffset?), false, "g"),
                            new FieldDefinition("lastMountOperator", "Last Mount Operator", "Last Mount Operator",
                                "(MountDatas.FirstOrDefault() == null ? null : MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault().Operator)",
                                typeof(string)),
                            new FieldDefinition("lastMountStation", "Last Mount Station", "Last Mount Station",
                                "(MountDatas.FirstOrDefault() == null ? null : MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault().Machine.MachineName)",
                                typeof(string)),
                            new FieldDefinition("lastMountStatus", "Last Mount Status", "Last Mount Status",
                                "(MountDatas.FirstOrDefault() == null ? null : MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault().Misfit)",
                                typeof(string)),
                            new FieldDefinition("lastDemountDate", "Last Demount Date", "Last Demount Date",
                                "(DemountDatas.FirstOrDefault() == null ? DateTimeOffset?(null) : DemountDatas.OrderByDescending(DemountDate).FirstOrDefault().DemountDate)",
                                typeof (DateTimeOffset?), false, "g"),
                            new FieldDefinition("lastDemountOperator", "Last Demount Operator",
                                "Last Demount Operator",
                                "(DemountDatas.FirstOrDefault() == null ? null : DemountDatas.OrderByDescending(DemountDate).FirstOrDefault().Operator)",
                                typeof(string)),
                            new FieldDefinition("lastDemountStation", "Last Demount Station",
                                "Last Demount Station",
                                "(DemountDatas.FirstOrDefault() == null ? null : DemountDatas.OrderByDescending(DemountDate).FirstOrDefault().Machine.MachineName)",
                                typeof(string)),
                            new FieldDefinition("lastDemountDisposition", "Last Demount Disposition",
                                "Last Demount Disposition",
                                "(DemountDatas.FirstOrDefault() == null ? null : DemountDatas.OrderByDescending(DemountDate).FirstOrDefault().Disposition)",
                                typeof(DemountDisposition))
                        };
                        assemblyGroup.Fields.Add(subGroup);
                    }

                    // The registration paths depend on which table exists. If the
                    // ComponentRegistrations probe succeeds, they go through
                    // Component.ComponentRegistration; if it fails with
                    // EntityCommandExecutionException, the catch builds the same three keys
                    // against Registration. In both cases one "Registration" group is added to the
                    // main group.
                    try
                    {
                        var entities = Database.getEntities();
                        // Shortcut to see if the table is present, will throw if it isn't
                        var test = entities.ComponentRegistrations.FirstOrDefault();
                        var regGroup = assemblyGroup;
                        var subGroup = new FieldDefinitionGroup { DisplayName = "Registration" };

                        // A null Status is shown as the text "None" instead of an empty value.
                        subGroup.Fields = new ObservableCollection<IFieldNode>
                        {
                            new FieldDefinition("registrationstatus", "Registration Status", "Registration Status",
                                "(Component.ComponentRegistration.Status == null ? \"None\" : Component.ComponentRegistration.Status)",
                                typeof (RegistrationStatus?)),
                            new FieldDefinition("registrationdate", "Registration Date", "Registration Date",
                                "Component.ComponentRegistration.DateRegistered", typeof (DateTimeOffset),
                                false, "g"),
                            new FieldDefinition("registrationresponse", "Registration Response", "Registration Response",
                                "Component.ComponentRegistration.Response", typeof (string))
                        };

                        regGroup.Fields.Add(subGroup);
                    }
                    catch (EntityCommandExecutionException)
                    {
                        // Only EntityCommandExecutionException is caught here; any other failure
                        // from the probe propagates out of SetAvailableFields.
                        Logger.LogInfo("Table ComponentRegistrations does not exist, falling back to Registrations table");
                        var regGroup = assemblyGroup;
                        var subGroup = new FieldDefinitionGroup { DisplayName = "Registration" };

                        subGroup.Fields = new ObservableCollection<IFieldNode>
                        {
                            new FieldDefinition("registrationstatus", "Registration Status", "Registration Status",
                                "(Registration.Status == null ? \"None\" : Registration.Status)",
                                typeof (RegistrationStatus?)),
                            new FieldDefinition("registrationdate", "Registration Date", "Registration Date",
                                "Registration.DateRegistered", typeof (DateTimeOffset),
                                false, "g"),
                            new FieldDefinition("registrationresponse", "Registration Response", "Registration Response",
                                "Registration.Response", typeof (string))
                        };

                        regGroup.Fields.Add(subGroup);
                    }

                    // Unlike registration, association has no fallback table. If the probe fails,
                    // the group is left out.
                    try
                    {
                        var entities = Database.getEntities();
                        // Shortcut to see if the table is present, will throw if it isn't
                        var test = entities.ComponentAssociations.FirstOrDefault();
                        var assoGroup = assemblyGroup;
                        var subGroup = new FieldDefinitionGroup { DisplayName = "Association" };

                        // All three paths take the newest ComponentAssociations row by Timestamp.
                        // The status shows "None" when that row's Status is null.
                        subGroup.Fields = new ObservableCollection<IFieldNode>
                        {
                            new FieldDefinition("associationstatus","Association Status",
                                "Association Status",
                                "(ComponentAssociations.OrderByDescending(Timestamp).FirstOrDefault().Status == null ? \"None\" : ComponentAssociations.OrderByDescending(Timestamp).FirstOrDefault().Status)",
                                typeof(AssociationStatus?)),
                            new FieldDefinition("associationdate", "Association Date", "Association Date",
                                "ComponentAssociations.OrderByDescending(Timestamp).FirstOrDefault().Timestamp",
                                typeof (DateTimeOffset),
                                false, "g"),
                            new FieldDefinition("associationresponse","Association Response", "Association Response",
                                "ComponentAssociations.OrderByDescending(Timestamp).FirstOrDefault().Response",
                                typeof (string))
                        };

                        assoGroup.Fields.Add(subGroup);
                    }
                    catch (EntityCommandExecutionException)
                    {
                        // Apart from this log line nothing happens, so this type's main group has
                        // no Association group.
                        Logger.LogInfo("Table ComponentAsspcoatops table does not exist.  Cannot add search fields");
                    }




                    // Subcomponent groups go at the top level of fieldNodeGroups, not inside the
                    // main group. They are ordered by component type name and then by position,
                    // for example BEARING 1, BEARING 2, WHEEL 1.
                    foreach (var subcomponentGroup in subcomponentGroups
                        .OrderBy(s => s.ComponentTypeName)
                        .ThenBy(s => s.ComponentPosition))
                    {
                        var subcomponentFieldGroup = GetSubcomponentFields(subcomponentGroup);
                        fieldNodeGroups.Add(subcomponentFieldGroup);

                        // Only positions flagged HasSubcomponents are expanded one level further;
                        // deeper levels are not walked.
                        if (!subcomponentGroup.HasSubcomponents)
                            continue;

                        // Looks up the positions under the subcomponent's own type. One sub-sub
                        // group is made for each of those positions, paired with its parent
                        // position.
                        var subSubcomponentGroups =
                            GetSubcomponentTypesForAssemblyType(subcomponentGroup.ComponentTypeName);
                        foreach (var subSubcomponentGroup in subSubcomponentGroups)
                        {
                            var subSubcomponentfieldNode = GetSubSubcomponentFields(subcomponentGroup, subSubcomponentGroup);
                            fieldNodeGroups.Add(subSubcomponentfieldNode);
                        }
                    }

                    // This is an exact, case-sensitive comparison. Unlike the dictionary keys, a
                    // type spelled "Wheelset" would not get the bearing core groups.
                    if (componentType == "WHEELSET")
                    {
                        // Two fixed bearing core positions, 1 and 2, are added after the
                        // configured subcomponents whatever the configuration data says. They use
                        // the same field builder as configured positions.
                        var bearingCores = new List<SubcomponentPosition>()
                        {
                            new SubcomponentPosition() { Name = "Bearing Core 1", ComponentDescription = "Bearing Core", ComponentPosition = 1, ComponentTypeName = "BEARINGCORE", IsMountable = true },
                            new SubcomponentPosition() { Name = "Bearing Core 2", ComponentDescription = "Bearing Core", ComponentPosition = 2, ComponentTypeName = "BEARINGCORE", IsMountable = true }
                        };
                        foreach (var subcomponentGroup in bearingCores)
                        {
                            var subcomponentFieldGroup = GetSubcomponentFields(subcomponentGroup);
                            fieldNodeGroups.Add(subcomponentFieldGroup);
                        }
                    }

                    #endregion

                    // Each shipping field takes the newest ShipmentDetails row by Timestamp whose
                    // shipment Direction is "Inbound" or "Outbound", then reads that shipment's
                    // load number, account or dates. The date fields here pass no "g" argument,
                    // unlike the other date fields.
                    group = new FieldDefinitionGroup { DisplayName = "Shipping" };
                    group.Fields = new ObservableCollection<IFieldNode>
                    {
                        new FieldDefinition("LastInboundShipmentLoadNumber", "Inbound Load #",
                            "Last Inbound - Load Number",
                            "Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.LoadNumber",
                            typeof (string)),
                        new FieldDefinition("LastInboundAccount", "Inbound Account", "Last Inbound - Account",
                            "(Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.Account.Name)",
                            typeof (SearchResultAccount)),
                        new FieldDefinition("LastInboundShipmentDateCompleted", "Inbound Date Completed",
                            "Last Inbound - Date Completed",
                            "(Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.DateCompleted)",
                            typeof (DateTimeOffset?)),
                        new FieldDefinition("LastInboundShipmentDateReviewed", "Inbound Date Reviewed",
                            "Last Inbound - Date Reviewed",
                            "(Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.DateReviewed)",
                            typeof (DateTimeOffset?)),
                        new FieldDefinition("LastOutboundShipmentLoadNumber", "Outbound Load #",
                            "Last Outbound - Load Number",
                            "(Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.LoadNumber)",
                            typeof (string)),
                        new FieldDefinition("LastOutboundAccount", "Outbound Account", "Last Outbound - Account",
                            "(Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.Account.Name)",
                            typeof (SearchResultAccount)),
                        new FieldDefinition("LastOutboundShipmentDateCompleted", "Outbound Date Completed",
                            "Last Outbound - Date Completed",
                            "(Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.DateCompleted)",
                            typeof (DateTimeOffset?)),
                        new FieldDefinition("LastOutboundShipmentDateReviewed", "Outbound Date Reviewed",
                            "Last Outbound - Date Reviewed",
                            "(Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.DateReviewed)",
                            typeof (DateTimeOffset?))
                    };
                    fieldNodeGroups.Add(group);

                    group = new FieldDefinitionGroup { DisplayName = "Work Order" };
                    // Every work-order path reads WorkOrderDetails.FirstOrDefault() with no
                    // ordering applied, so the first detail returned is the one used. Only the
                    // sequence path guards against a missing detail, by returning Int32?(null).
                    // "workordercurrentQuantity" is the count of the work order's Details.
                    group.Fields = new ObservableCollection<IFieldNode>
                    {
                        new FieldDefinition("workorder", "Work Order", "Wheelset Work Order",
                            "WorkOrderDetails.FirstOrDefault().WorkOrder.Description", typeof (string)),
                        new FieldDefinition("workorderstatus", "Work Order Status", "Wheelset Work Order Status",
                            "WorkOrderDetails.FirstOrDefault().WorkOrder.Status", typeof (WorkOrderStatus)),
                        new FieldDefinition("workordersequence", "Work Order Sequence", "Wheelset Work Order Sequence",
                            "WorkOrderDetails.FirstOrDefault() == null ? Int32?(null) : WorkOrderDetails.FirstOrDefault().Sequence",
                            typeof (int)),
                        new FieldDefinition("workordercustomer", "Work Order Account", "Wheelset Work Order Account",
                            " WorkOrderDetails.FirstOrDefault().WorkOrder.Account.Name", typeof (SearchResultAccount)),
                        new FieldDefinition("workorderpart", "Work Order Part #", "Wheelset Work Order Part #",
                            "WorkOrderDetails.FirstOrDefault().WorkOrder.PartNumber", typeof (string)),
                        new FieldDefinition("workorderstartdate", "W.O. Start Date", "Work Order Start Date",
                            "WorkOrderDetails.FirstOrDefault().WorkOrder.StartDate", typeof (DateTimeOffset?), false, "g"),
                        new FieldDefinition("workorderenddate", "W.O. End Date", "Work Order End Date",
                            "WorkOrderDetails.FirstOrDefault().WorkOrder.EndDate", typeof (DateTimeOffset?), false, "g"),
                        new FieldDefinition("workorderduedate", "W.O. Due Date", "Work Order Due Date",
                            "WorkOrderDetails.FirstOrDefault().WorkOrder.DueDate", typeof (DateTimeOffset?), false, "g"),
                        new FieldDefinition("workorderdesiredTotal", "W.O Desired Qty",
                            "Work Order Desired Quantity",
                            "WorkOrderDetails.FirstOrDefault().WorkOrder.DesiredTotal", typeof (int)),
                        new FieldDefinition("workordercurrentQuantity", "W.O. Current Qty",
                            "Work Order Current Quantity",
                            "WorkOrderDetails.FirstOrDefault().WorkOrder.Details.Count", typeof (int))
                    };
                    // Work Order is the last top-level group added for each specific type.
                    fieldNodeGroups.Add(group);
                }
            }
        }

        /// <summary>
        /// The assembly types: the component types that have subcomponent types.
        /// </summary>
        private static List<string> AssemblyTypeList() => DbAssemblyInspectionService.GetAssemblyTypes();

        /// <summary>
        /// The shop's inspection definitions of the assembly type (every shop's without a shop
        /// code), with their ids and names.
        /// </summary>
        private List<AssemblyInspectionDefinitionViewModel> GetInspectionDefinitionNames(string assemblyType)
        {
            using (var db = Database.getEntities())
            {
                // ToList runs the query before the using block disposes the context, so the
                // returned list no longer depends on it.
                return db.AssemblyInspectionDefinitions.AsNoTracking()
                    .Where(i => (i.AARShopCode == _shopCode || _shopCode == null) && i.AssemblyType == assemblyType)
                    .Select(i => new AssemblyInspectionDefinitionViewModel { Id = i.Id, Name = i.Name }).ToList();
            }
        }

        /// <summary>
        /// The shop's component inspection definitions of the component type, with their ids and
        /// names.
        /// </summary>
        private static List<ComponentInspectionDefinitionViewModel> GetInspectionDefinitionsForAssemblyType(string componentType)
        {
            using (var db = Database.getEntities())
            {
                // This static method reads _shopCode, so _shopCode is a static field shared by
                // every DbAssemblyService instance. ToList runs the query before the context is
                // disposed.
                return db.ComponentInspectionDefinitions.AsNoTracking()
                    .Where(i => (i.AARShopCode == _shopCode || _shopCode == null) && i.ComponentTypeName == componentType)
                    .Select(i => new ComponentInspectionDefinitionViewModel { Id = i.Id, Name = i.Name }).ToList();
            }
        }

        /// <summary>
        /// The positions directly under the assembly type in the shop's configurations.
        /// </summary>
        private static IEnumerable<SubcomponentPosition> GetSubcomponentTypesForAssemblyType(string assemblyType)
        {
            // A new DbAssemblyConfigurationService is created on each call, and the same static
            // _shopCode is passed in to select the shop's configurations.
            return new DbAssemblyConfigurationService().GetSubcomponentPositions(_shopCode, assemblyType);
        }
    }
}
