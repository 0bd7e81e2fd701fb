using System;
using System.Collections.Generic;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Assembly configurations: which subcomponents an assembly type holds, where, and with which defaults.
    /// </summary>
    public interface IAssemblyConfigurationService
    {
        /// <summary>
        /// The optional arguments default to excluding disabled configurations and to no list of
        /// required components.
        /// </summary>
        IEnumerable<AssemblyConfigurationName> GetAssemblyConfigurationNames(string shopCode, short? machineNumber, string componentType, bool includeDisabled = false, List<ComponentConfigurationKey> requiredComponents = null);
        IEnumerable<BRIRAVIK.Services.ViewModels.AssemblyConfiguration> GetAssemblyConfigurations(string shopCode, bool includeDisabled = false);
        /// <summary>
        /// The nullable machineNumber lets callers pass no machine.
        /// </summary>
        IEnumerable<BRIRAVIK.Services.ViewModels.AssemblyConfiguration> GetAssemblyConfigurations(string shopCode, short? machineNumber, bool includeDisabled = false);
        BRIRAVIK.Services.ViewModels.AssemblyConfiguration Find(Guid id);
        BRIRAVIK.Services.ViewModels.AssemblyConfiguration GetAssemblyConfigurationByComponentType(string shopCode, string componentTypeName);
        BRIRAVIK.Services.ViewModels.AssemblyConfiguration GetAssemblyConfigurationByComponentType(string shopCode, short? machineNumber, string componentTypeName);
        BRIRAVIK.Services.ViewModels.AssemblyConfiguration GetAssemblyConfigurationByDefaultValue(string shopCode, string componentTypeName, string elementId, string value);
        BRIRAVIK.Services.ViewModels.AssemblyConfiguration GetAssemblyConfigurationByDefaultValue(string shopCode, short? machineNumber, string componentTypeName, string elementId, string value);
        /// <summary>
        /// Reports the outcome as a bool instead of throwing.
        /// </summary>
        bool Save(BRIRAVIK.Services.ViewModels.AssemblyConfiguration config);
        bool InUse(Guid configurationId);
        /// <summary>
        /// Returns nothing, so the only way it can report a failure is an exception.
        /// </summary>
        void DeleteConfiguration(Guid configurationId);
        /// <summary>
        /// Same parameters as GetSubcomponentPositions. Only the name tells the two apart.
        /// </summary>
        IEnumerable<SubcomponentPosition> GetAllSubcomponentPositions(string shopCode, string parentType);
        IEnumerable<SubcomponentPosition> GetSubcomponentPositions(string shopCode, string parentType);
        IEnumerable<SubcomponentType> GetAllSubcomponentTypes(string shopCode);
        string GetAssemblyConfigurationType();
    }
}
