/*
 * Stores one Name and Value pair for a single component slot, which is given by
 * AssemblyConfigurationId, ComponentTypeName and Index.
 * AssemblyConfiguration_Components.GetSetting searches these by Name.
 */
using System;
namespace BRIRAVIK.Data
{
    public class AssemblyConfiguration_ComponentSettings
    {
        public System.Guid AssemblyConfigurationId { get; set; }
        public string ComponentTypeName { get; set; }
        public short Index { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public virtual AssemblyConfiguration_Components ComponentConfigurations { get; set; }
    }
}
