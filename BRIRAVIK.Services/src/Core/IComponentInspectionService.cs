using System;
using System.Collections.Generic;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Component inspections and their definitions, and their searches.
    /// </summary>
    public interface IComponentInspectionService : ISearchService, IInspectionsService
    {
        IEnumerable<InspectionDefinitionViewModel> GetInspectionDefinitionsByComponentType(string componentType);
        void SaveDefinitions(IEnumerable<InspectionDefinitionViewModel> definitions);
        IEnumerable<ComponentInspectionViewModel> GetInspectionByComponentId(Guid componentId);
        ComponentInspectionViewModel GetComponentInspection(Guid id);
        /// <summary>
        /// The definition is chosen by id here, whereas IComponentService.GetLastInspectionValues
        /// takes it by name.
        /// </summary>
        IEnumerable<InspectionElementViewModel> GetLastInspectionValues(Guid componentId, IEnumerable<InspectionElementViewModel> elements, Guid definition);
        void SetElementMachineSettings(IEnumerable<ElementMachineSetting> settings);
    }
}
