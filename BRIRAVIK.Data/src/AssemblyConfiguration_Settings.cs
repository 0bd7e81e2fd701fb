/*
 * Holds one named string value that applies to a whole assembly configuration rather than to a
 * single component slot.
 */
using System;
namespace BRIRAVIK.Data
{
    public class AssemblyConfiguration_Settings
    {
        public System.Guid AssemblyConfigurationId { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }

        public virtual AssemblyConfiguration AssemblyConfiguration { get; set; }
    }
}
