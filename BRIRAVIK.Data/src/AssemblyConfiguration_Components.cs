/*
 * Describes one component slot within an assembly configuration, given by configuration id,
 * component type name and Index, with an optional display Order. It owns the slot's defaults,
 * settings, layout settings and machine settings. GetSetting reads only the Settings set, so the
 * lookup relies on that set being present when it runs.
 */
using System;
using System.Linq;
using System.Collections.Generic;
namespace BRIRAVIK.Data
{
    public class AssemblyConfiguration_Components
    {
        public AssemblyConfiguration_Components()
        {
            Defaults = new HashSet<AssemblyConfiguration_ComponentDefaults>();
            Settings = new HashSet<AssemblyConfiguration_ComponentSettings>();
            LayoutSettings = new HashSet<AssemblyConfiguration_LayoutSettings>();
            MachineSettings = new HashSet<Machine_ComponentConfigurationSettings>();
        }

        public System.Guid AssemblyConfigurationId { get; set; }
        public string ComponentTypeName { get; set; }
        public short Index { get; set; }
        public Nullable<short> Order { get; set; }
        public string Name { get; set; }

        public virtual ICollection<AssemblyConfiguration_ComponentDefaults> Defaults { get; set; }
        public virtual AssemblyConfiguration AssemblyConfiguration { get; set; }
        public virtual ComponentType ComponentType { get; set; }
        public virtual ICollection<AssemblyConfiguration_ComponentSettings> Settings { get; set; }
        public virtual ICollection<AssemblyConfiguration_LayoutSettings> LayoutSettings { get; set; }
        public virtual ICollection<Machine_ComponentConfigurationSettings> MachineSettings { get; set; }

        /// <summary>
        /// Names are compared with the case-sensitive, ordinal == operator, so "Width" does not
        /// match "width". With no match the method returns defaultValue, which is null unless the
        /// caller supplies one. A matching setting whose Value is null returns null, not the
        /// default. If two settings share a name, whichever one the HashSet enumerates first wins,
        /// and that order is not defined.
        /// </summary>
        public string GetSetting(string settingName, string defaultValue = null)
        {
            // FirstOrDefault throws ArgumentNullException if Settings has been assigned null.
            var setting = Settings.FirstOrDefault(s => s.Name == settingName);

            return setting == null ? defaultValue : setting.Value;
        }
    }
}
