/*
 * Builds the searchable field catalogue for one component nested inside another component of an
 * assembly. The result is a group of field definitions. Each definition pairs a key and display
 * names with a text expression that walks from the root record down to the inner component and
 * reads one property. The single static method adds a fixed set of component fields first. It then
 * asks the element description service for the inner component type's elements and adds one or two
 * fields per element in a nested group. Every expression repeats the same four-way lookup, trying
 * current subcomponent lists before demount records at both levels.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using Z.EntityFramework.Extensions;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService
    {
        /// <summary>
        /// parentType picks the outer component by type name and position from the root record's
        /// AssemblySubcomponents or DemountDatas. ctype then picks the inner component by type name
        /// and position from the outer component's own Assembly. Each call builds a fresh group and
        /// calls the element description service again, because nothing here is cached. The method
        /// is static yet reads _shopCode, so that field must itself be static and is shared by
        /// every instance of the partial class.
        /// </summary>
        private static FieldDefinitionGroup GetSubSubcomponentFields(SubcomponentPosition parentType, SubcomponentPosition ctype)
        {
            // The position is appended only when it is above zero. For example, description "Inner
            // Part" at position 3 gives "Inner Part 3", while at position 0 it gives just "Inner
            // Part". This suppression applies only to display text; every key built below always
            // includes both positions, zero included.
            string subPrefix = ctype.ComponentDescription + (ctype.ComponentPosition > 0 ? $" {ctype.ComponentPosition}" : string.Empty);

            // The outer group is labelled with the display prefix. Its Fields collection is typed
            // as IFieldNode so it can hold both plain field definitions and the nested Elements
            // group appended at the end.
            var result = new FieldDefinitionGroup
                {
                    DisplayName = subPrefix,
                    Fields = new System.Collections.ObjectModel.ObservableCollection<IFieldNode>()
                };
            // The key joins the outer type name, outer position, inner type name, inner position
            // and a suffix, so outer "Outer" at 2 with inner "Inner" at 0 gives "Outer2Inner0CID".
            // The expression is a right-nested ternary with four cases tried in order. First:
            // outer from AssemblySubcomponents, inner from its Assembly's AssemblySubcomponents.
            // Second: outer from AssemblySubcomponents, inner from DemountDatas. Third: outer from
            // DemountDatas, inner from AssemblySubcomponents. Fourth: both from DemountDatas. The
            // fourth case has no null test and is taken whenever the first three find no
            // component.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}CID", "CID", subPrefix + " CID",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.CID" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.CID" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " +
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.CID " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.CID " +
				"\t)",
                typeof(string), false));
            // The newest WIP ID comes from ordering the component's WipIds by Timestamp descending
            // and taking the first row's WipId. A component with no WipIds yields no row, so the
            // value depends on how the evaluator treats a missing row. The condition paths are
            // identical to the CID field; only the property read in each branch differs, so the
            // four branches must be edited together.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}WipId", "Last WIP ID", subPrefix + " Last WIP ID",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.WipIds.OrderByDescending(Timestamp).FirstOrDefault().WipId " +
				"\t)",
				typeof(string), false));
            // This differs from the Last WIP ID field only by OrderBy instead of
            // OrderByDescending. The earliest Timestamp therefore wins. For example, WIP rows
            // stamped at times 1, 5 and 9 give the row at 1 here and the row at 9 in the Last WIP
            // ID field.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}FirstWipId", "First WIP ID", subPrefix + " First WIP ID",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.WipIds.OrderBy(Timestamp).FirstOrDefault().WipId " +
				"\t)",
				typeof(string), false));
            // The expression reads the component's LastModified through the same four-way
            // fallback. It is the one fixed field declared as DateTimeOffset, so the definition's
            // type argument must change together with the property it reads.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}LastModified", "Last Modified", subPrefix + " Last Modified",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.LastModified" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.LastModified" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.LastModified " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.LastModified " +
				"\t)",
				typeof(DateTimeOffset), false));
            // The expression reads Disposition.Value from whichever component the fallback
            // resolves. The field is declared as string, and each of the four branches repeats the
            // same member path.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}Disposition", "Disposition", subPrefix + " Disposition",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Disposition.Value" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Disposition.Value" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Disposition.Value " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Disposition.Value " +
				"\t)",
				typeof(string), false));
            // The expression yields the name of the component's Account, yet the definition is
            // declared with SearchResultAccount as its type rather than string. Keep that pairing
            // as it stands unless every use of this type argument is changed with it.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}Customer", "Customer", subPrefix + " Customer",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Account.Name" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Account.Name" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Account.Name " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Account.Name " +
				"\t)",
				typeof(SearchResultAccount), false));
            // For each Scrap row, the inner Select searches the component type's
            // ComponentScrapReasons for the entry whose ReasonCode equals the Scrap row's
            // ReasonCode. Inside that inner filter, parent refers to the Scrap row and the bare
            // ReasonCode refers to the candidate reason. The outer Select then maps the match to
            // its Reason text, and FirstOrDefault keeps only the first Scrap row's result.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}ScrapReason", "Scrap Reason", subPrefix + " Scrap Reason",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault()" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault()" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault() " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Scrap.Select(Component.ComponentType.ComponentScrapReasons.FirstOrDefault(ReasonCode == parent.ReasonCode)).Select(it.Reason).FirstOrDefault() " +
				"\t)",
				typeof(string), false));
            // This takes the ReasonCode of the first Scrap row directly, without the reason-table
            // lookup used by the Scrap Reason field. It is declared as nullable short, so a
            // component without scrap rows can carry no code.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}ScrapReasonCode", "Scrap Reason Code", subPrefix + " Scrap Reason Code",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Scrap.Select(ReasonCode).FirstOrDefault()" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Scrap.Select(ReasonCode).FirstOrDefault()" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Scrap.Select(ReasonCode).FirstOrDefault() " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Scrap.Select(ReasonCode).FirstOrDefault() " +
				"\t)",
                typeof(short?), false));
            // The newest note text is taken by ordering Notes by Timestamp descending and reading
            // Note from the first row. Branches and key layout match the other fixed fields; only
            // the Note suffix and the Notes path differ.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}Note", "Note", subPrefix + " Note",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Notes.OrderByDescending(Timestamp).FirstOrDefault().Note " +
				"\t)",
				typeof(string), false));
            // The value is true when the resolved component has at least one Attachments row. It
            // is declared as bool, the first of two boolean fields in this group.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}HasAttachment", "Has Attachment", subPrefix + " Has Attachment",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Attachments.Any()" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Attachments.Any()" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Attachments.Any() " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.Attachments.Any() " +
				"\t)",
				typeof(bool), false));
            // The flag is true when any of the component's recalls has Acknowledged not equal to
            // true. A recall whose flag is false, or unset if the column allows that, therefore
            // still counts as open. A component with no recalls gives false.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}HasRecall", "Has Recall", subPrefix + " Has Recall",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentRecalls.Any(Acknowledged != true)" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentRecalls.Any(Acknowledged != true)" +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentRecalls.Any(Acknowledged != true) " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentRecalls.Any(Acknowledged != true) " +
				"\t)", 
				typeof(bool), false));
            // The current location is the Location name on the ComponentLocations row with the
            // latest TimeIn. The key suffix is CurrentLocation, while the short name is just
            // "Location" and the long name says "Current Location". The three labels intentionally
            // differ, so they must be kept in step separately.
            result.Fields.Add(new FieldDefinition($"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}CurrentLocation", "Location", subPrefix + " Current Location",
                "(" +
				$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentLocations.OrderByDescending(TimeIn).FirstOrDefault().Location.Name" +
				$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
				$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentLocations.OrderByDescending(TimeIn).FirstOrDefault().Location.Name " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
				$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentLocations.OrderByDescending(TimeIn).FirstOrDefault().Location.Name " +
				$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentLocations.OrderByDescending(TimeIn).FirstOrDefault().Location.Name " +
				"\t)",
				typeof(string), false));

            // The second group collects per-element fields for the inner component type. It is
            // appended to the result even when the service returns no elements, which leaves an
            // empty Elements node.
            var elements = new FieldDefinitionGroup
                {
                    DisplayName = "Elements",
                    Fields = new System.Collections.ObjectModel.ObservableCollection<IFieldNode>()
                };
            // Element descriptions are requested for the inner component type only, with a null
            // second argument and the static _shopCode. Cast throws InvalidCastException during
            // the loop if any returned item is not an ElementViewModel, because the cast runs
            // lazily per item.
            var componentElements = ServiceLocator.Instance.GetService<IElementDescriptionService>().GetComponentElementDescriptions(ctype.ComponentTypeName, null, _shopCode).Cast<ElementViewModel>();
            // Fields are added in the order the service returns elements. Nothing here checks for
            // repeated ElementId values, so two elements sharing an id would produce two
            // definitions with the same key.
            foreach (var elem in componentElements)
            {
                // Elements with lookups get two fields, the looked-up name and the raw value.
                // Other elements get one field holding the raw value. The same key therefore means
                // lookup name or raw value depending on this flag.
                if (elem.HasLookups)
                {
                    // The key ends in Elements plus the element id, for example
                    // "Outer2Inner0ElementsE7" for id "E7". The expression finds the
                    // ComponentElements row whose ElementId equals the id, written inside double
                    // quotes so it compares as text. It then reads that row's Lookup name. A null
                    // DisplayName becomes an empty short name, and in the long name it
                    // concatenates as empty text, leaving a trailing space after the prefix.
                    elements.Fields.Add(new FieldDefinition(
                        $"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}Elements{elem.ElementId}", elem.DisplayName ?? "",
                        subPrefix + " " + elem.DisplayName,
                        "(" +
						$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
						$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Lookup.Name " +
						$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
						$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Lookup.Name " +
						$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
						$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Lookup.Name " +
						$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Lookup.Name " +
						"\t)",
						typeof(string), false));
                    // The companion field appends ".Value" to both the key and the short name, so
                    // id "E7" gives key "Outer2Inner0ElementsE7.Value". It reads the row's raw
                    // Value instead of the lookup name. A null DisplayName leaves the short name
                    // as ".Value" and the long name ending in " Value".
                    elements.Fields.Add(new FieldDefinition(
                        $"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}Elements{elem.ElementId}.Value", elem.DisplayName + ".Value",
                        subPrefix + " " + elem.DisplayName + " Value",
                        "(" +
						$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
						$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Value " +
						$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
						$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Value " +
						$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
						$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Value " +
						$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Value " +
						"\t)",
						typeof(string), false));
                }
                else
                {
                    // Without lookups, the raw Value is stored under the plain Elements key with
                    // no ".Value" suffix. A consumer reading that key cannot tell from the key
                    // alone whether it holds a lookup name or a raw value.
                    elements.Fields.Add(new FieldDefinition(
                        $"{parentType.ComponentTypeName}{parentType.ComponentPosition}{ctype.ComponentTypeName}{ctype.ComponentPosition}Elements{elem.ElementId}", elem.DisplayName ?? "",
                        subPrefix + " " + elem.DisplayName,
                        "(" +
						$"  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
						$" ?  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Value " +
						$" :  AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null" +
						$" ?   AssemblySubcomponents.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Value " +
						$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component != null " + 
						$" ?    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.AssemblySubcomponents.FirstOrDefault(ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Value " +
						$" :    DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{parentType.ComponentTypeName}\" && Position == {parentType.ComponentPosition}).Component.Assembly.DemountDatas.FirstOrDefault(Component.ComponentTypeName == \"{ctype.ComponentTypeName}\" && Position == {ctype.ComponentPosition}).Component.ComponentElements.FirstOrDefault(ElementId == \"{elem.ElementId}\").Value " +
						"\t)",
						typeof(string), false));
                }
            }
            // The Elements group is appended after all eleven fixed fields, so it is always the
            // last node in the returned group.
            result.Fields.Add(elements);

            // The caller receives the outer group with the fixed fields in the order added above,
            // followed by the nested Elements group.
            return result;
        }
    }
}
