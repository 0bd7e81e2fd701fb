/*
 * Serves assembly inspections to a search screen, and stores inspection definitions and recorded
 * inspections through Entity Framework. Each method opens its own context from
 * Database.getEntities. The constructor fixes the shop code and builds a catalogue of searchable
 * fields, one list for each assembly type plus an ALL list. Each field's selector is a Dynamic
 * LINQ string rooted at AssemblyInspection. Every search method goes through GetInspections, which
 * applies the shop filter, the caller's predicates and ParseSearch. The rows are then ordered,
 * paged and projected through those selectors in GetQueryResults, or counted per value in
 * GroupCount. The remaining methods load, save and delete definitions, save inspections, and copy
 * earlier element values into a new inspection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data.Entity;
using System.Diagnostics;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Reflection;

using BRIRAVIK.Data;
using BRIRAVIK.DataContracts;
using BRIRAVIK.Security;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// One instance serves three interfaces from two fields that are set only in the constructor.
    /// The field catalogue is built once and never rebuilt. Definitions, element descriptions or
    /// assembly configurations added later appear only in a new instance.
    /// </summary>
    public class DbAssemblyInspectionService :
        IAssemblyInspectionService,
        ISearchService,
        IInspectionsService
    {
        /// <summary>
        /// The shop code used by every shop filter in this class. It can still be null if the
        /// machine setting it falls back to is null. The filters then treat null as "match every
        /// shop".
        /// </summary>
        private string _shopCode;

        /// <summary>
        /// Keyed by assembly type name, with "ALL" for the type-independent list. Each value is an
        /// ordered list of groups. GetField and GetFieldSelector search the groups in that order
        /// and return the first hit.
        /// </summary>
        private Dictionary<string, List<FieldDefinitionGroup>> _availableFields;

        /// <summary>
        /// Construction queries the database and the element description service, through
        /// SetAvailableFields. Creating an instance therefore costs several round trips and fails
        /// if the database is unreachable.
        /// </summary>
        public DbAssemblyInspectionService(string aarShopCode)
        {
            // A null, empty or whitespace-only argument falls back to the machine's configured
            // shop code. Any other value is kept exactly as given.
            _shopCode = !string.IsNullOrWhiteSpace(aarShopCode) ? aarShopCode : ALRATRA.MachineSettings.AARShopCode;

            // Must run after _shopCode is set, because the catalogue build filters definitions and
            // positions by that code.
            SetAvailableFields();
        }

        /// <summary>
        /// Builds the whole field catalogue. For each type it adds two fixed groups, then timestamp
        /// fields for that type's inspection definitions and its element fields. Then comes one
        /// group per subcomponent position, reached recursively, and finally a Shipping group. The
        /// ALL entry gets only the two fixed groups.
        /// </summary>
        private void SetAvailableFields()
        {
            // Replaces any earlier catalogue outright. Nothing is merged with a previous build.
            _availableFields = new Dictionary<string, List<FieldDefinitionGroup>>();

            // Only component types that have subcomponent types are listed, so each key besides
            // ALL names an assembly type.
            var types = GetAssemblyTypes();

            // The leading null makes the first pass build the type-independent list. That list is
            // stored under "ALL", which is also the key the lookup methods use when they are given
            // a null type.
            types.Insert(0, null);

            foreach (string type in types)
            {
                var typeFields = new List<FieldDefinitionGroup>();

                // The list is registered before it is filled. Later additions to typeFields show
                // up in the dictionary because both hold the same list. Dictionary.Add throws if a
                // key repeats, so no assembly type may itself be named ALL.
                _availableFields.Add(type ?? "ALL", typeFields);

                // These selectors read the AssemblyInspection row itself: its Timestamp, Shift,
                // UserName, machine name and definition name. They describe the inspection event
                // rather than the assembly.
                typeFields.Add(new FieldDefinitionGroup
                {
                    DisplayName = "Inspection History",
                    Fields = new ObservableCollection<IFieldNode>()
                    {
                        new FieldDefinition("inspectiontimestamp", "Timestamp", "Timestamp", "Timestamp", typeof(DateTimeOffset?), false, "g"),
                        new FieldDefinition("inspectionshift", "Shift", "Shift", "Shift", typeof(short?)),
                        new FieldDefinition("inspectionoperator", "Inspected By", "Inspected By", "UserName", typeof(string)),
                        new FieldDefinition("inspectionstation", "Inspected At", "Machine", "Machine.MachineName", typeof(string)),
                        new FieldDefinition("inspectionName", "Inspection", "Inspection Name", "AssemblyInspectionDefinition.Name", typeof(string)) 
                    }
                });

                // Every selector here starts at Assembly, the inspected assembly. The WIP fields
                // sort by Timestamp and take the newest or the oldest entry. The Has fields look
                // only at current mount rows or unacknowledged recalls, while the Had fields look
                // at every mount row. Work order fields read the first work order detail. The
                // sequence field has an explicit null branch, so an assembly with no detail yields
                // a null int. Registration status yields the text None when there is no status.
                typeFields.Add(new FieldDefinitionGroup
                {
                    DisplayName = "Assembly",
                    Fields = new ObservableCollection<IFieldNode>()
                    {
                        new FieldDefinition(
                            "cid",
                            "CID",
                            "CID",
                            "Assembly.Component.CID",
                            typeof(string)),
                        new FieldDefinition(
                            "lastWipId",
                            "Last WIP ID",
                            "Last WIP ID",
                            "Assembly.Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId",
                            typeof(string)),
                        new FieldDefinition(
                            "FirstWipId",
                            "First WIP ID",
                            "First WIP ID",
                            "Assembly.Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId",
                            typeof(string)),
                        new FieldDefinition(
                            "config",
                            "Configuration",
                            "Configuration",
                            "Assembly.AssemblyConfiguration.Name",
                            typeof(string)),
                        new FieldDefinition(
                            "lastmodified",
                            "Last Modified",
                            "Last Modified",
                            "Assembly.Component.LastModified",
                            typeof(DateTimeOffset),
                            false,
                            "g"),
                        new FieldDefinition(
                            "disposition",
                            "Disposition",
                            "Disposition",
                            "Assembly.Component.Disposition.Value",
                            typeof(string)),
                        new FieldDefinition(
                            "customer",
                            "Customer",
                            "Customer",
                            "Assembly.Component.Account.Name",
                            typeof(SearchResultAccount)),
                        new FieldDefinition(
                            "workorder",
                            "Work Order",
                            "Work Order",
                            "Assembly.WorkOrderDetails.FirstOrDefault().WorkOrder.Description",
                            typeof(string)),
                        new FieldDefinition(
                            "workorderstatus", 
                            "Work Order Status",
                            "Work Order Status",
                            "Assembly.WorkOrderDetails.FirstOrDefault().WorkOrder.Status",
                            typeof(WorkOrderStatus)),
                        new FieldDefinition(
                            "workordersequence",
                            "Work Order Sequence",
                            "Work Order Sequence",
                            "Assembly.WorkOrderDetails.FirstOrDefault() == null ? Int32?(null) : Assembly.WorkOrderDetails.FirstOrDefault().Sequence",
                            typeof(int)),
                        new FieldDefinition(
                            "workordercustomer",
                            "Work Order Account",
                            "Work Order Account",
                            "Assembly.WorkOrderDetails.FirstOrDefault().WorkOrder.Account.Name",
                            typeof(SearchResultAccount)),
                        new FieldDefinition(
                            "registrationstatus",
                            "Registration Status",
                            "Registration Status",
                            "Assembly.Registration.Status == null ? \"None\" : Assembly.Registration.Status",
                            typeof(RegistrationStatus?)),
                        new FieldDefinition(
                            "registrationdate",
                            "Registration Date",
                            "Registration Date",
                            "Assembly.Registration.DateRegistered",
                            typeof(DateTimeOffset),
                            false,
                            "g"),
                        new FieldDefinition(
                            "registrationresponse",
                            "Registration Response",
                            "Wheelset Registration Response",
                            "Assembly.Registration.Response",
                            typeof(string)),
                        new FieldDefinition(
                            "Timestamp",
                            "Timestamp",
                            "Timestamp",
                            "Assembly.Timestamp",
                            typeof(DateTimeOffset),
                            false,
                            "g"),
                        new FieldDefinition(
                            "HasMisfit",
                            "Has Misfit",
                            "Has Misfits",
                            "Assembly.MountDatas.Any(IsCurrent == true && Misfit > 0)",
                            typeof(bool)),
                        new FieldDefinition(
                            "HadMisfit",
                            "Had Misfit",
                            "Had Misfits",
                            "Assembly.MountDatas.Any(Misfit > 0)",
                            typeof(bool)),
                        new FieldDefinition(
                            "HasRemount",
                            "Has Remount",
                            "Has Remount",
                            "Assembly.MountDatas.Any(IsCurrent == true && Remount == true)",
                            typeof(bool)),
                        new FieldDefinition(
                            "HadRemount",
                            "Had Remount",
                            "Had Remount",
                            "Assembly.MountDatas.Any(Remount == true)",
                            typeof(bool)),
                        new FieldDefinition(
                            "HasRecall",
                            "Has Recall",
                            "Has Recall",
                            "Assembly.AssemblySubcomponents.Any(Component.ComponentRecalls.Any(Acknowledged != true))",
                            typeof(bool)),
                        new FieldDefinition(
                            "Note",
                            "Note",
                            "Note",
                            "Assembly.Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note",
                            typeof(string)),
                        new FieldDefinition(
                            "HasAttachment",
                            "Has Attachment",
                            "Has Attachment",
                            "Assembly.Component.Attachments.Any()",
                            typeof(bool))
                    }
                });

                // The ALL list stops here. It has no definition timestamps, element fields,
                // position groups or Shipping group, because those depend on a concrete type.
                if (type == null)
                {
                    continue;
                }

                // GetInspectionDefinitions is queried again on every pass of the outer loop. Its
                // result is filtered here in memory to the definitions whose AssemblyType equals
                // this type.
                foreach (var t in GetInspectionDefinitions().OfType<AssemblyInspectionDefinitionViewModel>().Where(i => i.AssemblyType == type))
                {
                    // The field id is the definition name lowercased with spaces, backslashes and
                    // slashes removed, plus "timestamp". For example "Final / Check" becomes
                    // "finalchecktimestamp". Two names that differ only in those characters give
                    // the same id, and FindField returns the first. The selector yields null when
                    // the assembly has no inspection of this definition, otherwise the latest
                    // such inspection's Timestamp.
                    typeFields.First(ft => ft.DisplayName == "Assembly").Fields.Add(new FieldDefinition(
                        $"{t.Name.ToLower().Replace(" ", "").Replace("\\", "").Replace("/", "")}timestamp", 
                        t.Name + " Timestamp",
                        t.Name + "Timestamp",
                        $"(Assembly.AssemblyInspections.FirstOrDefault(AssemblyInspectionDefinitionId == Guid(\"{t.Id}\")) == null ? DateTimeOffset?(null) : Assembly.AssemblyInspections.OrderByDescending(Timestamp).FirstOrDefault(AssemblyInspectionDefinitionId == Guid(\"{t.Id}\")).Timestamp)",
                        typeof(DateTimeOffset),
                        false,
                        "g"));
                }

                // Element descriptions for the assembly's own component type, requested with a
                // null second argument and the current shop. Each becomes a field in the Assembly
                // group whose id is "Elements" followed by the element id.
                foreach (var element in ServiceLocator.Instance.GetService<IElementDescriptionService>().GetComponentElementDescriptions(type, null, _shopCode)) 
                {
                    // Lookup-backed elements show the name of the chosen lookup entry. Other
                    // elements show the raw stored Value. Both read the first ComponentElement
                    // with a matching ElementId.
                    if (element.HasLookups)
                    {
                        typeFields.First(ft => ft.DisplayName == "Assembly").Fields.Add(new FieldDefinition(
                            "Elements" + element.ElementId,
                            element.DisplayName,
                            type + " " + element.DisplayName,
                            "Assembly.Component.ComponentElements.FirstOrDefault(ElementId == \"" + element.ElementId + "\").Lookup.Name",
                            typeof(string)));
                    }
                    else
                    {
                        typeFields.First(ft => ft.DisplayName == "Assembly").Fields.Add(new FieldDefinition(
                            "Elements" + element.ElementId,
                            element.DisplayName,
                            type + " " + element.DisplayName,
                            "Assembly.Component.ComponentElements.FirstOrDefault(ElementId == \"" + element.ElementId + "\").Value",
                            typeof(string)));
                    }
                }

                // Includes nested positions: GetAllSubcomponentPositions appends the positions of
                // any subcomponent type that itself has subcomponents. The selectors below still
                // search Assembly.AssemblySubcomponents of the inspected assembly by type name and
                // position index.
                var subPositions = GetAllSubcomponentPositions(type);

                foreach (var position in subPositions)
                {
                    // A position with no name gives a group with an empty display name. Every
                    // field label in the group then starts with a space.
                    var displayPosition = position.Name ?? "";

                    // One group per position. Fields are only added afterwards, so the group is
                    // appended to typeFields only once it is complete.
                    var compTypeFields = new FieldDefinitionGroup()
                    {
                        DisplayName = displayPosition,
                        Fields = new ObservableCollection<IFieldNode>()
                    };

                    // Mountable positions also look at demounted parts. Each selector first looks
                    // for a current subcomponent with this type and index. If there is none, it
                    // reads the component from the first DemountDatas row with the same type and
                    // position, so a removed part's data is still shown. These positions also get
                    // the mount-history fields.
                    if (position.IsMountable)
                    {
                        // Field ids join the type name, the position index and a suffix. For
                        // example, type Axle at position 2 gives "Axle2CID". The ids must be
                        // unique within the type for GetField to find the intended entry.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}CID",
                            "CID",
                            displayPosition + " CID",
                            $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.CID : Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.CID",
                            typeof(string)));

                        // Last WIP ID sorts the component's WipIds by Timestamp, newest first, and
                        // takes the first. The First WIP ID field below uses ascending order
                        // instead.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}WipId",
                            "Last WIP ID",
                            $"{displayPosition + " Last WIP ID"}",
                            $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId : Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId",
                            typeof(string)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}FirstWipId",
                            "First WIP ID",
                            $"{displayPosition + " First WIP ID"}",
                            $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId : Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId",
                            typeof(string)));

                        // Both branches are guarded with Any. If neither a current subcomponent
                        // nor a demount row exists, the expression yields a null DateTimeOffset
                        // rather than a value-type column.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}LastModified",
                            "Last Modified",
                            $"{displayPosition + " Last Modified"}",
                            $"(Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.LastModified :  (Assembly.DemountDatas.Any(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.LastModified : DateTimeOffset?(null)))",
                            typeof(DateTimeOffset)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}Disposition",
                            "Disposition",
                            $"{displayPosition + " Disposition"}",
                            $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Disposition.Value : Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Disposition.Value",
                            typeof(string)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}Customer",
                            "Customer",
                            $"{displayPosition + " Customer"}",
                            $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Account.Name : Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Account.Name",
                            typeof(SearchResultAccount)));

                        // Dynamic LINQ scoping: inside the inner FirstOrDefault, ReasonCode
                        // belongs to the scrap reason and parent.ReasonCode to the scrap row. The
                        // matching reason's Reason text comes from the first scrap row that has
                        // one.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}ScrapReason",
                            "Scrap Reason",
                            $"{displayPosition + " Scrap Reason"}",
                            $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault() : Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault()",
                            typeof(string)));

                        // The first test requires a current subcomponent that has scrap records.
                        // Otherwise the selector falls to the demount row. If there is no demount
                        // row, it yields a null short.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}ScrapReasonCode",
                            "Scrap Reason Code",
                            $"{displayPosition + " Scrap Reason Code"}",
                            $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition} && Component.Scrap.Any()) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Scrap.Select(ReasonCode).FirstOrDefault() : Assembly.DemountDatas.Any(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Scrap.Select(ReasonCode).FirstOrDefault() : Int16?(null)",
                            typeof(short?)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}Note",
                            "Note",
                            $"{displayPosition + " Note"}",
                            $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note: Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note",

                            typeof(string)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}HasAttachment",
                            "Has Attachment",
                            $"{displayPosition + " Has Attachment"}",
                            $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Attachments.Any(): Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Attachments.Any()",
                            typeof(string)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}HasRecall",
                            "Has Recall",
                            $"{displayPosition + " Has Recall"}",
                            $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentRecalls.Any(Acknowledged != true) : Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentRecalls.Any(Acknowledged != true)",
                            typeof(bool)));

                        // Mount fields pick the newest MountDatas row for this type and position,
                        // sorted by MountTimeStamp. The null test on that row makes the timestamp
                        // nullable when the position was never mounted.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}MountTimestamp",
                            "Mount Timestamp",
                            $"{displayPosition + " Mount Timestamp"}",
                            $"(Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) == null ? DateTimeOffset?(null) : Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).MountTimeStamp)",
                            typeof(DateTimeOffset)));

                        // The same newest mount row supplies the operator, machine, reviewer, peak
                        // force, misfit code, remount flag, sequence number and comment fields
                        // that follow.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}MountOperator",
                            "Mount Operator",
                            $"{displayPosition + " Mount Operator"}",
                            $"Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Operator",
                            typeof(SearchResultUser)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}Machine",
                            "Mount Machine",
                            $"{displayPosition + " Mount Machine"}",
                            $"Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Machine.MachineName",
                            typeof(SearchResultMachine)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}ReviewedBy",
                            "Reviewed By",
                            $"{displayPosition + " Reviewed By"}",
                            $"Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).ReviewedBy.FirstOrDefault().Reviewer",
                            typeof(SearchResultUser)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}MountForce",
                            "Mount Force",
                            $"{displayPosition + " Mount Force"}",
                            $"Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).PeakForce",
                            typeof(decimal?)));

                        // Reports the Misfit value of the newest mount row for this position. The
                        // assembly-level HasMisfit and HadMisfit fields treat any value above zero
                        // as a misfit.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}MountStatus",
                            "Mount Status",
                            $"{displayPosition + " Mount Status"}",
                            $"Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Misfit",
                            typeof(MisfitCode?)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}Remount",
                            "Is Remount",
                            $"{displayPosition + " Is Remount"}",
                            $"Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Remount",
                            typeof(bool)));


                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}MountSequence",
                            "Mount Sequence",
                            $"{displayPosition + " Mount Sequence"}",
                            $"Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).SequenceNumber",
                            typeof(int)));

                        // True when the newest mount row for this position has at least one
                        // demount record.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}IsDemounted",
                            "Demounted",
                            $"{displayPosition + " Demounted"}",
                            $"Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).DemountDatas.Any()",
                            typeof(int)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}Comment",
                            "Mount Comment",
                            $"{displayPosition + " Mount Comment"}",
                            $"Assembly.MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Comment",
                             typeof(int)));

                        // Element fields for the position's component type, with the same
                        // current-subcomponent-then-demount-row lookup. Their ids add "Elements"
                        // and the element id after the type and position. For example,
                        // "Axle2Elements" followed by the element id.
                        foreach (var element in ServiceLocator.Instance.GetService<IElementDescriptionService>().GetComponentElementDescriptions(position.ComponentTypeName, null, _shopCode))
                        {
                            if (element.HasLookups)
                            {
                                compTypeFields.Fields.Add(new FieldDefinition(
                                    $"{position.ComponentTypeName}{position.ComponentPosition}Elements{element.ElementId}",
                                    element.DisplayName ?? "",
                                    displayPosition + " " + element.DisplayName,
                                    $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{element.ElementId}\").Lookup.Name : Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{element.ElementId}\").Lookup.Name",
                                    typeof(string)));

                                // Lookup-backed elements also get a second field, whose id ends in
                                // ".Value", that exposes the raw stored Value next to the lookup
                                // name.
                                compTypeFields.Fields.Add(new FieldDefinition(
                                    $"{position.ComponentTypeName}{position.ComponentPosition}Elements{element.ElementId}.Value",
                                    element.DisplayName + ".Value",
                                    displayPosition + " " + element.DisplayName + " Value",
                                    $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{element.ElementId}\").Value : Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{element.ElementId}\").Value",
                                    typeof(string)));
                            }
                            else
                            {
                                compTypeFields.Fields.Add(new FieldDefinition(
                                    $"{position.ComponentTypeName}{position.ComponentPosition}Elements{element.ElementId}",
                                    element.DisplayName ?? "",
                                    displayPosition + " " + element.DisplayName,
                                    $"Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{element.ElementId}\").Value : Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{element.ElementId}\").Value",
                                    typeof(string)));

                            }
                        }

                    }
                    else
                    {
                        // Non-mountable positions read only current subcomponents. They have no
                        // demount fallback and no mount fields, but they gain scrap date, operator
                        // and station fields.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}CID",
                            "CID",
                            displayPosition + " CID",
                            $"Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.CID",
                            typeof(string)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}WipId",
                            "Last WIP ID",
                            $"{displayPosition + " Last WIP ID"}",
                            $"Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId",
                            typeof(string)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}FirstWipId",
                            "First WIP ID",
                            $"{displayPosition + " First WIP ID"}",
                            $"Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId",
                            typeof(string)));

                        // Guarded with Any, so a position with no current subcomponent yields a
                        // null DateTimeOffset.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}LastModified",
                            "Last Modified",
                            $"{displayPosition + " Last Modified"}",
                            $"(Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}) ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.LastModified : DateTimeOffset?(null))",
                            typeof(DateTimeOffset)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}Disposition",
                            "Disposition",
                            $"{displayPosition + " Disposition"}",
                            $"Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Disposition.Value",
                            typeof(string)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}Customer",
                            "Customer",
                            $"{displayPosition + " Customer"}",
                            $"Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Account.Name",
                            typeof(SearchResultAccount)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}ScrapReason",
                            "Scrap Reason",
                            $"{displayPosition + " Scrap Reason"}",
                            $"Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault()",
                            typeof(string)));

                        // The condition is negated: the null short comes first, and it is returned
                        // when no current subcomponent at this position has any scrap record.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}ScrapReasonCode",
                            "Scrap Reason Code",
                            $"{displayPosition + " Scrap Reason Code"}",
                            $"!Assembly.AssemblySubcomponents.Any(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition} && Component.Scrap.Any()) ? Int16?(null) : Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Scrap.Select(ReasonCode).FirstOrDefault()",
                            typeof(short?)));

                        // Unlike the other fields, this label and the two below are built from the
                        // type name and index, not from the position's display name.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}ScrapTimestamp",
                            $"{position.ComponentTypeName}{position.ComponentPosition} Scrap Date",
                            $"{position.ComponentTypeName}{position.ComponentPosition} Scrap Date",
                            $"(Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Scrap.Any() ? Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Scrap.FirstOrDefault().Timestamp : DateTimeOffset?(null))",
                            typeof(DateTimeOffset?)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}ScrappedBy",
                            $"{position.ComponentTypeName}{position.ComponentPosition} Scrapped By",
                            $"{position.ComponentTypeName}{position.ComponentPosition} Scrapped By",
                            $"Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Scrap.FirstOrDefault().Operator",
                            typeof(SearchResultUser)));

                        // Inside the inner FirstOrDefault, parent.MachineNumber is the scrap row's
                        // machine number. It is matched against the machines of the component's
                        // shop, and that machine's name is returned.
                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}ScrappedAt",
                            $"{position.ComponentTypeName}{position.ComponentPosition} Scrap Station",
                            $"{position.ComponentTypeName}{position.ComponentPosition} Scrapped At",
                            $"Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Scrap.Select(Component.Shop.Machines.FirstOrDefault(MachineNumber == parent.MachineNumber)).Select(it.MachineName).FirstOrDefault()",
                            typeof(SearchResultMachine)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}Note",
                            "Note",
                            $"{displayPosition + " Note"}",
                            $"Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note",
                            typeof(string)));

                        compTypeFields.Fields.Add(new FieldDefinition(
                            $"{position.ComponentTypeName}{position.ComponentPosition}HasRecall",
                            "Has Recall",
                            $"{displayPosition + " Has Recall"}",
                            $"Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentRecalls.Any(Acknowledged != true)",
                            typeof(bool)));

                        // Same element handling as the mountable branch, but each selector reads
                        // only the current subcomponent.
                        foreach (var element in ServiceLocator.Instance.GetService<IElementDescriptionService>().GetComponentElementDescriptions(position.ComponentTypeName, null, _shopCode))
                        {
                            if (element.HasLookups)
                            {
                                compTypeFields.Fields.Add(new FieldDefinition(
                                    $"{position.ComponentTypeName}{position.ComponentPosition}Elements{element.ElementId}",
                                    element.DisplayName ?? "",
                                    displayPosition + " " + element.DisplayName,
                                    $"(Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{element.ElementId}\").Lookup.Name)",
                                    typeof(string)));

                                compTypeFields.Fields.Add(new FieldDefinition(
                                    $"{position.ComponentTypeName}{position.ComponentPosition}Elements{element.ElementId}.Value",
                                    element.DisplayName + ".Value",
                                    displayPosition + " " + element.DisplayName + " Value",
                                    $"(Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{element.ElementId}\").Value)",
                                    typeof(string)));
                            }
                            else
                            {
                                compTypeFields.Fields.Add(new FieldDefinition(
                                    $"{position.ComponentTypeName}{position.ComponentPosition}Elements{element.ElementId}",
                                    element.DisplayName ?? "",
                                    displayPosition + " " + element.DisplayName,
                                    $"(Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{position.ComponentTypeName}\" && Position == {position.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{element.ElementId}\").Value)",
                                    typeof(string)));
                            }
                        }

                    }

                    // Position groups follow the Assembly group in the order the positions came
                    // back, nested positions after their parents' level.
                    typeFields.Add(compTypeFields);
                }


                // For each direction, the component's shipment details are sorted newest first and
                // the first one whose shipment has that direction is taken. Its load number,
                // account name and completed and reviewed dates are then read. The group is added
                // only for concrete types.
                typeFields.Add(new FieldDefinitionGroup
                {
                    DisplayName = "Shipping",
                    Fields = new ObservableCollection<IFieldNode>()
                    {
                        new FieldDefinition("LastInboundShipmentLoadNumber", "Inbound Load #", "LastInboundLoadNumber", $"Assembly.Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.LoadNumber", typeof(string)),
                        new FieldDefinition("LastInboundAccount", "Inbound Account", "LastInboundAccount", $"Assembly.Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.Account.Name", typeof(SearchResultAccount)),
                        new FieldDefinition("LastInboundShipmentDateCompleted", "Inbound Date Completed", "LastInboundDateCompleted", $"Assembly.Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.DateCompleted", typeof(DateTimeOffset?)),
                        new FieldDefinition("LastInboundShipmentDateReviewed", "Inbound Date Reviewed", "LastInboundDateReviewed", $"Assembly.Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Inbound\").Shipment.DateReviewed", typeof(DateTimeOffset?)),
                        new FieldDefinition("LastOutboundShipmentLoadNumber", "Outbound Load #", "LastOutboundLoadNumber", $"Assembly.Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.LoadNumber", typeof(string)),
                        new FieldDefinition("LastOutboundAccount", "Outbound Account", "LastOutboundAccount", $"Assembly.Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.Account.Name", typeof(SearchResultAccount)),
                        new FieldDefinition("LastOutboundShipmentDateCompleted", "Outbound Date Completed", "LastOutboundDateCompleted", $"Assembly.Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.DateCompleted", typeof(DateTimeOffset?)),
                        new FieldDefinition("LastOutboundShipmentDateReviewed", "Outbound Date Reviewed", "LastOutboundDateReviewed", $"Assembly.Component.ShipmentDetails.OrderByDescending(Timestamp).FirstOrDefault(Shipment.Direction == \"Outbound\").Shipment.DateReviewed", typeof(DateTimeOffset?)),

                    }
                });

            }
        }



        /// <summary>
        /// Queries the database directly and ignores the shop code. It is static because it needs
        /// no instance state.
        /// </summary>
        internal static List<string> GetAssemblyTypes()
        {
            using (var db = Database.getEntities())
            {
                // A component type counts as an assembly type when it has at least one
                // subcomponent type. Only the names are loaded.
                return db.ComponentTypes.Where(c => c.SubComponentTypes.Any() == true).Select(ct => ct.Name).ToList();
            }
        }

        /// <summary>
        /// Lists the subcomponent positions configured for a parent type, then recursively appends
        /// the positions of every child type that has subcomponents. The result is an array even
        /// though the declared type is IEnumerable.
        /// </summary>
        public IEnumerable<SubcomponentPosition> GetAllSubcomponentPositions(string parentType)
        {
            using (var db = Database.getEntities())
            {
                List<SubcomponentPosition> positions;

                // The first attempt keeps configurations that either have no shops or list a shop
                // matching _shopCode. When _shopCode is null, every configuration passes.
                try
                {
                    // Distinct runs in the database over the projected columns. A position
                    // repeated by several matching configurations therefore appears once at this
                    // level.
                    positions = db
                        .AssemblyConfigurations
                        .Where(cfg => (!cfg.Shops.Any()) || cfg.Shops.Any(s => s.AARShopCode == _shopCode || _shopCode == null))
                        .Where(cfg => cfg.ComponentType == parentType)
                        .SelectMany(cfg => cfg.ComponentConfigurations)
                        .Select(x => new SubcomponentPosition
                        {
                            Name = x.Name,
                            ComponentDescription = x.ComponentType.Description,
                            ComponentTypeName = x.ComponentTypeName,
                            ComponentPosition = x.Index,
                            IsMountable = x.ComponentType.IsMountable,
                            HasSubcomponents = x.ComponentType.SubComponentTypes.Any()
                        })
                        .Distinct()
                        .ToList();
                }
                catch
                {

                    // Reached on any exception from the shop-filtered query. The query is repeated
                    // with no shop condition, so configurations from every shop contribute
                    // positions.
                    positions = db
                        .AssemblyConfigurations
                        .Where(cfg => cfg.ComponentType == parentType)
                        .SelectMany(cfg => cfg.ComponentConfigurations)
                        .Select(x => new SubcomponentPosition
                        {
                            Name = x.Name,
                            ComponentDescription = x.ComponentType.Description,
                            ComponentTypeName = x.ComponentTypeName,
                            ComponentPosition = x.Index,
                            IsMountable = x.ComponentType.IsMountable,
                            HasSubcomponents = x.ComponentType.SubComponentTypes.Any()
                        })
                        .Distinct()
                        .ToList();

                }

                // The ToList snapshot lets AddRange grow positions without changing the sequence
                // being enumerated. Appended child positions are not visited again by this loop,
                // but the recursive call handles their own children.
                foreach (var child in positions.Where(x => x.HasSubcomponents).ToList())
                {
                    // Each recursive call opens its own context and applies the same shop
                    // filtering. Positions from different levels are not de-duplicated against
                    // each other.
                    var newVals = GetAllSubcomponentPositions(child.ComponentTypeName);

                    positions.AddRange(newVals);
                }

                return positions.ToArray();
            }
        }

        #region ISearchService Overrides

        /// <summary>
        /// The assembly id is used as the row key, not the inspection id. GetQueryResults exposes
        /// it as Id and GetKeys returns it, so an assembly inspected several times yields several
        /// rows with the same key.
        /// </summary>
        public string KeySelector { get; } = "AssemblyId";

        /// <summary>
        /// A null type selects the ALL list. The returned list is the catalogue's own instance, so
        /// changes a caller makes to it change the catalogue.
        /// </summary>
        public List<FieldDefinitionGroup> GetAvailableFields(string componentType)
        {
            // The indexer throws KeyNotFoundException for a type that was not an assembly type
            // when the catalogue was built.
            return _availableFields[componentType ?? "ALL"];
        }

        /// <summary>
        /// Gathers every date-typed field across the type's groups. The result is lazy: the Union
        /// chain is evaluated only when the caller enumerates it.
        /// </summary>
        public IEnumerable<FieldDefinition> GetDateFields(string componentType)
        {
            IEnumerable<FieldDefinition> f = new List<FieldDefinition>();

            var groups = _availableFields[componentType ?? "ALL"];

            foreach (var group in groups)
            {
                // Union drops fields that FieldDefinition's default equality treats as equal, so a
                // field reachable twice is listed once.
                f = f.Union(GetDateFields(group));
            }

            return f;
        }

        /// <summary>
        /// A field counts as a date when its declared DataType is DateTime or DateTimeOffset,
        /// nullable or not. The selector's real result type is not consulted.
        /// </summary>
        protected IEnumerable<FieldDefinition> GetDateFields(FieldDefinitionGroup group)
        {
            IEnumerable<FieldDefinition> f = group.Fields
                .OfType<FieldDefinition>()
                .Where(fd => fd.DataType == typeof(DateTimeOffset) || fd.DataType == typeof(DateTimeOffset?) || fd.DataType == typeof(DateTime) || fd.DataType == typeof(DateTime?));

            // Groups can nest, since FieldDefinitionGroup entries can sit in Fields. Nested groups
            // are searched recursively.
            foreach (var subgroup in group.Fields.OfType<FieldDefinitionGroup>())
            {
                f = f.Union(GetDateFields(subgroup));
            }

            return f;
        }

        /// <summary>
        /// Returns the first match in group order: Inspection History, Assembly, then position
        /// groups, then Shipping. Returns null when no group has the id.
        /// </summary>
        public FieldDefinition GetField(string id, string componentType)
        {
            var groups = _availableFields[componentType ?? "ALL"];

            // FindField's matching rules belong to FieldDefinitionGroup. This loop only stops at
            // the first non-null result.
            foreach (var group in groups)
            {
                var ret = group.FindField(id);

                if (ret != null)
                {
                    return ret;
                }
            }

            return null;
        }

        /// <summary>
        /// Same search as GetField, returning only the selector string. ParseSearch,
        /// GetQueryResults and GroupCount turn ids into query text through this method.
        /// </summary>
        public string GetFieldSelector(string id, string componentType)
        {
            var groups = _availableFields[componentType ?? "ALL"];

            foreach (var group in groups)
            {
                var ret = group.FindField(id);

                if (ret != null)
                {
                    return ret.Selector;
                }
            }

            return null;
        }

        /// <summary>
        /// Every search starts here. The query is limited to _shopCode (or to all shops when it is
        /// null), each caller predicate is applied in turn, and ParseSearch narrows the result
        /// further. Ordering and paging are left to the callers.
        /// </summary>
        private IQueryable<AssemblyInspection> GetInspections(string componentType, LORRANIA6Entities context, IEnumerable<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
        {
            // This escape for a null _shopCode appears in every filter of this class except the
            // extra filters inside the Query methods.
            IQueryable<AssemblyInspection> queryable = context.AssemblyInspections.Where(x => x.AARShopCode == _shopCode || _shopCode == null);

            if (predicates != null)
            {
                // Parameters become a name-to-value dictionary that Dynamic LINQ exposes to each
                // predicate string. ToDictionary throws if two parameters share a name. When
                // parameters is null, an empty dictionary is used.
                var paramDictionary = parameters?.ToDictionary(k => k.Name, v => v.Value) ?? new Dictionary<string, object>();

                // Each predicate's Query string is parsed by Dynamic LINQ and added as another
                // Where, so all predicates must hold.
                queryable = predicates.Aggregate(queryable,
                                        (current, predicate) => current.Where(predicate.Query, paramDictionary));
            }

            // Runs even when predicates is null, so date and advanced conditions apply on every
            // path that passes a search context.
            queryable = ParseSearch(componentType, queryable, searchContext);

            return queryable;
        }

        /// <summary>
        /// Narrows the query according to the kind of search context. Date contexts add a range on
        /// one field, and advanced contexts apply each condition. Any other context, a text search
        /// included, leaves the query as it is.
        /// </summary>
        private IQueryable<AssemblyInspection> ParseSearch(string componentType, IQueryable<AssemblyInspection> queryable, SearchContext searchContext)
        {
            var returnQueryable = queryable;

            // The range is half-open: start inclusive, end exclusive. Ending at the midnight after
            // a day therefore includes that whole day and nothing from the next.
            if (searchContext is DateSearchContext)
            {
                DateSearchContext dateContext = (DateSearchContext)searchContext;

                if (dateContext.SearchStartDateOffset.HasValue)
                {
                    // The DateTimeOffset(DateTime) constructor uses the value's Kind. A UTC value
                    // gets a zero offset, while local or unspecified values get the machine's
                    // local offset.
                    var startDate = new DateTimeOffset(dateContext.SearchStartDateOffset.Value);

                    // An unknown or empty DateFieldId falls back to the inspection's own
                    // Timestamp.
                    if (string.IsNullOrEmpty(GetFieldSelector(dateContext.DateFieldId, componentType)))
                    {
                        returnQueryable = returnQueryable.Where(c => c.Timestamp >= startDate);
                    }
                    else
                    {
                        // The catalogue selector is joined with ">= @0" and the start value is
                        // bound as the parameter. For example, the inspectiontimestamp field gives
                        // "Timestamp >= @0".
                        returnQueryable = returnQueryable.Where(GetFieldSelector(dateContext.DateFieldId, componentType) + " >= @0", startDate);
                    }
                }

                // The end bound is handled independently, so a context with only a start, or only
                // an end, yields an open-ended range.
                if (dateContext.SearchEndDateOffset.HasValue)
                {
                    var endDate = new DateTimeOffset(dateContext.SearchEndDateOffset.Value);

                    if (string.IsNullOrEmpty(GetFieldSelector(dateContext.DateFieldId, componentType)))
                    {
                        returnQueryable = returnQueryable.Where(c => c.Timestamp < endDate);
                    }
                    else
                    {
                        returnQueryable = returnQueryable.Where(GetFieldSelector(dateContext.DateFieldId, componentType) + " < @0", endDate);
                    }
                }
            }
            else if (searchContext is AdvancedSearchContext)
            {
                // A context with no conditions, or an empty list of them, is left unfiltered.
                AdvancedSearchContext advancedSearchContext = (AdvancedSearchContext)searchContext;

                if (advancedSearchContext.SearchConditions != null && advancedSearchContext.SearchConditions.Any())
                {
                    // Each condition's Evaluate receives the query as built so far. The cast
                    // throws InvalidCastException if a condition returns something other than an
                    // IQueryable of AssemblyInspection.
                    returnQueryable = advancedSearchContext.SearchConditions.Aggregate(returnQueryable, (current, cond) => (IQueryable<AssemblyInspection>)cond.Evaluate(current));
                }
            }

            return returnQueryable;
        }

        /// <summary>
        /// Projects the filtered rows into view models. It builds one Dynamic LINQ select that
        /// returns the key as Id and each requested field as Field0, Field1 and so on, then reads
        /// these back by reflection.
        /// </summary>
        private List<QueryResultViewModel> GetQueryResults(string componentType,
            IQueryable whereClause,
            int startIndex,
            FieldDefinitionList selectFields,
            string searchText = null)
        {
            try
            {
                int numFields = 0;

                // numFields is incremented inside the Select lambda, and string.Join enumerates it
                // once in order, so the aliases match the list positions. Two fields with
                // selectors Timestamp and Shift give "new (AssemblyId as Id ,Timestamp as Field0,
                // Shift as Field1)".
                string selectString = "new (" +
                    KeySelector + " as Id " +
                    (selectFields.Any() ? "," : string.Empty) +
                    string.Join(", ", selectFields.Select(f => String.Format("{0} as Field{1}", GetFieldSelector(f.Id, componentType), numFields++))) + ")";

                // The select is executed here, and every row of the page is loaded before
                // conversion.
                var results = whereClause.Select(selectString).AsEnumerable().ToList();

                // Row numbers start at one past startIndex, so they continue across pages. A page
                // that starts at index 20 numbers its first row 21.
                int index = startIndex + 1;

                var queryResults = new List<QueryResultViewModel>();

                // Each result is an anonymous type generated by Dynamic LINQ, so values are read
                // through GetProperty rather than a compile-time type.
                foreach (dynamic result in results)
                {
                    var resultTypes = result.GetType();

                    // The as operator yields null when Id is not a Guid.
                    Guid? resultId = resultTypes.GetProperty("Id").GetValue(result) as Guid?;

                    List<Field> resultFields = new List<Field>();

                    for (int numField = 0; numField < selectFields.Count; numField++)
                    {
                        // The loop index matches the alias numbering above, so Field0 belongs to
                        // selectFields[0].
                        var fieldValue = resultTypes.GetProperty($"Field{numField}").GetValue(result);

                        // A field is flagged as matching only when searchText and the value are
                        // both present and the value's ToString contains the text. Contains here
                        // is ordinal and case-sensitive. The field's Hidden flag and format string
                        // are copied as they are.
                        resultFields.Add(new Field(selectFields[numField].Id, fieldValue, selectFields[numField].FormatString) { Hidden = selectFields[numField].Hidden, MatchesSearchCriteria = searchText != null && fieldValue != null && fieldValue?.ToString().Contains(searchText) });
                    }

                    queryResults.Add(new QueryResultViewModel(resultId, resultFields) { Index = index++ });
                }

                return queryResults;
            }
            catch (Exception ex)
            {
                // Any failure, including a selector that does not parse, is written to debug
                // output. The method then returns null rather than a partial list.
                Debug.WriteLine(ex);
                return null;
            }
        }

        /// <summary>
        /// Fetches the inspections by key (KeySelector, the assembly id) for the current shop. The
        /// default order is newest Timestamp first.
        /// </summary>
        public List<QueryResultViewModel> Query(string componentType, IEnumerable<Guid> keys, FieldDefinitionList selectedFieldDefinitions, string orderBy = null)
        {
            // The context stays open until GetQueryResults has run, because the select executes
            // inside it.
            using (var db = Database.getEntities())
            {
                // With null predicates, parameters and context, GetInspections applies only the
                // shop filter. keys.Contains becomes a database-side membership test against
                // AssemblyId.
                var query = GetInspections(componentType, db, null, null, null)
                    .Where(i => keys.Contains(i.AssemblyId))
                    .OrderBy(orderBy ?? "Timestamp DESC");

                // This filter has no null escape. It keeps only rows whose shop code equals
                // _shopCode, on top of the GetInspections filter.
                query = query.Where(r => r.AARShopCode == _shopCode);

                // Numbering starts at 1, and no search text is passed, so no field is flagged as
                // matching.
                return GetQueryResults(componentType, query, 0, selectedFieldDefinitions);
            }
        }

        /// <summary>
        /// Passes the instance's shop code to the overload below.
        /// </summary>
        public List<QueryResultViewModel> Query(
            string componentType, 
            List<QueryPredicate> predicates, 
            List<QueryParameter> parameters, 
            SearchContext searchContext,
            FieldDefinitionList selectFields,
            string orderBy, 
            int? index, 
            int? count)
        {
            // The shop code is passed as an argument, so this call and a direct call with another
            // code differ only in the final filter of that overload.
            return Query(_shopCode, componentType, predicates, parameters, searchContext, selectFields, orderBy, index, count);
        }

        /// <summary>
        /// Runs the search pipeline, orders by orderBy (or newest Timestamp first), pages with
        /// index and count, and returns projected rows. Text search contexts only mark matching
        /// fields; they do not filter rows.
        /// </summary>
        public List<QueryResultViewModel> Query(
            string shopCode,
            string componentType, 
            List<QueryPredicate> predicates, 
            List<QueryParameter> parameters, 
            SearchContext searchContext, 
            FieldDefinitionList selectedFields, 
            string orderBy = null, 
            int? index = null, 
            int? count = null)
        {
            // A zero or negative count gives an empty list without a query. A null count skips
            // this, because the lifted comparison is false.
            if (count <= 0)
            {
                return new List<QueryResultViewModel>();
            }

            using (var db = Database.getEntities())
            {
                // orderBy is a Dynamic LINQ ordering string, for example "Timestamp DESC".
                var counter = GetInspections(componentType, db, predicates, parameters, searchContext).OrderBy(orderBy ?? "Timestamp DESC");

                // The Entity Framework Skip and Take overloads that take a lambda send the page
                // values as query parameters rather than constants in the query text.
                if (index.HasValue) counter = counter.Skip(() => index.Value);
                if (count.HasValue) counter = counter.Take(() => count.Value);

                // Rows must match both this shopCode argument and the _shopCode filter already
                // applied in GetInspections.
                counter = counter.Where(r => r.AARShopCode == shopCode);

                // index ?? 0 keeps row numbering continuous across pages. The text is taken only
                // when the context is a TextSearchContext.
                return GetQueryResults(componentType, counter, index ?? 0, selectedFields, (searchContext as TextSearchContext)?.SearchText);
            }
        }

        /// <summary>
        /// Same filtering, ordering and paging as Query, but returns only the KeySelector values.
        /// Because those are assembly ids, the same id repeats once for each of its inspections.
        /// </summary>
        public Guid[] GetKeys(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, string orderBy, int? index, int? count)
        {
            using (var db = Database.getEntities())
            {
                var counter = GetInspections(componentType, db, predicates, parameters, searchContext).OrderBy(orderBy ?? "Timestamp DESC");

                if (index.HasValue) counter = counter.Skip(() => index.Value);
                if (count.HasValue) counter = counter.Take(() => count.Value);

                // Select with the KeySelector string gives an untyped sequence. Cast to Guid
                // assumes the key column is a Guid.
                return counter.Select(KeySelector).Cast<Guid>().ToArray();
            }
        }

        /// <summary>
        /// Counts the whole filtered set, ignoring ordering and paging.
        /// </summary>
        public int Count(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext)
        {
            using (var db = Database.getEntities())
            {
                // Count runs in the database. Predicates and search contexts narrow it exactly as
                // they do in Query.
                return GetInspections(componentType, db, predicates, parameters, searchContext).Count();
            }
        }

        /// <summary>
        /// Counts inspections per value of the groupBy field. Non-date fields, or calls without a
        /// date bucket, group in the database. Date fields with a bucket load the values and group
        /// them in memory by day, week, month or year.
        /// </summary>
        public Dictionary<string, int> GroupCount(string componentType, List<QueryPredicate> predicates, List<QueryParameter> parameters, SearchContext searchContext, FieldDefinition groupBy, string dateGroupBy)
        {
            using (var db = Database.getEntities())
            {
                var dict = new Dictionary<string, int>();

                IQueryable queryable = GetInspections(componentType, db, predicates, parameters, searchContext);

                // The in-memory date path is taken only when dateGroupBy is set and the field's
                // underlying type is DateTime or DateTimeOffset. Otherwise grouping happens in the
                // database.
                if (string.IsNullOrWhiteSpace(dateGroupBy) || (Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) != typeof(DateTime) && (Nullable.GetUnderlyingType(groupBy.DataType) ?? groupBy.DataType) != typeof(DateTimeOffset))
                {
                    // If groupBy has no selector, the constant 1 is used as the key, which puts
                    // every row into one group.
                    queryable = queryable
                        .GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it")
                        .Select("new (Key as myLabel, Count() as myCount)");
                }
                else
                {
                    try
                    {
                        // Values are parsed from their string form. A DateTimeOffset string
                        // carries its offset, which DateTime.Parse converts to local time. Null
                        // values are skipped and not counted.
                        List<DateTime> dataVals = new List<DateTime>();

                        // Enumerating this executes the query and loads one value per inspection
                        // into memory.
                        foreach (var date in queryable.Select(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it"))
                        {
                            if (date != null)
                                dataVals.Add(DateTime.Parse(date.ToString()));
                        }

                        // Each case truncates the values to the start of their bucket and sorts
                        // them. Any other dateGroupBy text leaves them as they are, and the final
                        // GroupBy on Date then buckets by day.
                        switch (dateGroupBy)
                        {
                            case "Day":
                                dataVals = dataVals.Select(d => new DateTime(d.Year, d.Month, d.Day)).OrderBy(d => d).ToList();
                                break;
                            case "Week":
                                // Moves each date to a Monday: DayOfWeek is Sunday 0 through
                                // Saturday 6. A Wednesday (3) moves by -2 to the Monday before it,
                                // while a Sunday (0) moves by +1 to the following Monday. The time
                                // of day is dropped later by the GroupBy on Date.
                                dataVals = dataVals.Select(d => d.AddDays(((int)d.DayOfWeek * -1) + 1)).OrderBy(d => d).ToList();
                                break;
                            case "Month":
                                dataVals = dataVals.Select(d => new DateTime(d.Year, d.Month, 1)).OrderBy(d => d).ToList();
                                break;
                            case "Year":
                                dataVals = dataVals.Select(d => new DateTime(d.Year, 1, 1)).OrderBy(d => d).ToList();
                                break;
                            default:
                                break;
                        }

                        // The in-memory grouping reuses the Dynamic LINQ select over an
                        // EnumerableQuery, so the result has the same myLabel and myCount shape as
                        // the database path. LINQ to Objects emits groups in first-seen order, so
                        // the sort gives date order.
                        queryable = dataVals.AsQueryable()
                            .GroupBy(d => d.Date)
                            .Select("new (Key as myLabel, Count() as myCount)");
                    }
                    catch (Exception)
                    {
                        // On any failure in the date path, such as a value that does not parse,
                        // the query is rebuilt and grouped in the database by the raw field value,
                        // with no bucketing.
                        queryable = GetInspections(componentType, db, predicates, parameters, searchContext)
                            .GroupBy(GetFieldSelector(groupBy?.Id, componentType) ?? "1", "it")
                            .Select("new (Key as myLabel, Count() as myCount)");
                    }
                }

                // Handles results from either path the same way, reading the two aliased
                // properties by reflection.
                foreach (var result in queryable)
                {
                    var resultType = result.GetType();
                    // DateTime keys from a bucketed grouping are labelled with the current
                    // culture's short date pattern. Every other key uses ToString, and a null key
                    // gives a null label.
                    var label = string.IsNullOrWhiteSpace(dateGroupBy) || !(resultType.GetProperty("myLabel").GetValue(result) is DateTime) ? resultType.GetProperty("myLabel").GetValue(result)?.ToString() : (resultType.GetProperty("myLabel").GetValue(result) as DateTime?)?.ToString("d");
                    var count = (int)resultType.GetProperty("myCount").GetValue(result);

                    // A null label is stored under the empty string. Dictionary.Add throws if two
                    // groups produce the same label text.
                    dict.Add(label ?? string.Empty, count);
                }

                return dict;
            }
        }
        #endregion

        /// <summary>
        /// Returns every ComponentInspectionElements row as a view element with its display name
        /// and description. There is no shop or definition filter.
        /// </summary>
        public IEnumerable<InspectionDefinitionElement> GetInspectionDefinitionsElements()
        {
            using (var db = Database.getEntities())
            {
                // The projection runs in the database, and ToList materialises it before the
                // context is disposed.
                var ret = db.ComponentInspectionElements.Select(e => new InspectionDefinitionElement()
                {
                    ElementId = e.ElementID,
                    DisplayNameId = e.ElementDescription.DisplayName,
                    DescriptionId = e.ElementDescription.Description
                }).ToList();

                return ret;
            }
        }

        /// <summary>
        /// Loads the shop's assembly inspection definitions, each with its component
        /// sub-inspections and their elements. The constructor calls this once per assembly type.
        /// </summary>
        public IEnumerable<InspectionDefinitionViewModel> GetInspectionDefinitions()
        {
            using (var db = Database.getEntities())
            {
                // AsNoTracking because the results are only projected into view models, never
                // saved through this context.
                var inspections = db.AssemblyInspectionDefinitions.AsNoTracking().Where(i => i.AARShopCode == _shopCode || _shopCode == null);

                // The nested Select and ToList calls are translated into the same query, so the
                // whole tree comes back in one round trip.
                var ret = inspections.Select(dbResult => new AssemblyInspectionDefinitionViewModel
                {
                    Id = dbResult.Id,
                    Name = dbResult.Name,
                    AssemblyType = dbResult.AssemblyType,
                    AARShopCode = dbResult.AARShopCode,
                    Description = dbResult.Description,
                    SubInspections = dbResult.AssemblyInspectionDefinition_ComponentInspections
                        .Select(i => new ComponentInspectionDefinitionViewModel()
                        {
                            Id = i.ComponentInspectionDefinition.Id,
                            Name = i.ComponentInspectionDefinition.Name,
                            AARShopCode = i.ComponentInspectionDefinition.AARShopCode,
                            Description = i.ComponentInspectionDefinition.Description,
                            ComponentTypeName = i.ComponentInspectionDefinition.ComponentTypeName,
                            Elements = i.ComponentInspectionDefinition.ComponentInspectionDefinition_Elements.Select(e => new InspectionDefinitionElement()
                            {
                                ElementId = e.ElementID,
                                DisplayNameId = e.ElementDescription.DisplayName,
                                DescriptionId = e.ElementDescription.Description,
                                EnforceRequirement = e.EnforceRequirement,
                                LoadPreviousValue = e.LoadPreviousValue
                            }).ToList()
                        }).ToList()
                }).ToList();

                return ret;
            }
        }

        /// <summary>
        /// Same projection as GetInspectionDefinitions, restricted to definitions whose
        /// AssemblyType equals componentType. A null type matches only definitions with a null
        /// AssemblyType.
        /// </summary>
        public IEnumerable<InspectionDefinitionViewModel> GetInspectionDefinitionsByComponentType(string componentType)
        {
            using (var db = Database.getEntities())
            {
                var inspections = db.AssemblyInspectionDefinitions.AsNoTracking().Where(i => (i.AARShopCode == _shopCode || _shopCode == null) && i.AssemblyType == componentType);

                var ret = inspections.Select(dbResult => new AssemblyInspectionDefinitionViewModel
                {
                    Id = dbResult.Id,
                    Name = dbResult.Name,
                    AssemblyType = dbResult.AssemblyType,
                    AARShopCode = dbResult.AARShopCode,
                    Description = dbResult.Description,
                    SubInspections = dbResult.AssemblyInspectionDefinition_ComponentInspections
                        .Select(i => new ComponentInspectionDefinitionViewModel()
                        {
                            Id = i.ComponentInspectionDefinition.Id,
                            Name = i.ComponentInspectionDefinition.Name,
                            AARShopCode = i.ComponentInspectionDefinition.AARShopCode,
                            Description = i.ComponentInspectionDefinition.Description,
                            ComponentTypeName = i.ComponentInspectionDefinition.ComponentTypeName,
                            Elements = i.ComponentInspectionDefinition.ComponentInspectionDefinition_Elements.Select(e => new InspectionDefinitionElement()
                            {
                                ElementId = e.ElementID,
                                DisplayNameId = e.ElementDescription.DisplayName,
                                DescriptionId = e.ElementDescription.Description,
                                EnforceRequirement = e.EnforceRequirement,
                                LoadPreviousValue = e.LoadPreviousValue
                            }).ToList()
                        }).ToList()
                }).ToList();

                return ret;
            }
        }

        /// <summary>
        /// Looks up one definition by name within the shop filter. It returns null when there is
        /// none and the first match when several share the name.
        /// </summary>
        public InspectionDefinitionViewModel GetInspectionDefinition(string name)
        {
            using (var db = Database.getEntities())
            {
                // Loads a tracked entity. The mapping below reads its navigation properties, so it
                // must run before the context is disposed.
                var dbResult = db.AssemblyInspectionDefinitions.FirstOrDefault(i => (i.AARShopCode == _shopCode || _shopCode == null) && i.Name == name);

                if (dbResult == null)
                {
                    return null;
                }

                // Unlike the list methods, this projection runs in memory over the loaded entity,
                // one sub-inspection at a time.
                var ret = new AssemblyInspectionDefinitionViewModel
                {
                    Id = dbResult.Id,
                    Name = dbResult.Name,
                    AssemblyType = dbResult.AssemblyType,
                    AARShopCode = dbResult.AARShopCode,
                    Description = dbResult.Description,
                    SubInspections = dbResult.AssemblyInspectionDefinition_ComponentInspections
                        .Select(i => new ComponentInspectionDefinitionViewModel()
                        {
                            Id = i.ComponentInspectionDefinition.Id,
                            Name = i.ComponentInspectionDefinition.Name,
                            AARShopCode = i.ComponentInspectionDefinition.AARShopCode,
                            Description = i.ComponentInspectionDefinition.Description,
                            ComponentTypeName = i.ComponentInspectionDefinition.ComponentTypeName,
                            Elements = i.ComponentInspectionDefinition.ComponentInspectionDefinition_Elements.Select(e => new InspectionDefinitionElement()
                            {
                                ElementId = e.ElementID,
                                DisplayNameId = e.ElementDescription.DisplayName,
                                DescriptionId = e.ElementDescription.Description,
                                EnforceRequirement = e.EnforceRequirement,
                                LoadPreviousValue = e.LoadPreviousValue
                            }).ToList()
                        }).ToList()
                };

                return ret;
            }
        }

        /// <summary>
        /// Looks up by id with no shop filter, so a definition from any shop can be returned.
        /// </summary>
        public InspectionDefinitionViewModel GetInspectionDefinition(Guid id)
        {
            using (var db = Database.getEntities())
            {
                // Returns null when the id is not found. The mapping must stay inside the using
                // block for the same reason as in the by-name lookup.
                var dbResult = db.AssemblyInspectionDefinitions.FirstOrDefault(i => i.Id == id);

                if (dbResult == null)
                {
                    return null;
                }

                var ret = new AssemblyInspectionDefinitionViewModel
                {
                    Id = dbResult.Id,
                    Name = dbResult.Name,
                    AssemblyType = dbResult.AssemblyType,
                    AARShopCode = dbResult.AARShopCode,
                    Description = dbResult.Description,
                    SubInspections = dbResult.AssemblyInspectionDefinition_ComponentInspections
                    .Select(i => new ComponentInspectionDefinitionViewModel()
                    {
                        Id = i.ComponentInspectionDefinition.Id,
                        Name = i.ComponentInspectionDefinition.Name,
                        AARShopCode = i.ComponentInspectionDefinition.AARShopCode,
                        Description = i.ComponentInspectionDefinition.Description,
                        ComponentTypeName = i.ComponentInspectionDefinition.ComponentTypeName,
                        Elements = i.ComponentInspectionDefinition.ComponentInspectionDefinition_Elements.Select(e => new InspectionDefinitionElement()
                        {
                            ElementId = e.ElementID,
                            DisplayNameId = e.ElementDescription.DisplayName,
                            DescriptionId = e.ElementDescription.Description,
                            EnforceRequirement = e.EnforceRequirement,
                            LoadPreviousValue = e.LoadPreviousValue
                        }).ToList()
                    }).ToList()
                };

                return ret;
            }
        }

        /// <summary>
        /// Creates or updates one assembly definition matched by Id. It drops links to
        /// sub-inspections the view model no longer lists, creates or renames the component
        /// definitions it does list, and links them. One SaveChanges commits everything, after
        /// which new ids are copied back.
        /// </summary>
        public void SaveDefinition(InspectionDefinitionViewModel definitionVm)
        {
            using (var db = Database.getEntities())
            {
                // View models of any other definition type are ignored without error.
                AssemblyInspectionDefinitionViewModel assemblyInspectionVm = definitionVm as AssemblyInspectionDefinitionViewModel;

                if (assemblyInspectionVm == null)
                {
                    return;
                }

                var assemblyInspections = db.AssemblyInspectionDefinitions;

                // A view model with a null Id matches nothing, so a new entity is created.
                var dbResult = assemblyInspections.FirstOrDefault(i => i.Id == assemblyInspectionVm.Id);

                // The shop code is set only when a definition is created. Saving an existing
                // definition keeps its original shop code.
                if (dbResult == null)
                {
                    dbResult = new AssemblyInspectionDefinition()
                    {
                        AARShopCode = assemblyInspectionVm.AARShopCode
                    };

                    assemblyInspections.Add(dbResult);
                }

                // Name, description and assembly type are overwritten on every save, whether the
                // entity is new or existing.
                dbResult.Name = assemblyInspectionVm.Name;
                dbResult.Description = assemblyInspectionVm.Description;
                dbResult.AssemblyType = assemblyInspectionVm.AssemblyType;


                // The ToList snapshot allows removal during iteration. A sub-inspection view model
                // with a null Id never matches a link, so it cannot keep an existing link alive.
                foreach (var subDb in dbResult.AssemblyInspectionDefinition_ComponentInspections.ToList())
                {
                    var sub = assemblyInspectionVm.SubInspections.FirstOrDefault(s => s.Id == subDb.ComponentInspectionDefinitionId);

                    if (sub == null)
                    {
                        dbResult.AssemblyInspectionDefinition_ComponentInspections.Remove(subDb);
                    }
                }

                // Each listed sub-inspection is looked up by Id. A null Id finds no row, so a new
                // component definition is created.
                foreach (var sub in assemblyInspectionVm.SubInspections)
                {
                    var componentInspection = db.ComponentInspectionDefinitions.FirstOrDefault(i => i.Id == sub.Id);

                    // Elements are copied only when a component definition is created. For an
                    // existing definition only Name and Description are updated below.
                    if (componentInspection == null)
                    {
                        componentInspection = new ComponentInspectionDefinition()
                        {
                            ComponentTypeName = sub.ComponentTypeName,
                            AARShopCode = sub.AARShopCode,
                            ComponentInspectionDefinition_Elements = new List<ComponentInspectionDefinition_Elements>(sub.Elements.Select(e => new ComponentInspectionDefinition_Elements()
                        {
                            AARShopCode = sub.AARShopCode,
                            ElementID = e.ElementId,
                            EnforceRequirement = e.EnforceRequirement,
                            LoadPreviousValue = e.LoadPreviousValue
                        }))
                        };

                        db.ComponentInspectionDefinitions.Add(componentInspection);
                    }

                    // Runs for existing and new component definitions alike.
                    componentInspection.Name = sub.Name;
                    componentInspection.Description = sub.Description;

                    // Adds a link only when none exists for this component definition id, so
                    // saving twice does not duplicate links.
                    if (!dbResult.AssemblyInspectionDefinition_ComponentInspections.Any(s => s.ComponentInspectionDefinitionId == componentInspection.Id))
                    {
                        dbResult.AssemblyInspectionDefinition_ComponentInspections.Add(new AssemblyInspectionDefinition_ComponentInspections()
                        {
                            ComponentInspectionDefinition = componentInspection,
                            ComponentTypeName = componentInspection.ComponentTypeName
                        });
                    }
                }

                // Generated ids exist only after this save, which is why the copy-back below
                // follows it.
                db.SaveChanges();

                // The copy-back happens only for a definition that had no Id. Sub-inspections
                // added to an existing definition do not receive their ids here.
                if (!assemblyInspectionVm.Id.HasValue)
                {
                    assemblyInspectionVm.Id = dbResult.Id;

                    foreach (var sub in assemblyInspectionVm.SubInspections)
                    {
                        if (!sub.Id.HasValue)
                        {
                            // Matches by component type name, taking the first link of that type.
                            // If two sub-inspections share a type, both receive the first link's
                            // definition id.
                            sub.Id = dbResult.AssemblyInspectionDefinition_ComponentInspections.FirstOrDefault(subi => subi.ComponentTypeName == sub.ComponentTypeName)?.ComponentInspectionDefinitionId;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Bulk counterpart of SaveDefinition. Definitions and component definitions are matched by
        /// Name rather than Id, and a single SaveChanges at the end commits the whole batch
        /// together.
        /// </summary>
        public void SaveDefinitions(IEnumerable<InspectionDefinitionViewModel> definitions)
        {
            using (var db = Database.getEntities())
            {
                // All assembly definitions from every shop are loaded once. Definitions created
                // during this loop are not added to this list.
                var dbResults = db.AssemblyInspectionDefinitions.ToList();

                foreach (var definition in definitions)
                {

                    AssemblyInspectionDefinitionViewModel assemblyInspectionVm = definition as AssemblyInspectionDefinitionViewModel;

                    if (assemblyInspectionVm == null)
                    {
                        continue;
                    }

                    var assemblyInspections = db.AssemblyInspectionDefinitions;

                    // Matching is by name only, across shops. A definition with the same name from
                    // another shop is updated rather than a new one created.
                    var dbResult = dbResults.FirstOrDefault(d => d.Name == definition.Name);

                    if (dbResult == null)
                    {
                        dbResult = new AssemblyInspectionDefinition()
                        {
                            AARShopCode = assemblyInspectionVm.AARShopCode
                        };

                        assemblyInspections.Add(dbResult);
                    }

                    dbResult.Name = assemblyInspectionVm.Name;
                    dbResult.Description = assemblyInspectionVm.Description;
                    dbResult.AssemblyType = assemblyInspectionVm.AssemblyType;


                    // Link removal still compares ids, even though component definitions are found
                    // by name below.
                    foreach (var subDb in dbResult.AssemblyInspectionDefinition_ComponentInspections.ToList())
                    {
                        var sub = assemblyInspectionVm.SubInspections.FirstOrDefault(s => s.Id == subDb.ComponentInspectionDefinitionId);

                        if (sub == null)
                        {
                            dbResult.AssemblyInspectionDefinition_ComponentInspections.Remove(subDb);
                        }
                    }

                    foreach (var sub in assemblyInspectionVm.SubInspections)
                    {
                        // The lookup queries the database by name. Component definitions added
                        // earlier in this batch are not yet saved, so they are not found here.
                        var componentInspection = db.ComponentInspectionDefinitions.FirstOrDefault(i => i.Name == sub.Name);

                        if (componentInspection == null)
                        {
                            componentInspection = new ComponentInspectionDefinition()
                            {
                                ComponentTypeName = sub.ComponentTypeName,
                                AARShopCode = sub.AARShopCode,
                                ComponentInspectionDefinition_Elements = new List<ComponentInspectionDefinition_Elements>(sub.Elements.Select(e => new ComponentInspectionDefinition_Elements()
                                {
                                    AARShopCode = sub.AARShopCode,
                                    ElementID = e.ElementId,
                                    EnforceRequirement = e.EnforceRequirement,
                                    LoadPreviousValue = e.LoadPreviousValue
                                }))
                            };

                            db.ComponentInspectionDefinitions.Add(componentInspection);
                        }

                        componentInspection.Name = sub.Name;
                        componentInspection.Description = sub.Description;

                        if (!dbResult.AssemblyInspectionDefinition_ComponentInspections.Any(s => s.ComponentInspectionDefinitionId == componentInspection.Id))
                        {
                            dbResult.AssemblyInspectionDefinition_ComponentInspections.Add(new AssemblyInspectionDefinition_ComponentInspections()
                            {
                                ComponentInspectionDefinition = componentInspection,
                                ComponentTypeName = componentInspection.ComponentTypeName
                            });
                        }
                    }
                }

                // One save for the whole batch. Unlike SaveDefinition, no generated ids are copied
                // back to the view models.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// Removes an assembly definition by Id together with its sub-inspection links. The
        /// component definitions themselves are kept. This method does not consult InUse.
        /// </summary>
        public void DeleteDefinition(InspectionDefinitionViewModel definitionVm)
        {
            using (var db = Database.getEntities())
            {
                AssemblyInspectionDefinitionViewModel assemblyInspection = definitionVm as AssemblyInspectionDefinitionViewModel;

                if (assemblyInspection == null)
                {
                    return;
                }

                var inspections = db.AssemblyInspectionDefinitions;

                var inspection = inspections.FirstOrDefault(i => i.Id == assemblyInspection.Id);

                if (inspection == null)
                {
                    return;
                }

                // The link rows are detached from the definition before the definition itself is
                // removed.
                inspection.AssemblyInspectionDefinition_ComponentInspections.Clear();

                inspections.Remove(inspection);

                // Both changes are sent in one SaveChanges. An unknown Id or a non-assembly view
                // model returns earlier without saving.
                db.SaveChanges();
            }
        }

        /// <summary>
        /// True only when a definition with this Id exists and has at least one recorded assembly
        /// inspection. A null Id gives false.
        /// </summary>
        public bool InUse(InspectionDefinitionViewModel definitionVm)
        {
            using (var db = Database.getEntities())
            {
                // Any runs in the database, so no inspection rows are loaded.
                return db.AssemblyInspectionDefinitions.Any(d => d.Id == definitionVm.Id && d.AssemblyInspections.Any());
            }
        }

        /// <summary>
        /// Loads one assembly inspection's header as a view model, with no shop filter. Returns
        /// null for an unknown id.
        /// </summary>
        public AssemblyInspectionViewModel GetAssemblyInspection(Guid id)
        {
            using (var db = Database.getEntities())
            {
                var dbResult = db.AssemblyInspections.FirstOrDefault(i => i.Id == id);

                if (dbResult == null)
                {
                    return null;
                }

                // The definition name comes through a navigation property, so this object must be
                // built while the context is open.
                var ret = new AssemblyInspectionViewModel(dbResult.AARShopCode,dbResult.MachineNumber, dbResult.UserName, dbResult.AssemblyInspectionDefinition.Name, dbResult.AssemblyId)
                {
                    Id = dbResult.Id,
                    Timestamp = dbResult.Timestamp,
                    Shift = dbResult.Shift,
                };

                return ret;
            }
        }

        /// <summary>
        /// Saves an assembly inspection header and the one sub-inspection whose component type
        /// matches vm.Component. Other sub-inspections in vm.Inspections are not written by this
        /// call.
        /// </summary>
        public void SaveInspection(InspectionViewModel inspectionVm)
        {
            AssemblyInspectionViewModel vm = inspectionVm as AssemblyInspectionViewModel;

            if (vm == null)
            {
                return;
            }

            using (var db = Database.getEntities())
            {
                AssemblyInspection dbResult = null;

                // With a null Id, or an Id that is not found, a new inspection row is created.
                if (inspectionVm.Id != null)
                {
                    dbResult = db.AssemblyInspections.FirstOrDefault(i => i.Id == inspectionVm.Id);
                }

                // Header fields are set only on creation. An existing inspection keeps its
                // definition, shop, user, machine and shift.
                if (dbResult == null)
                {
                    dbResult = new AssemblyInspection();
                    if (inspectionVm.InspectionDefinitionId != null) dbResult.AssemblyInspectionDefinitionId = inspectionVm.InspectionDefinitionId.Value;
                    dbResult.AARShopCode = inspectionVm.AarShopCode;
                    // The header records the signed-in user. The component inspection below
                    // records inspectionVm.Operator instead.
                    dbResult.UserName = CurrentUser.Username;
                    dbResult.MachineNumber = inspectionVm.MachineNumber;

                    dbResult.Shift = inspectionVm.Shift;

                    db.AssemblyInspections.Add(dbResult);
                }

                // Only the first sub-inspection whose ComponentType equals the assembly
                // component's type is saved. If there is none, only the header is saved.
                var wsInspection = vm.Inspections.FirstOrDefault(i => i.ComponentType == vm.Component.ComponentType);

                if (wsInspection != null)
                {
                    ComponentInspection componentInspection = null;

                    // An existing component inspection is found only through this inspection's own
                    // links. An id that belongs to another assembly inspection is not found, and a
                    // new row is created.
                    if (wsInspection.Id != null)
                    {
                        componentInspection = dbResult.AssemblyInspectionSubInspections.FirstOrDefault(i => i.ComponentInspectionId == wsInspection.Id)?.ComponentInspection;
                    }

                    // A new component inspection is linked with its type and position, so it can
                    // be matched by id on a later save.
                    if (componentInspection == null)
                    {
                        componentInspection = new ComponentInspection();
                        // A component with no Id gives an empty Guid here.
                        componentInspection.ComponentID = vm.Component.Id.GetValueOrDefault();

                        dbResult.AssemblyInspectionSubInspections.Add(new AssemblyInspectionSubInspection()
                        {
                            AssemblyInspection = dbResult,
                            ComponentInspection = componentInspection,
                            ComponentTypeName = wsInspection.ComponentType,
                            Position = wsInspection.ComponentPosition
                        });
                    }

                    // Operator, machine, shop and definition are set on every save, new or
                    // existing.
                    componentInspection.UserName = inspectionVm.Operator;

                    componentInspection.MachineNumber = inspectionVm.MachineNumber;
                    componentInspection.AARShopCode = inspectionVm.AarShopCode;

                    componentInspection.ComponentInspectionDefinitionId = wsInspection.InspectionDefinitionId;

                    // Applies the element values: non-empty values are added or updated and empty
                    // ones are removed.
                    UpdateInspectionElements(componentInspection, wsInspection);
                }

                // The context's SaveChanges overload that takes the current user name is used
                // here, unlike the definition methods.
                db.SaveChanges(CurrentUser.Username);
            }
        }

        /// <summary>
        /// Brings an inspection's stored elements into line with a list of elements. A non-empty
        /// value updates the matching stored element or adds one. A null or empty value deletes the
        /// matching element, so empty values are never stored.
        /// </summary>
        private void UpdateInspectionElements(ComponentInspection inspection, System.Collections.Generic.List<Element> elements)
        {
            foreach (Element elem in elements)
            {
                // Existing elements are matched through their ElementDescription's ElementID. An
                // element without a loaded ElementDescription is never matched.
                if (!string.IsNullOrEmpty(elem.Value))
                {
                    ComponentInspectionElement componentInspectionElement = inspection.ComponentInspectionElements.FirstOrDefault(ce => ce.ElementDescription != null && ce.ElementDescription.ElementID == elem.ElementId);

                    if (componentInspectionElement == null)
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
                        componentInspectionElement.Value = elem.Value;
                    }
                }
                else
                {
                    // Clearing a value removes the stored element rather than storing an empty
                    // string.
                    ComponentInspectionElement componentInspectionElement = inspection.ComponentInspectionElements.FirstOrDefault(ce => ce.ElementDescription != null && ce.ElementDescription.ElementID == elem.ElementId);

                    if (componentInspectionElement != null)
                    {
                        inspection.ComponentInspectionElements.Remove(componentInspectionElement);
                    }
                }
            }
        }

        /// <summary>
        /// Same add, update and remove rules as the list overload, but the elements come from a
        /// component inspection view model. SaveInspection uses this overload.
        /// </summary>
        private void UpdateInspectionElements(ComponentInspection inspection, ComponentInspectionViewModel inspectionVm)
        {
            foreach (ElementViewModel elem in inspectionVm.Elements)
            {
                if (!string.IsNullOrEmpty(elem.Value))
                {
                    ComponentInspectionElement componentInspectionElement = inspection.ComponentInspectionElements.FirstOrDefault(ce => ce.ElementDescription != null && ce.ElementDescription.ElementID == elem.ElementId);

                    if (componentInspectionElement == null)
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
                        componentInspectionElement.Value = elem.Value;
                    }
                }
                else
                {
                    ComponentInspectionElement componentInspectionElement = inspection.ComponentInspectionElements.FirstOrDefault(ce => ce.ElementDescription != null && ce.ElementDescription.ElementID == elem.ElementId);

                    if (componentInspectionElement != null)
                    {
                        inspection.ComponentInspectionElements.Remove(componentInspectionElement);
                    }
                }
            }
        }

        /// <summary>
        /// Loads one component inspection by ID with its element values. Returns null for an
        /// unknown ID.
        /// </summary>
        public InspectionViewModel GetInspection(Guid id)
        {
            using (var db = Database.getEntities())
            {
                var dbResult = db.ComponentInspections.FirstOrDefault(i => i.ID == id);

                if (dbResult == null)
                {
                    return null;
                }

                // The view model's elements are filled after construction, from the stored
                // elements with a matching ElementID.
                var ret = new ComponentInspectionViewModel(dbResult.AARShopCode, dbResult.MachineNumber, dbResult.UserName, dbResult.ComponentInspectionDefinition.Id, dbResult.ComponentID)
                {
                    Id = dbResult.ID
                };

                // Every element the view model exposes is visited. One with no stored row gets a
                // null value, which is how a value cleared at save time reads back.
                foreach (var elem in ret.Elements)
                {
                    var e = dbResult.ComponentInspectionElements.FirstOrDefault(c => c.ElementID == elem.ElementId);

                    // Assigns the stored value, or null when no matching row was found.
                    elem.Value = e?.Value;
                }

                ret.Timestamp = dbResult.Timestamp;

                return ret;
            }
        }

        /// <summary>
        /// Pre-fills elements from the component's earlier inspections. Only elements that the
        /// given definition marks LoadPreviousValue are filled. The passed elements are changed in
        /// place and returned in their original order.
        /// </summary>
        public IEnumerable<InspectionElementViewModel> GetLastInspectionValues(Guid componentId, IEnumerable<InspectionElementViewModel> elements, Guid definition)
        {
            List<InspectionElementViewModel> ret = new List<InspectionElementViewModel>();

            using (var db = Database.getEntities())
            {
                // The definition is filtered by shop. An unknown or other-shop definition makes
                // definitionElements null, and every element is then returned unchanged.
                var inspectionDefinition = db.ComponentInspectionDefinitions.FirstOrDefault(d => (d.AARShopCode == _shopCode || _shopCode == null) && d.Id == definition);

                // This lazy filter over the entity's element collection is re-evaluated for each
                // element below, inside the open context.
                var definitionElements = inspectionDefinition?.ComponentInspectionDefinition_Elements.Where(e => e.LoadPreviousValue);

                var lastInspections = db.ComponentInspections.Where(i => i.ComponentID == componentId).OrderByDescending(i => i.Timestamp);

                // Every stored element from every inspection of this component, under any
                // definition, loaded newest inspection first. The order of elements that share a
                // timestamp is not specified.
                var lastInspectionElements = lastInspections.SelectMany(i => i.ComponentInspectionElements).OrderByDescending(e => e.ComponentInspection.Timestamp).ToList();

                foreach (InspectionElementViewModel element in elements)
                {
                    // Elements not flagged for loading keep whatever value they arrived with.
                    if (definitionElements != null && definitionElements.Any(e => e.ElementID == element.ElementId))
                    {
                        // Takes the newest stored value for this ElementID. Empty values are never
                        // stored, so if the latest inspection cleared an element, an older
                        // inspection's value is used.
                        var lastInspectionElement = lastInspectionElements.FirstOrDefault(e => e.ElementID == element.ElementId);

                        if (lastInspectionElement != null)
                        {
                            element.Value = lastInspectionElement.Value;
                        }
                    }

                    // Every element is added whether or not it was filled, so the result has one
                    // entry for each input element.
                    ret.Add(element);
                }
            }

            // The returned list holds the same element objects that were passed in.
            return ret;
        }
    }
}
