/*
 * Builds the tree of searchable fields for one subcomponent type at one position. Each field pairs
 * a key, a short label, a long label, a Dynamic LINQ expression string and a result type,
 * sometimes with a flag and a format string. The expression is evaluated later against a root
 * record that exposes AssemblySubcomponents, DemountDatas and MountDatas. The method adds flat
 * identity and status fields first, then an optional Mount/Demount group, then an Inspections
 * group with one sub-group per inspection definition, and finally an Elements group filled from
 * the element description service using _shopCode. Expressions are only text at this point;
 * nothing here runs a query against them.
 */
using ALRATRA.Logging;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.ViewModels;
using System.Data;
using System.Data.Entity;
using System.Linq.Dynamic.Core;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using BRIRAVIK.Services.Services;
using System.Xml.Schema;
using RENBEVIA.Reports;
using System.Data.SqlClient;
using ALRATRA;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Tools.ConditionEvaluator;
using System.Windows.Controls;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// Every key starts with the type name followed by the position number, so each position
        /// gets its own keys. For example, type "Wheel" at position 2 gives "Wheel2CID". At
        /// position 0 the key still holds the digit, "Wheel0CID", even though the display name
        /// drops it. The group returned is built fresh on each call. Its contents follow whatever
        /// GetInspectionDefinitionsForAssemblyType, GetInspectionElements and the element
        /// description service return at that moment. The result holds twelve flat fields, thirteen
        /// mount fields for mountable types, five inspection summary fields, and then a variable
        /// number of definition and element fields.
        /// </summary>
        private static FieldDefinitionGroup GetSubcomponentFields(SubcomponentPosition ctype)
        {
            // Display label for every field below. A position of 0 adds no suffix, so position 0
            // of "Wheel" gives "Wheel" and position 2 gives "Wheel 2".
            var name = ctype.ComponentDescription + (ctype.ComponentPosition > 0 ? string.Format(" {0}", ctype.ComponentPosition) : string.Empty);
            // This is the root object the method returns. It starts with an empty collection, and
            // every field and group is appended to it in the order of the statements below.
            FieldDefinitionGroup subcomponent = new FieldDefinitionGroup
            {
                DisplayName = name,
                Fields = new ObservableCollection<IFieldNode>()
            };

            // Most fields below follow one pattern. If a subcomponent of this type and position is
            // currently fitted, the value is read from it. Otherwise it is read from the demount
            // record for the same type and position, so a removed part stays searchable. The type
            // name is placed inside double quotes in the dynamic expression, so it must not
            // contain a double quote. The position is inserted as a bare number.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}CID", ctype.ComponentTypeName, ctype.ComponentPosition),
                "CID",
                name + " CID",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition)
                + string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.CID ", ctype.ComponentTypeName, ctype.ComponentPosition)
                + string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.CID)", ctype.ComponentTypeName, ctype.ComponentPosition),
                typeof(string)));
            // "Last" means the WIP ID with the newest Timestamp. The field at line 62 uses the
            // same path with ascending order to get the oldest one.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}WipId", ctype.ComponentTypeName, ctype.ComponentPosition),
                "Last WIP ID",
                name + " Last WIP ID",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId)", ctype.ComponentTypeName, ctype.ComponentPosition),
                typeof(string)));
            // This uses the same fitted-or-demounted path as Last WIP ID, but orders ascending, so
            // it yields the earliest WIP ID rather than the newest. Its key ends in "FirstWipId",
            // for example "Wheel2FirstWipId". The newest one uses the shorter "WipId" suffix, for
            // example "Wheel2WipId". Code that builds or parses these keys must keep that
            // asymmetry. The branch is chosen only by whether a subcomponent of this type and
            // position is fitted, not by whether that part has any WIP IDs.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}FirstWipId", ctype.ComponentTypeName, ctype.ComponentPosition),
                "First WIP ID",
                name + " First WIP ID",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId)", ctype.ComponentTypeName, ctype.ComponentPosition),
                typeof(string)));
            // Both branches of a Dynamic LINQ conditional must have the same type. The explicit
            // DateTimeOffset?(null) makes the "neither fitted nor demounted" case a nullable value
            // instead of a type mismatch.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}LastModified", ctype.ComponentTypeName, ctype.ComponentPosition),
                "Last Modified",
                name + " Last Modified",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.LastModified ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": (DemountDatas.Any(Component.ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.LastModified ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                ": DateTimeOffset?(null)))",
                typeof(DateTimeOffset)));
            // This reads the text in Disposition.Value of the fitted or demounted component.
            // Unlike Last Modified, the conditional has only two branches. When no subcomponent is
            // fitted, the else branch goes straight to the demount record, with no explicit null
            // result for the case where neither record exists.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}Disposition", ctype.ComponentTypeName, ctype.ComponentPosition),
                "Disposition",
                name + " Disposition",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.Disposition.Value ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.Disposition.Value)", ctype.ComponentTypeName, ctype.ComponentPosition),
                typeof(string)));
            // This expression yields the account's Name text, but the declared result type is
            // SearchResultAccount rather than string. The field therefore carries the account type
            // marker while the value itself comes from Component.Account.Name. It uses the same
            // fitted-then-demounted choice as the fields above.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}Customer", ctype.ComponentTypeName, ctype.ComponentPosition),
                "Customer",
                name + " Customer",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.Account.Name ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.Account.Name)", ctype.ComponentTypeName, ctype.ComponentPosition),
                typeof(SearchResultAccount)));
            // Inside the Select, "parent" is the scrap record being projected and "it" is the
            // matched scrap reason. The reason text is found by matching the scrap record's
            // ReasonCode against the reasons defined on the component type.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}ScrapReason", ctype.ComponentTypeName, ctype.ComponentPosition),
                "Scrap Reason",
                name + " Scrap Reason",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault() ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault())", ctype.ComponentTypeName, ctype.ComponentPosition),
                typeof(string)));
            // This condition also requires a scrap record. A fitted part with no scrap therefore
            // drops through to the demount check. If there is no demount record either, the result
            // is a nullable short null (Int16?(null)), which keeps both branches of the
            // conditional the same type.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}ScrapReasonCode", ctype.ComponentTypeName, ctype.ComponentPosition),
                "Scrap Reason Code",
                name + " Scrap Reason Code",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} && Component.Scrap.Any()) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.Scrap.Select(ReasonCode).FirstOrDefault() ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": DemountDatas.Any(Component.ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.Scrap.Select(ReasonCode).FirstOrDefault() ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                ": Int16?(null))",
                typeof(short?)));
            // Only the newest note by Timestamp is exposed. Older notes on the same component
            // cannot be searched through this field. If the component has no notes,
            // FirstOrDefault() yields nothing to read Note from. The fitted check does not look at
            // notes at all, so a fitted part with no notes never falls back to the demount record.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}Note", ctype.ComponentTypeName, ctype.ComponentPosition),
                "Note",
                name + " Note",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note)", ctype.ComponentTypeName, ctype.ComponentPosition),
                typeof(string)));
            // This field is declared as a non-nullable bool and is true when the chosen component
            // has at least one attachment. As with Disposition, there is no third branch for a
            // position that has neither a fitted part nor a demount record. Which record is read
            // depends only on whether a part is currently fitted.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}HasAttachment", ctype.ComponentTypeName, ctype.ComponentPosition),
                "Has Attachment",
                name + " Has Attachment",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.Attachments.Any()", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.Attachments.Any())", ctype.ComponentTypeName, ctype.ComponentPosition),
                typeof(bool)));
            // A recall counts only while it is not acknowledged. The comparison is "!= true"
            // rather than "== false", so recalls whose Acknowledged value is null also count.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}HasRecall", ctype.ComponentTypeName, ctype.ComponentPosition),
                "Has Recall",
                name + " Has Recall",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentRecalls.Any(Acknowledged != true) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentRecalls.Any(Acknowledged != true))", ctype.ComponentTypeName, ctype.ComponentPosition),
                typeof(bool)));
            // Current location is the location entry with the newest TimeIn.
            subcomponent.Fields.Add(new FieldDefinition(
                string.Format("{0}{1}CurrentLocation", ctype.ComponentTypeName, ctype.ComponentPosition),
                "Location",
                name + " Current Location",
                string.Format("(AssemblySubcomponents.Any(ComponentTypeName==  \"{0}\" && Position == {1}) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentLocations.OrderByDescending(TimeIn).FirstOrDefault().Location.Name", ctype.ComponentTypeName, ctype.ComponentPosition) +
                string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentLocations.OrderByDescending(TimeIn).FirstOrDefault().Location.Name)", ctype.ComponentTypeName, ctype.ComponentPosition),
                typeof(string)));

            // Mount and demount fields are offered only for mountable subcomponent types. Other
            // types get no "Mount/Demount" group at all.
            if (ctype.IsMountable)
            {
                // Each mount field reads the most recent mount record by MountTimeStamp for this
                // type and position. There is no fallback to a fitted or demount branch, because
                // mount records are read directly from the assembly's MountDatas. After a demount,
                // these fields still show the last mount.
                subcomponent.Fields.Add(new FieldDefinitionGroup
                {
                    DisplayName = "Mount/Demount",
                    Fields = new ObservableCollection<IFieldNode>
                    {
                        new FieldDefinition(
                            string.Format("{0}{1}MountTimestamp", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Mount Timestamp",
                            name + " Mount Timestamp",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}) == null ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                            "? DateTimeOffset?(null) " +
                            string.Format(": MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).MountTimeStamp)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(DateTimeOffset)),
                        new FieldDefinition(
                            string.Format("{0}{1}MountOperator", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Mount Operator",
                            name + " Mount Operator",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Operator)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(SearchResultUser)),
                        new FieldDefinition(
                            string.Format("{0}{1}Machine", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Mount Machine",
                            name + " Mount Machine",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Machine.MachineName)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(SearchResultMachine)),
                        new FieldDefinition(
                            string.Format("{0}{1}ReviewedBy", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Reviewed By",
                            name + " Reviewed By",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).ReviewedBy.FirstOrDefault().Reviewer)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(SearchResultUser)),
                        new FieldDefinition(
                            string.Format("{0}{1}MountForce", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Peak Force",
                            name + " Peak Force",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).PeakForce)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(decimal?), false, "0.#"),
                        new FieldDefinition(
                            string.Format("{0}{1}SpikeStartForce", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Spike Start Force",
                            name + " Spike Start Force",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).SpikeStartForce)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(decimal?), false, "0.#"),
                        new FieldDefinition(
                            string.Format("{0}{1}SpikeHeight", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Spike Height",
                            name + " Spike Height",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).Where(Component.ComponentTypeName == \"{0}\" && Position == {1}).Select(PeakForce - SpikeStartForce).FirstOrDefault())", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(decimal?), false, "0.#"),
                        new FieldDefinition(
                            string.Format("{0}{1}MountStatus", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Mount Status",
                            name + " Mount Status",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Misfit)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(MisfitCode?)),
                        new FieldDefinition(
                            string.Format("{0}{1}Remount", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Is Remount",
                            name + " Is Remount",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Remount)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(bool)),
                        new FieldDefinition(
                            string.Format("{0}{1}MountSequence", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Mount Sequence",
                            name + " Mount Sequence",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).SequenceNumber)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(int)),
                        new FieldDefinition(
                            string.Format("{0}{1}Comment", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Mount Comment",
                            name + " Mount Comment",
                            string.Format("(MountDatas.OrderByDescending(MountTimeStamp).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Comment)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(string)),
                        new FieldDefinition(
                            string.Format("{0}{1}IsDemounted", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Demounted",
                            name + " Demounted",
                            string.Format("(DemountDatas.OrderByDescending(DemountDate).Any(Component.ComponentTypeName == \"{0}\" && Position == {1}))", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(bool)),
                        new FieldDefinition(
                            string.Format("{0}{1}DemountDate", ctype.ComponentTypeName, ctype.ComponentPosition),
                            "Demount Date",
                            name + " Demount Date",
                            string.Format("(DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}) == null ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                            "?  DateTimeOffset?(null) " +
                            string.Format(": DemountDatas.OrderByDescending(DemountDate).FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).DemountDate)", ctype.ComponentTypeName, ctype.ComponentPosition),
                            typeof(DateTimeOffset?))
                    }
                });
            }
            // The inspection summary fields always take the newest inspection by Timestamp,
            // whatever its definition. "Last Inspected" is null only when no inspection is found
            // through either the fitted part or the demount record. Its "g" format prints the
            // general short date and time.
            var inspections = new FieldDefinitionGroup
            {
                DisplayName = "Inspections",
                Fields = new ObservableCollection<IFieldNode>
                {
                    new FieldDefinition(
                        string.Format("{0}{1}lastInspected", ctype.ComponentTypeName, ctype.ComponentPosition),
                        name + " Last Inspected",
                        name + " Last Inspected - Timestamp",
                        string.Format("(AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault() != null ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Timestamp ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault() != null ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format("   ? DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Timestamp", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        "   : DateTimeOffset?(null))",
                        typeof(DateTimeOffset?), false, "g"),
                    new FieldDefinition(
                        string.Format("{0}{1}inspectionOperator", ctype.ComponentTypeName, ctype.ComponentPosition),
                        name + " Last Inspected By",
                        name + " Last Inspection - Operator",
                        string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} ) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().UserName ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().UserName)", ctype.ComponentTypeName, ctype.ComponentPosition),
                        typeof(string)),
                    new FieldDefinition(
                        string.Format("{0}{1}inspectionStation", ctype.ComponentTypeName, ctype.ComponentPosition),
                        name + " Last Inspected At",
                        name + " Last Inspection - Station",
                        string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} ) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Machine.MachineName ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Machine.MachineName)", ctype.ComponentTypeName, ctype.ComponentPosition),
                        typeof(string)),
                    new FieldDefinition(
                        string.Format("{0}{1}inspectionName", ctype.ComponentTypeName, ctype.ComponentPosition),
                        name + " Last Inspection",
                        name + " Last Inspection - Name",
                        string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} ) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().ComponentInspectionDefinition.Name ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().ComponentInspectionDefinition.Name)", ctype.ComponentTypeName, ctype.ComponentPosition),
                        typeof(string)),
                    new FieldDefinition(
                        string.Format("{0}{1}inspectionShift", ctype.ComponentTypeName, ctype.ComponentPosition),
                        name + " Last Inspection Shift",
                        name + " Last Inspection - Shift",
                        string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} ) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Shift ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault().Shift)", ctype.ComponentTypeName, ctype.ComponentPosition),
                        typeof(SearchResultShift))
                }
            };

            // Each inspection definition for this type gets its own sub-group, holding the newest
            // inspection of that definition and its recorded elements.
            foreach (var definition in GetInspectionDefinitionsForAssemblyType(ctype.ComponentTypeName))
            {
                // The field key prefix is the definition name lower-cased, with spaces,
                // backslashes and forward slashes removed, followed by the type name and position.
                // For example, "Visual / Final" on WHEEL 2 becomes "visualfinalWHEEL2", so two
                // positions sharing a definition get their own keys.
                var rootName = definition.Name.ToLower().Replace(" ", "").Replace("\\", "").Replace("/", "") + ctype.ComponentTypeName + ctype.ComponentPosition;
                // In each field of this group, OrderByDescending(Timestamp) followed by
                // FirstOrDefault(definition id) selects the newest inspection of this definition
                // only. Guid("...") turns the definition id text back into a Guid, so the
                // comparison works against the id column.
                var inspection = new FieldDefinitionGroup
                {
                    DisplayName = definition.Name,
                    Fields = new ObservableCollection<IFieldNode>
                {
                    new FieldDefinition(
                        rootName + "timestamp",
                        definition.Name + " Timestamp",
                        name + " Last " + definition.Name + " Timestamp",
                        string.Format("(AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")) != null ", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id) +
                        string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).Timestamp ", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id) +
                        string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")) != null ", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id) +
                        string.Format("   ? DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).Timestamp", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id) +
                        "   : DateTimeOffset?(null))",
                        typeof(DateTimeOffset), false, "g"),
                    new FieldDefinition(
                        rootName + "Operator",
                        definition.Name + " Operator",
                        name + " Last " + definition.Name + " Operator",
                        string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} ) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).UserName ", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id) +
                        string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).UserName)", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id),
                        typeof(SearchResultUser)),
                    new FieldDefinition(
                        rootName + "Station",
                        definition.Name + " Station",
                        name + " Last " + definition.Name + " Station",
                        string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} ) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).Machine.MachineName ", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id) +
                        string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).Machine.MachineName)", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id),
                        typeof(SearchResultMachine)),
                    new FieldDefinition(
                        rootName + "Shift",
                        definition.Name + " Shift",
                        name + " Last " + definition.Name + " Shift",
                        string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} ) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).Shift ", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id) +
                        string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).Shift)", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id),
                        typeof(SearchResultShift))
                }
                };

                // Element fields read the element with the matching ElementID from that same
                // newest inspection of this definition.
                foreach (var element in GetInspectionElements(definition.Id))
                {
                    // An element with lookups stores a reference to a lookup entry. It gets two
                    // fields: the lookup's Name for display and the raw Value. Elements without
                    // lookups get the Value field only.
                    if (element.HasLookups)
                    {
                        // The lookup Name is read from the inspection element whose ElementID
                        // equals this element's id. The element is taken from the newest
                        // inspection of this definition on the fitted or demounted component. The
                        // id is placed inside double quotes in the expression, like the type name.
                        // The key is the definition prefix plus the element id, for example
                        // "visualfinalWHEEL2" followed by the id. The long label starts with "Last
                        // " and does not include the subcomponent name, so the same element on two
                        // positions gets the same long label but different keys.
                        inspection.Fields.Add(new FieldDefinition(
                            rootName + element.ElementId,
                            element.DisplayName,
                            "Last " + element.DisplayName,
                            string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} ) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                            string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).ComponentInspectionElements.FirstOrDefault(ElementID == \"{3}\").Lookup.Name", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id, element.ElementId) +
                            string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).ComponentInspectionElements.FirstOrDefault(ElementID == \"{3}\").Lookup.Name)", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id, element.ElementId),
                            typeof(string), false, element.FormatString));
                        // The key here is the lookup field's key with ".Value" appended.
                        inspection.Fields.Add(new FieldDefinition(
                            rootName + element.ElementId + ".Value",
                            element.DisplayName + ".Value",
                            "Last " + element.DisplayName + " Value",
                            string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} ) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                            string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).ComponentInspectionElements.FirstOrDefault(ElementID == \"{3}\").Value", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id, element.ElementId) +
                            string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).ComponentInspectionElements.FirstOrDefault(ElementID == \"{3}\").Value)", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id, element.ElementId),
                            typeof(string), false, element.FormatString));
                    }
                    else
                    {
                        // For an element without lookups, the plain key holds the raw Value. For
                        // an element with lookups, the same key holds the lookup Name instead.
                        // Code reading a key built as definition prefix plus element id cannot
                        // assume which of the two it gets without checking HasLookups. The
                        // element's FormatString is passed through here as well.
                        inspection.Fields.Add(new FieldDefinition(
                            rootName + element.ElementId,
                            element.DisplayName,
                            "Last " + element.DisplayName,
                            string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1} ) ", ctype.ComponentTypeName, ctype.ComponentPosition) +
                            string.Format("? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).ComponentInspectionElements.FirstOrDefault(ElementID == \"{3}\").Value", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id, element.ElementId) +
                            string.Format(": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentInspections.OrderByDescending(Timestamp).FirstOrDefault(ComponentInspectionDefinitionId == Guid(\"{2}\")).ComponentInspectionElements.FirstOrDefault(ElementID == \"{3}\").Value)", ctype.ComponentTypeName, ctype.ComponentPosition, definition.Id, element.ElementId),
                            typeof(string), false, element.FormatString));
                    }
                }

                // Each definition group is nested under "Inspections" after its element fields are
                // added, so the group is complete when it is attached.
                inspections.Fields.Add(inspection);
            }
            // Attached after the loop, so the "Inspections" group contains both the summary fields
            // and every definition sub-group.
            subcomponent.Fields.Add(inspections);
            // Element fields read the component's own element values, not values recorded in an
            // inspection. They use the same fitted-then-demounted fallback as the fields above.
            var elements = new FieldDefinitionGroup
            {
                DisplayName = "Elements",
                Fields = new ObservableCollection<IFieldNode>()
            };

            // Element descriptions are fetched for this type name and the current shop code. The
            // two null arguments leave the remaining filters unset.
            foreach (
                var elementDef in
                    ServiceLocator.Instance.GetService<IElementDescriptionService>()
                        .GetComponentElementDescriptions(ctype.ComponentTypeName, null, _shopCode, null))
            {
                // The same lookup split as for inspection elements applies. The lookup Name is
                // placed under the plain key and the raw value under the key ending in ".Value".
                if (elementDef.HasLookups)
                {
                    // Keys follow the pattern type + position + "Elements" + element id, for
                    // example "Wheel2Elements" followed by the element id. A missing display name
                    // becomes an empty short label, while the long label still begins with the
                    // subcomponent name.
                    elements.Fields.Add(new FieldDefinition(
                        string.Format("{0}{1}Elements{2}", ctype.ComponentTypeName,
                            ctype.ComponentPosition, elementDef.ElementId),
                        elementDef.DisplayName ?? "",
                        name + " " + elementDef.DisplayName,
                        string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ",
                            ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format(
                            "? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentElements.FirstOrDefault(ElementId == \"{2}\").Lookup.Name ",
                            ctype.ComponentTypeName, ctype.ComponentPosition, elementDef.ElementId) +
                        string.Format(
                            ": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentElements.FirstOrDefault(ElementId == \"{2}\").Lookup.Name)",
                            ctype.ComponentTypeName, ctype.ComponentPosition, elementDef.ElementId),
                        typeof(string)));
                    // This is the raw stored value for a lookup element, under the lookup key with
                    // ".Value" appended. For example, type "Wheel" at position 2 gives
                    // "Wheel2Elements" followed by the element id and ".Value". Unlike the lookup
                    // field above, the short label does not replace a null DisplayName, so a
                    // missing name leaves the label as just ".Value". Component elements are
                    // matched by ElementId here, while inspection elements are matched by
                    // ElementID.
                    elements.Fields.Add(new FieldDefinition(
                        string.Format("{0}{1}Elements{2}.Value", ctype.ComponentTypeName,
                            ctype.ComponentPosition, elementDef.ElementId),
                        elementDef.DisplayName + ".Value",
                        name + " " + elementDef.DisplayName + " Value",
                        string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ",
                            ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format(
                            "? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentElements.FirstOrDefault(ElementId == \"{2}\").Value ",
                            ctype.ComponentTypeName, ctype.ComponentPosition, elementDef.ElementId) +
                        string.Format(
                            ": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentElements.FirstOrDefault(ElementId == \"{2}\").Value)",
                            ctype.ComponentTypeName, ctype.ComponentPosition, elementDef.ElementId),
                        typeof(string)));
                }
                else
                {
                    // For an element without lookups, only one field is added, and it puts the raw
                    // Value under the plain key. That plain key therefore means the lookup Name
                    // for lookup elements and the raw value otherwise, matching the split used for
                    // inspection elements. No format string is passed for component elements,
                    // unlike the inspection element fields.
                    elements.Fields.Add(new FieldDefinition(
                        string.Format("{0}{1}Elements{2}", ctype.ComponentTypeName,
                            ctype.ComponentPosition, elementDef.ElementId),
                        elementDef.DisplayName ?? "",
                        name + " " + elementDef.DisplayName,
                        string.Format("(AssemblySubcomponents.Any(ComponentTypeName == \"{0}\" && Position == {1}) ",
                            ctype.ComponentTypeName, ctype.ComponentPosition) +
                        string.Format(
                            "? AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentElements.FirstOrDefault(ElementId == \"{2}\").Value ",
                            ctype.ComponentTypeName, ctype.ComponentPosition, elementDef.ElementId) +
                        string.Format(
                            ": DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{0}\" && Position == {1}).Component.ComponentElements.FirstOrDefault(ElementId == \"{2}\").Value)",
                            ctype.ComponentTypeName, ctype.ComponentPosition, elementDef.ElementId),
                        typeof(string)));
                }
            }

            // Groups are added after the flat fields, so the order is: identity and status fields,
            // then Mount/Demount (mountable types only), then Inspections, then Elements.
            subcomponent.Fields.Add(elements);

            // The tree is returned without being cached here. A second call for the same type and
            // position builds a new group and asks the definition, element and element description
            // sources again, so any changes to them since the last call show up in the new tree.
            return subcomponent;
        }
    }
}
