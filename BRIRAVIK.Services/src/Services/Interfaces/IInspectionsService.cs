using System;
using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// What the component, assembly and machine inspection services share: their inspection
    /// definitions and inspections.
    /// </summary>
    public interface IInspectionsService
    {
        IEnumerable<InspectionDefinitionElement> GetInspectionDefinitionsElements();
        IEnumerable<InspectionDefinitionViewModel> GetInspectionDefinitions();
        /// <summary>
        /// A definition can be fetched by id or by name.
        /// </summary>
        InspectionDefinitionViewModel GetInspectionDefinition(Guid id);
        InspectionDefinitionViewModel GetInspectionDefinition(string name);
        InspectionViewModel GetInspection(Guid id);
        /// <summary>
        /// Takes the definition's view model, not its id.
        /// </summary>
        bool InUse(InspectionDefinitionViewModel definitionVm);
        void SaveDefinition(InspectionDefinitionViewModel definitionVm);
        void DeleteDefinition(InspectionDefinitionViewModel definitionVm);
        /// <summary>
        /// Inspections and definitions are saved by separate calls.
        /// </summary>
        void SaveInspection(InspectionViewModel inspectionVm);
    }
}
