/*
 * Holds a name and string value for a machine, tied to an assembly configuration and a component
 * type, with an index among them.
 */
namespace BRIRAVIK.Data
{
    using System;
    
    public partial class Machine_ComponentConfigurationSettings
    {
        public string AarShopCode { get; set; }
        public short MachineNumber { get; set; }
        public System.Guid AssemblyConfigurationId { get; set; }
        public string ComponentTypeName { get; set; }
        public short Index { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Value is always a string, so callers parse it into whatever type they need.
        /// </summary>
        public string Value { get; set; }
    
        public virtual AssemblyConfiguration_Components ComponentConfigurations { get; set; }
        public virtual Machine Machine { get; set; }
    }
}
