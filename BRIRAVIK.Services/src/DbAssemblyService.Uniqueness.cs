/*
 * Checks whether a component or assembly would clash with stored components, builds the component
 * inspections that an assembly inspection definition calls for, and answers small lookups for
 * assembly inspections, work order sequences and display values. The uniqueness check tests one
 * component in a fixed order: CID, then WIP ids, then the values of the elements required for
 * uniqueness, and then recurses into the subcomponents of an assembly. The two GetSubInspections
 * overloads match component type names against the definition's component inspection entries. One
 * builds a fresh list from the stored assembly; the other brings an existing list in line with the
 * assembly view model. Each database method opens and disposes its own context from
 * Database.getEntities().
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Runtime.InteropServices;
using System.Windows;
using BRIRAVIK.Data;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;
using RENBEVIA.Reports;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Security;

namespace BRIRAVIK.Services
{
        public partial class DbAssemblyService :  IAssemblyService, ISearchService
   {
        #region Gets

        /// <summary>
        /// Returns true with details set to the conflicting component's display name and the
        /// conflict kind ("CID", "WIP" or "ELEMENTS"); otherwise returns false with details null.
        /// </summary>
        public bool HasUniquenessConflicts(AssemblyViewModel assemblyVm, out Tuple<string, string> details )
        {          
            return ComponentHasUniquenessConflicts(assemblyVm, out details);
        }

        /// <summary>
        /// The first conflict found ends the search, so a CID clash hides any WIP or element clash.
        /// Each recursive call for a subcomponent opens its own context while the caller's context
        /// is still open.
        /// </summary>
        private bool ComponentHasUniquenessConflicts(ComponentViewModel comp, out Tuple<string, string> details)
        {
            using (var context = Database.getEntities())
            {
                // An empty or null CID is never checked. Otherwise this looks for another stored
                // component (different ID) with the same CID.
                var conflictComp = string.IsNullOrEmpty(comp?.Cid)
                               ? null
                               : context.Components
                                        .FirstOrDefault(
                                            c =>
                                            !string.IsNullOrEmpty(c.CID)
                                            && c.CID.Equals(comp.Cid)
                                            && c.ID != comp.Id);

                if (conflictComp != null)
                {
                    // The name falls back to type and index, so a nameless component of type
                    // "PUMP" at index 3 is reported as "PUMP 3".
                    var conflictCompName = comp.Name ??
                                           $"{comp.ComponentType} {comp.ComponentIndex}" ?? "";
                    details = new Tuple<string, string>(conflictCompName, "CID");
                    return true;
                }
                else
                {
                    // ToList builds a new list, so adding the pending NewWipId does not change the
                    // component's own WipIds.
                    var wipIds = comp.WipIds.ToList();
                    if (!string.IsNullOrWhiteSpace(comp.NewWipId)) wipIds.Add(comp.NewWipId);

                    // Finds a stored WIP id from the candidate list that belongs to any other
                    // component.
                    var conflictWip = context.ComponentWipIds
                                             .FirstOrDefault(w => wipIds.Contains(w.WipId)
                                                                  && w.ComponentId != comp.Id);
                    if (conflictWip != null)
                    {
                        var conflictCompName = comp.Name ??
                                               $"{comp.ComponentType} {comp.ComponentIndex}" ?? "";
                        details = new Tuple<string, string>(conflictCompName, "WIP");
                        return true;
                    }
                    else
                    {
                        // The element check runs only for components without an Id, meaning ones
                        // not yet stored.
                        if (!comp.Id.HasValue)
                        {
                            var conflictingComponentElements =
                                comp.Elements.OfType<ComponentElementViewModel>().Where(e => e.RequiredForUniqueness).ToList();

                            // The check is skipped unless at least one element is required for
                            // uniqueness and every such element has a value.
                            if (conflictingComponentElements.Any()
                                && conflictingComponentElements.All(e => !string.IsNullOrEmpty(e.Value)))
                            {
                                try
                                {
                                    // One Where is chained per required element, so a stored
                                    // component matches only if it holds all of the values. For
                                    // example, with A="x" and B="y" required, a component that has
                                    // A="x" and B="z" does not match.
                                    var query = conflictingComponentElements.Aggregate(
                                        context.Components.AsQueryable(),
                                        (current, element) =>
                                            current.Where(c => c.ComponentElements
                                                                .Any(
                                                                    e =>
                                                                    e.ElementID == element.ElementId
                                                                    && e.Value != null && e.Value == element.Value)));
                                    if (query.Any(c => c.ID != comp.Id))
                                    {
                                        var conflictCompName = comp.Name ??
                                                               $"{comp.ComponentType} {comp.ComponentIndex}" ?? "";
                                        details = new Tuple<string, string>(conflictCompName, "ELEMENTS");
                                        return true;
                                    }
                                }
                                catch (Exception e)
                                {
                                    // A failing query is only written to the console. The method
                                    // then goes on to the subcomponents as if no element conflict
                                    // was found.
                                    Console.WriteLine(e);
                                }
                            }
                        }

                        //Evaluate sub components

                        var asmbly = comp as AssemblyViewModel;
                        if (asmbly != null)
                        {
                            foreach (var subCom in asmbly.SubComponents)
                            {
                                // The details of the first conflicting subcomponent are passed up
                                // unchanged and stop the loop.
                                if (ComponentHasUniquenessConflicts(subCom, out details))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                }
            }
            details = null;
            return false;
        }

        /// <summary>
        /// Returns true if a component with the given cid already exists
        /// </summary>
        /// <param name="cid"></param>
        /// <returns></returns>
        public bool CidExists(string cid)
        {
            using (var context = Database.getEntities())
            {
                return context.Components.Any(c => c.CID == cid);
            }
        }

        /// <summary>
        /// Returns all component inspections that are based on the assemblyInspection and its subcomponentsinspection definitions
        /// less those components, who are not part of the assembly.
        /// </summary>
        /// <param name="assemblyInspection"></param>
        /// <param name="assemblyId"></param>
        /// <returns></returns>
        public IEnumerable<ComponentInspectionViewModel> GetSubInspections(string assemblyInspection, Guid assemblyId)
        {
            // An empty list is returned when the definition or the assembly cannot be found.
            var result = new List<ComponentInspectionViewModel>();

            using (var context = Database.getEntities())
            {
                var defn =
                    context.AssemblyInspectionDefinitions.FirstOrDefault(d => d.Name == assemblyInspection);

                // The projection loads only the assembly's ID and type and each subcomponent's ID,
                // type and position. It does not load whole entities.
                var dbAsmbly = context.Assemblies.Select(
                 a => new { Id = a.ComponentID, a.Component.ComponentTypeName
                     , Subcomponents = a.AssemblySubcomponents.Select(
                          s => new { Id = s.ComponentID, s.ComponentTypeName, s.Position }).ToList() }).FirstOrDefault(a => a.Id == assemblyId);
                if (defn == null || dbAsmbly == null)
                    return result;

                // Type names are compared exactly with ==, while the overload below compares
                // upper-cased names.
                var asmblyDef = defn.AssemblyInspectionDefinition_ComponentInspections.FirstOrDefault(c => c.ComponentTypeName == dbAsmbly.ComponentTypeName);

                if (asmblyDef != null)
                {
                    // The assembly-level inspection is keyed by the assembly's ID and carries no
                    // position.
                    result.Add(new ComponentInspectionViewModel(_shopCode, _machineNumber, CurrentUser.Username, asmblyDef.ComponentInspectionDefinition.Id, id: dbAsmbly.Id));
                }

                foreach (var comp in dbAsmbly.Subcomponents)
                {
                    // Subcomponents whose type has no entry in the definition get no inspection.
                    var subCompDef = defn.AssemblyInspectionDefinition_ComponentInspections.FirstOrDefault(c => c.ComponentTypeName == comp.ComponentTypeName);
                    if (subCompDef == null) continue;
                    var insp = new ComponentInspectionViewModel(_shopCode, _machineNumber, CurrentUser.Username, subCompDef.ComponentInspectionDefinition.Id, id: comp.Id);
                    // The position is copied so that two subcomponents of the same type can be
                    // told apart.
                    insp.ComponentPosition = comp.Position;
                    result.Add(insp);

                }
            }
            return result;
        }


        /// <summary>
        /// This method will verify if all components of the assembly have the inspection checks in the inspections
        /// If not the missing componentInspections will be added for each missing component
        /// 
        /// Also inspections of components, that are not in the assembly anymore, will be removed
        /// except if those inspections's type fits the assembly as well (as they might be no longer assigned due to a new component was added)
        /// </summary>
        /// <param name="assemblyInspection"></param>
        /// <param name="inspections"></param>
        /// <param name="assemblyVm"></param>
        public void GetSubInspections(string assemblyInspection, AssemblyViewModel assemblyVm, ref ComponentInspectionList inspections)
        {
            // The list is changed in place. Stale entries are removed first, then any missing
            // assembly or subcomponent inspections are added.
            using (var context = Database.getEntities())
            {
                var defn =
                    context.AssemblyInspectionDefinitions.FirstOrDefault(d => d.Name == assemblyInspection);

                //Remove inspections, that are no longer in the assembly:

                foreach (var currentInsp in inspections.ToList())
                {                  
                    // Inspections of the assembly's own type are always kept.
                    if (currentInsp.ComponentType != assemblyVm.ComponentType)
                    {
                        // Another inspection is removed only when every subcomponent differs from
                        // it in both type and index. An inspection sharing either the type or the
                        // index with any subcomponent stays.
                        if (assemblyVm.SubComponents.All(c => c.ComponentType != currentInsp.ComponentType && (c.ComponentIndex != currentInsp.ComponentPosition )))
                        {
                            inspections.Remove(currentInsp);
                        }
                    }
                }
              

                // Removal has already run, so stale entries are dropped even when the definition
                // name is unknown.
                if (defn == null)
                {
                    Console.WriteLine("Can not find assemblyInspectionDefinition for:" + assemblyInspection +" of type: "+ assemblyVm.ComponentType);
                    return;
                }

                // Both type names are upper-cased, as for the subcomponents below.
                var asmblyDef = defn.AssemblyInspectionDefinition_ComponentInspections.FirstOrDefault(i => i.ComponentTypeName.ToUpperInvariant() == assemblyVm.ComponentType.ToUpperInvariant());
                // At most one assembly-level inspection is added, and only if none of the
                // assembly's type is already present.
                if ((asmblyDef != null) && inspections.All(i => i.ComponentType != assemblyVm.ComponentType))
                {
                    inspections.Add(new ComponentInspectionViewModel(_shopCode, _machineNumber, CurrentUser.Username, asmblyDef.ComponentInspectionDefinition.Id));
                }

                foreach (var comp in assemblyVm.SubComponents)
                {
                    // A subcomponent counts as covered only if an inspection matches both its type
                    // and its index.
                    if (inspections.All(i => i.ComponentType != comp.ComponentType || i.ComponentPosition != comp.ComponentIndex))
                    {
                        var subCompDef = defn.AssemblyInspectionDefinition_ComponentInspections.FirstOrDefault(i => i.ComponentTypeName.ToUpperInvariant() == comp.ComponentType.ToUpperInvariant());
                        if (subCompDef != null)
                        {

                            // The definition view model is loaded through
                            // IComponentInspectionService. The as cast gives null if another view
                            // model type comes back.
                            var dbDef = ServiceLocator.Instance.GetService<IComponentInspectionService>().GetInspectionDefinition(subCompDef.ComponentInspectionDefinition.Id) as ComponentInspectionDefinitionViewModel;
                            var inspection = new ComponentInspectionViewModel(_shopCode, _machineNumber, CurrentUser.Username, dbDef, comp, true);
                            // ComponentIndex is narrowed to short to fit ComponentPosition.
                            inspection.ComponentPosition = (short) comp.ComponentIndex;
                            inspections.Add(inspection);
                        }
                    }
                }
            }
        }

        public AssemblyInspectionViewModel FindAssemblyInspection(Guid id)
        {
            using (var context = Database.getEntities())
            {
                var inspection = context.AssemblyInspections.FirstOrDefault(i => i.Id == id);

                // A missing ID raises IndexOutOfRangeException rather than returning null.
                if (inspection == null)
                    throw new IndexOutOfRangeException($"No inspection with ID: {id} found in database.");

                // The stored entity is turned into a view model by CreateInspectionViewModel while
                // the context is still open.
                var vm = CreateInspectionViewModel(inspection);

                return vm;
            }
        }

        private string GetLocationValue(string locationId)
        {
            int locId;
            // A value that is not an integer is returned as it stands. A numeric value is looked
            // up through ILocationService, and the result is null when no location has that
            // number.
            if (!int.TryParse(locationId, out locId)) return locationId;
            return ServiceLocator.Instance.GetService<ILocationService>().GetLocation(locId)?.Name;
        }

        private string GetDispositionValue(string rawValue)
        {
            // Maps stored disposition codes to labels; for example "2" becomes "Hold" and "-1"
            // becomes "Scrap". Unknown codes are returned unchanged.
            switch (rawValue)
            {
                case "0":
                    return "Good";
                case "1":
                    return "Rework";
                case "2":
                    return "Hold";
                case "-1":
                    return "Scrap";
                default:
                    return rawValue;
            }
        }

        #endregion Gets

        public bool WorkOrderSequenceInUse(Guid workOrderId, int sequenceNumber)
        {
            using (var context = Database.getEntities())
            {
                // The result is false both when the work order does not exist and when none of its
                // details uses the sequence number.
                var result = context.WorkOrders.Any(wo => wo.Id == workOrderId
                                                          &&
                                                          wo.Details.Any(d => d.Sequence == sequenceNumber));
                return result;
            }
        }
   }
}
