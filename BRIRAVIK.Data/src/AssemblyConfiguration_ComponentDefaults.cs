/*
 * Holds one default Value for the element named by ElementId within one component slot of an
 * assembly configuration. It repeats the slot's AssemblyConfigurationId, ComponentTypeName and
 * Index fields.
 */
using System;
namespace BRIRAVIK.Data
{
    public class AssemblyConfiguration_ComponentDefaults
    {
        public System.Guid AssemblyConfigurationId { get; set; }
        public string ComponentTypeName { get; set; }
        public short Index { get; set; }
        public string ElementId { get; set; }
        public string Value { get; set; }

        public virtual AssemblyConfiguration_Components AssemblyConfiguration_Components { get; set; }
    }
}
