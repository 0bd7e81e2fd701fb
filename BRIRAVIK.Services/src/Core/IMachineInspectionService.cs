using System;
using System.Collections.Generic;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Machine inspections and their definitions, and their searches.
    /// </summary>
    public interface IMachineInspectionService : ISearchService, IInspectionsService
    {
        /// <summary>
        /// A machine is chosen by id or by shop code and machine number; the definition is always a
        /// Guid.
        /// </summary>
        IEnumerable<InspectionElementViewModel> GetLastInspectionValues(Guid id, IEnumerable<InspectionElementViewModel> elements, Guid definition);
        IEnumerable<InspectionElementViewModel> GetLastInspectionValues(string shopCode, short machineNumber, IEnumerable<InspectionElementViewModel> elements, Guid definition);
    }
}
