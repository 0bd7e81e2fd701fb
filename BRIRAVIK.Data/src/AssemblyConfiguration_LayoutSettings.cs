/*
 * Stores one named layout Value for a single component slot. The slot is identified by the same
 * AssemblyConfigurationId, ComponentTypeName and Index trio that AssemblyConfiguration_Components
 * carries.
 */
using System;
namespace BRIRAVIK.Data
{
    public class AssemblyConfiguration_LayoutSettings
    {
        public System.Guid AssemblyConfigurationId { get; set; }
        public string ComponentTypeName { get; set; }
        public short Index { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public virtual AssemblyConfiguration_Components AssemblyConfiguration_Components { get; set; }
    }
}
