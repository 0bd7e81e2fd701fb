/*
 * Builds the inspection history for one id by running three queries in a single database context
 * and merging their results. The first query reads inspections recorded against the assembly, with
 * their sub-inspections and elements. The second reads inspections of the assembly's subcomponents
 * that no assembly inspection refers to. The third reads inspections whose component id is the
 * given id itself. Each query is projected to anonymous objects and materialized with ToList, then
 * wrapped in AssemblyInspectionHistory or ComponentInspectionHistory, which share one element
 * description service.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// The same id is matched as an AssemblyId in the first two queries and as a ComponentID in
        /// the third. If none of the queries match, an empty list is returned.
        /// </summary>
        public IEnumerable<HistoryInspection> GetInspections(Guid wheelsetId)
        {
            // Every query ends in ToList inside this block, so all the data is loaded before the
            // context is disposed.
            using (var context = Database.getEntities())
            {
                // The nested selections bring each sub-inspection and its elements along with the
                // parent inspection. A component inspection that is part of this assembly's
                // inspection therefore appears only inside its parent entry here.
                var assemblyInspections = (from inspection in context.AssemblyInspections
                                           where inspection.AssemblyId == wheelsetId
                                           select new
                                           {
                                               inspection.Machine.MachineName,
                                               AarShopCode = inspection.AARShopCode,
                                               inspection.MachineNumber,
                                               Operator = inspection.UserName,
                                               InspectionName = inspection.AssemblyInspectionDefinition.Name,
                                               InspectionDefinitionId = inspection.AssemblyInspectionDefinitionId,
                                               inspection.Timestamp,
                                               inspection.Shift,
                                               SubInspections = inspection.AssemblyInspectionSubInspections.Select(s => new
                                               {
                                                   ComponentType = s.ComponentTypeName,
                                                   ComponentPosition = s.Position,
                                                   InspectionName = s.ComponentInspection.ComponentInspectionDefinition.Name,
                                                   InspectionDefinitionId = s.ComponentInspection.ComponentInspectionDefinitionId,
                                                   Id = s.ComponentInspectionId,
                                                   Elements = s.ComponentInspection.ComponentInspectionElements.Select(e => new
                                                   {
                                                       e.ElementID,
                                                       e.ElementDescription.GroupBy,
                                                       e.ElementDescription.OrderBy,
                                                       e.Value
                                                   })
                                               })
                                           }).ToList();

                // The service is fetched once and passed to every history object built below.
                var elementService = ServiceLocator.Instance.GetService<IElementDescriptionService>();
                // Cast widens the list to HistoryInspection so that the ComponentInspectionHistory
                // items appended later fit the same list.
                var collection = (from inspection in assemblyInspections
                                  select new AssemblyInspectionHistory(inspection, elementService))
                                  .Cast<HistoryInspection>().ToList();

                // A subcomponent's inspection is excluded if any assembly inspection refers to it,
                // even one belonging to another assembly.
                var wheelRegion = (from component in context.AssemblySubcomponents
                                   where component.AssemblyID == wheelsetId
                                   from inspection in component.Component.ComponentInspections
                                   where !inspection.AssemblyInspectionSubInspections.Any()
                                   select new
                                   {
                                       // This projection lists its properties in a different order
                                       // from the one in the third query. In C# that makes the two
                                       // results distinct anonymous types, even though their
                                       // property names match.
                                       Id = inspection.ID,
                                       ComponentType = inspection.Component.ComponentTypeName,
                                       InspectionName = inspection.ComponentInspectionDefinition.Name,
                                       InspectionDefinitionId = inspection.ComponentInspectionDefinitionId,
                                       MachineName = inspection.Machine.MachineName, // The Machine's name
                                       AarShopCode = inspection.AARShopCode,
                                       MachineNumber = inspection.MachineNumber,
                                       Operator = inspection.UserName,
                                       Timestamp = inspection.Timestamp,
                                       Shift = inspection.Shift,
                                       Elements = from element in inspection.ComponentInspectionElements
                                                  select new
                                                  {
                                                      ElementID = element.ElementID,
                                                      Value = element.Value,
                                                      GroupBy = element.ElementDescription.GroupBy,
                                                      OrderBy = element.ElementDescription.OrderBy
                                                  }
                                   }).ToList();

                // These entries follow all assembly inspections. Nothing is sorted by Timestamp,
                // so the list stays grouped in query order.
                collection.AddRange((from wheel in wheelRegion
                                     select new ComponentInspectionHistory(wheel, elementService)).ToList());

                // Unlike the second query, only links to an assembly inspection of this same id
                // exclude a row. For example, an inspection of component X that is nested in
                // assembly X's inspection is skipped here, because the first query already shows
                // it. One nested only in assembly Y's inspection is still included.
                var result = (from inspection in context.ComponentInspections
                              where (inspection.ComponentID == wheelsetId && !inspection.AssemblyInspectionSubInspections.Any(x => (x.AssemblyInspection.AssemblyId == wheelsetId)))
                              select new
                              {
                                  Id = inspection.ID,
                                  ComponentType = inspection.Component.ComponentTypeName,
                                  InspectionName = inspection.ComponentInspectionDefinition.Name,
                                  MachineName = inspection.Machine.MachineName, // The Machine's name
                                  InspectionDefinitionId = inspection.ComponentInspectionDefinitionId,
                                  AarShopCode = inspection.AARShopCode,
                                  MachineNumber = inspection.MachineNumber,
                                  Operator = inspection.UserName,
                                  Timestamp = inspection.Timestamp,
                                  Shift = inspection.Shift,
                                  Elements = from element in inspection.ComponentInspectionElements
                                             select new
                                             {
                                                 ElementID = element.ElementID,
                                                 Value = element.Value,
                                                 GroupBy = element.ElementDescription.GroupBy,
                                                 OrderBy = element.ElementDescription.OrderBy
                                             }
                              }).ToList();

                // Direct inspections of the id come last, after the assembly and subcomponent
                // entries.
                collection.AddRange((from wheel in result
                                     select new ComponentInspectionHistory(wheel, elementService)).ToList());

                // The list is returned as IEnumerable and is already fully loaded, so callers can
                // enumerate it after the context is gone.
                return collection;
            }
        }
    }
}
