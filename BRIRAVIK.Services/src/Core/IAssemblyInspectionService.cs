using System;
using System.Collections.Generic;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Assembly inspections and their definitions, and their searches.
    /// </summary>
    public interface IAssemblyInspectionService : ISearchService, IInspectionsService
    {
        /// <summary>
        /// Takes no shop code, unlike the method of the same name in IAssemblyConfigurationService.
        /// </summary>
        IEnumerable<SubcomponentPosition> GetAllSubcomponentPositions(string parentType);
        IEnumerable<InspectionDefinitionViewModel> GetInspectionDefinitionsByComponentType(string componentType);
        void SaveDefinitions(IEnumerable<InspectionDefinitionViewModel> definitions);
        AssemblyInspectionViewModel GetAssemblyInspection(Guid id);
        /// <summary>
        /// The element list is passed in, so the result is built for the elements the caller
        /// supplies.
        /// </summary>
        IEnumerable<InspectionElementViewModel> GetLastInspectionValues(Guid componentId, IEnumerable<InspectionElementViewModel> elements, Guid definition);
    }
}
