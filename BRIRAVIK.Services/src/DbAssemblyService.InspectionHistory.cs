/*
 * Turns dynamically typed inspection records into history view models for display. Each converter
 * copies header fields member by member, and resolves every element through the element
 * description service using its ID, value, grouping and ordering. The assembly converter nests one
 * subcomponent history per sub-inspection, and stamps each with the parent's machine name,
 * operator, shift and timestamp.
 */
using System.Collections.Generic;
using System.Linq;

using BRIRAVIK.Data;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using System.Runtime.CompilerServices;
using System.Data.Entity;
using BRIRAVIK.Common;

namespace BRIRAVIK.Services
{
    public partial class DbAssemblyService : IAssemblyService, ISearchService
    {
        /// <summary>
        /// This is expression-bodied, so every read asks the service locator again. Inside the
        /// element projections, that means one lookup per element converted.
        /// </summary>
        private static IElementDescriptionService elemSvc => ServiceLocator.Instance.GetService<IElementDescriptionService>();

        /// <summary>
        /// Members of the dynamic argument bind at run time, so a missing property throws only when
        /// it is reached. A null SubInspections or Elements makes Select throw.
        /// </summary>
        private AssemblyInspectionHistory ConvertToAssemblyInspectionHistory(dynamic i)
        {
            // Both ToList calls run the projections immediately, so every element is resolved
            // before the method returns.
            var assemblyInspection = new AssemblyInspectionHistory()
            {
                ComponentType = "ASSEMBLY",
                MachineName = i.MachineName,
                AarShopCode = i.AarShopCode,
                MachineNumber = i.MachineNumber,
                Operator = i.Operator,
                InspectionName = i.InspectionName,
                Timestamp = i.Timestamp,
                Shift = i.Shift,
                SubComponentInspections = ((IEnumerable<dynamic>)(i.SubInspections)).Select(s =>
                    new SubcomponentInspectionHistory()
                    {
                        ComponentType = s.ComponentType,
                        ComponentPosition = s.ComponentPosition,
                        InspectionName = s.InspectionName,
                        InspectionDefinitionId = s.InspectionDefinitionId,
                        Id = s.Id,
                        MachineName = i.MachineName,
                        Operator = i.Operator,
                        Shift = i.Shift,
                        Timestamp = i.Timestamp,
                        Elements = ((IEnumerable<dynamic>)s.Elements).Select(e =>
                                (DisplayOnlyElement)elemSvc.GetDisplayOnlyElement(e.ElementID, e.Value, e.GroupBy, e.OrderBy)).ToList()
                    }).ToList()
            };
            return assemblyInspection;
        }
        /// <summary>
        /// This reads the same members as the converter below and fills the same properties. The
        /// cast to DisplayOnlyElement fails at run time if the service returns another type.
        /// </summary>
        private ComponentInspectionHistory ConvertToHistoryCompInspectionView(dynamic c)
        {
            var generalInspection = new ComponentInspectionHistory()
            {
                Id = c.Id,
                ComponentType = c.ComponentType,
                MachineName = c.MachineName,
                InspectionDefinitionId = c.InspectionDefinitionId,
                AarShopCode = c.AarShopCode,
                MachineNumber = c.MachineNumber,
                Operator = c.Operator,
                InspectionName = c.InspectionName,
                Timestamp = c.Timestamp,
                Shift = c.Shift,
                Elements = ((IEnumerable<dynamic>)(c.Elements)).Select(e =>
                        (DisplayOnlyElement)elemSvc.GetDisplayOnlyElement(e.ElementID,
                        e.Value, e.GroupBy, e.OrderBy)).ToList()
            };
            return generalInspection;
        }
        /// <summary>
        /// c must expose Elements as a sequence whose items carry ElementID, Value, GroupBy and
        /// OrderBy.
        /// </summary>
        private ComponentInspectionHistory ConvertToComponentInspectionHistory(dynamic c)
        {
            var generalInspection = new ComponentInspectionHistory()
            {
                Id = c.Id,
                ComponentType = c.ComponentType,
                MachineName = c.MachineName,
                Operator = c.Operator,
                InspectionName = c.InspectionName,
                InspectionDefinitionId = c.InspectionDefinitionId,
                AarShopCode = c.AarShopCode,
                MachineNumber = c.MachineNumber,
                Timestamp = c.Timestamp,
                Shift = c.Shift,
                Elements = ((IEnumerable<dynamic>)(c.Elements)).Select(e =>
                    (DisplayOnlyElement)elemSvc.GetDisplayOnlyElement(e.ElementID, e.Value, e.GroupBy, e.OrderBy)).ToList()
            };
            return generalInspection;
        }
    }
}
