/*
 * Reads and writes assembly configurations through the Entity Framework context from
 * Database.getEntities, mapping rows to view models and back. Every read of full configurations
 * goes through CreateAssemblyConfigurationVm, which queries the configurations matching a filter,
 * then all their components in one more query, and builds settings, per-machine settings, outputs,
 * layout settings and defaults. ConfigurationRepository caches built configurations, and
 * ConfigurationNamesRepository caches a lighter name list for one shop. Save and
 * DeleteConfiguration drop the affected cache entries, and Save re-adds a fresh copy. Save
 * reconciles each child collection by key, and queries filtered by shop are rerun without that
 * filter if they throw.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.Entity;
using System.Linq;
using System.Windows;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Tools.ConditionEvaluator;
using AssemblyConfiguration = BRIRAVIK.Services.ViewModels.AssemblyConfiguration;
using Machine = BRIRAVIK.Services.ViewModels.Machine;
using Database = BRIRAVIK.Data.Database;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// The caches below are instance properties, so they persist across calls on the same instance
    /// and are not seen by other instances.
    /// </summary>
    public class DbAssemblyConfigurationService : IAssemblyConfigurationService
    {
        
        /// <summary>
        /// Cache row for GetAssemblyConfigurationNames, holding enough of a configuration to filter
        /// by enabled state, component type, required subcomponents and machine without building
        /// the full view model.
        /// </summary>
        private class ConfigurationName
        {
            public Guid Id { get; set; }
            public string Name { get; set; }
            public bool Enabled { get; set; }
            public string ComponentType { get; set; }
            /// <summary>
            /// Each entry is a component type name followed by its index; for example, type "T" at
            /// index 2 gives "T2". Required components are turned into the same form so they can be
            /// matched against these entries.
            /// </summary>
            public IEnumerable<string> Subcomponents { get; set; }
            /// <summary>
            /// Only ShopCode and MachineNumber are filled, which are the two fields the machine
            /// filter compares.
            /// </summary>
            public IEnumerable<Machine> Machines { get; set; }
            /// <summary>
            /// Left null when the names come from the fallback query; none of the name filters read
            /// it.
            /// </summary>
            public IEnumerable<string> Shops { get; set; }

        }

        /// <summary>
        /// Name and value of one setting row, copied out of the entity so the load can rename a
        /// setting without changing the entity.
        /// </summary>
        public class tmpConfigurationSetting
        {
            public string Name { get; set; }
            public string Value { get; set; }
        }


        /// <summary>
        /// Element id and value of one stored component default.
        /// </summary>
        public class tmpConfigurationDefault
        {
            public string ElementId { get; set; }
            public string Value { get; set; }
        }

        /// <summary>
        /// A configuration's machine with its shop fields flattened, plus the machine's own
        /// settings from which AvailableOutputs is picked.
        /// </summary>
        public class tmpConfigurationMachine
        {
            public string AARShopCode { get; set; }
            public string ShopName { get; set; }
            public short MachineNumber { get; set; }
            public string MachineName { get; set; }
            public string ApplicationType { get; set; }
            public ICollection<Data.Setting> Settings { get; set; }
            /// <summary>
            /// The machine setting named DataAcquisition/AvailableOutputs, or null when the machine
            /// has none. Its value seeds each component's output list during the load.
            /// </summary>
            public Data.Setting AvailableOutputs { get; set; }
        }

        /// <summary>
        /// Intermediate copy of one configuration, made after the query so that shops, settings and
        /// machines are read once and then reused while the view model is built.
        /// </summary>
        public class tmpConfiguration
        {
            public Guid ID { get; set; }
            public string Name { get; set; }
            public bool Enabled { get; set; }
            public string ComponentType { get; set; }
            public IEnumerable<string> Shops { get; set; }
            public List<tmpConfigurationSetting> Settings { get; set; }
            public List<tmpConfigurationMachine> Machines { get; set; }
        }

        /// <summary>
        /// Cache of built configurations, found by Id. Find and Save add to it; Find,
        /// GetAssemblyConfigurationByComponentType and GetAssemblyConfigurationByDefaultValue read
        /// it before querying. Save and DeleteConfiguration remove entries.
        /// GetAssemblyConfigurations neither reads nor fills it.
        /// </summary>
        public List<AssemblyConfiguration> ConfigurationRepository { get; set; } = new List<AssemblyConfiguration>();
        /// <summary>
        /// Images fetched while building configurations when LoadImages is set. Entries are only
        /// ever added here, and only for ids not already present, so later loads reuse them.
        /// </summary>
        public List<Data.Image> ImageRepository { get; set; } = new List<Data.Image>();
        /// <summary>
        /// Name cache for one shop code. It stays null until GetAssemblyConfigurationNames first
        /// fills it, which is why Save and DeleteConfiguration reach it through the
        /// null-conditional operator.
        /// </summary>
        private List<ConfigurationName> ConfigurationNamesRepository { get; set; }
        /// <summary>
        /// The shopCode the name cache was last filled for. A call with a different code, null
        /// included, reloads the cache.
        /// </summary>
        private string ConfigurationNamesShopCode { get; set; }

        /// <summary>
        /// Builds full view models for the configurations matching qry. Configurations are read
        /// with their settings and machines; then every component of those configurations arrives
        /// in one second query and is matched to its configuration in memory. shopCode limits
        /// configurations to those with no shops or with that shop. shopCode and machineNumber
        /// together also limit which per-machine component settings are kept. Returns a new list on
        /// each call and does not touch ConfigurationRepository.
        /// </summary>
        private IEnumerable<AssemblyConfiguration> CreateAssemblyConfigurationVm(System.Linq.Expressions.Expression<Func<Data.AssemblyConfiguration, bool>> qry, string shopCode = null, short? machineNumber = null)
        {
            // A null filter gives null, not an empty sequence.
            if (qry == null)
                return null;
            using (var ent = Database.getEntities())
            {
                List<Data.AssemblyConfiguration> configData;
                try
                {
                    // Keeps configurations that match qry and, when shopCode is given, have no
                    // shop at all or list that shop. Because of AsNoTracking, nothing read here is
                    // tracked by the context.
                    configData = ent
                        .AssemblyConfigurations
                        .Include("Settings")
                        .Include("Machines")
                        .AsQueryable()
                        .Where(qry)
                        .Where(cfg => shopCode == null || !cfg.Shops.Any() || cfg.Shops.Any(s => s.AARShopCode == shopCode))
                        .AsNoTracking()
                        .ToList();
                }
                catch (Exception)
                {
                    // If the shop-filtered query throws, the same query runs without the shop
                    // filter, so every configuration matching qry is returned whatever its shops.
                    configData = ent
                        .AssemblyConfigurations
                        .Include("Settings")
                        .Include("Machines")
                        .AsQueryable()
                        .Where(qry)
                        .AsNoTracking()
                        .ToList();
                }

                List<tmpConfiguration> configurations;
                try
                {
                    // Copies each configuration's shops, settings and machines into the plain tmp
                    // types, picking out each machine's AvailableOutputs setting along the way.
                    configurations = configData
                    .Select(c => new tmpConfiguration
                    {
                        ID = c.ID,
                        Name = c.Name,
                        Enabled = c.Enabled,
                        ComponentType = c.ComponentType,
                        Shops = c.Shops.Select(s => s.AARShopCode),
                        Settings = c.Settings.Select(s => new tmpConfigurationSetting
                        {
                            Name = s.Name,
                            Value = s.Value
                        }).ToList(),
                        Machines = c.Machines.Select(m => new tmpConfigurationMachine
                        {
                            AARShopCode = m.Shop.AARShopCode,
                            ShopName = m.Shop.ShopName,
                            MachineNumber = m.MachineNumber,
                            MachineName = m.MachineName,
                            ApplicationType = m.ApplicationType,
                            Settings = m.Settings,
                            AvailableOutputs = m.Settings.FirstOrDefault(s => s.SettingName == "DataAcquisition/AvailableOutputs")
                        }).ToList(),

                    }).ToList();
                }
                catch
                {
                    // Same projection with an empty shop list, used when reading a configuration's
                    // Shops throws.
                    configurations = configData
                    .Select(c => new tmpConfiguration
                    {
                        ID = c.ID,
                        Name = c.Name,
                        Enabled = c.Enabled,
                        ComponentType = c.ComponentType,
                        Shops = new List<string>(),
                        Settings = c.Settings.Select(s => new tmpConfigurationSetting
                        {
                            Name = s.Name,
                            Value = s.Value
                        }).ToList(),
                        Machines = c.Machines.Select(m => new tmpConfigurationMachine
                        {
                            AARShopCode = m.Shop.AARShopCode,
                            ShopName = m.Shop.ShopName,
                            MachineNumber = m.MachineNumber,
                            MachineName = m.MachineName,
                            ApplicationType = m.ApplicationType,
                            Settings = m.Settings,
                            AvailableOutputs = m.Settings.FirstOrDefault(s => s.SettingName == "DataAcquisition/AvailableOutputs")
                        }).ToList(),

                    }).ToList();
                }

                // Ids of the loaded configurations; the component query below takes only rows for
                // these ids.
                var ids = configurations
                .Select(c => c.ID)
                .ToList();

                // We have to use IQueryable so it can be deferred until enumeration.
                var queryable = ent.AssemblyConfiguration_Components
                    .Where(c => ids.Contains(c.AssemblyConfigurationId))
                    .Select(c => new
                    {
                        c.AssemblyConfigurationId,
                        c.Name,
                        c.ComponentTypeName,
                        c.ComponentType.IsMountable,
                        c.Index,
                        c.Order,
                        c.ComponentType.ImageId,
                        MachineSettings = c.MachineSettings.Select(m => new { m.AarShopCode, m.Machine.Shop.ShopName, m.MachineNumber, m.Machine.MachineName, m.Name, m.Value }).ToList(),
                        Settings = c.Settings.Select(s => new tmpConfigurationSetting
                        {
                            Name = s.Name,
                            Value = s.Value
                        }).ToList(),
                        LayoutSettings = c.LayoutSettings.Select(s => new tmpConfigurationSetting
                        {
                            Name = s.Name,
                            Value = s.Value
                        }).ToList(),
                        Defaults = c.Defaults.Select(d => new tmpConfigurationDefault
                        {
                            ElementId = d.ElementId,
                            Value = d.Value
                        }).ToList()
                    });

                // Runs the component query once for all loaded configurations. Each configuration
                // later takes its own rows from this list by AssemblyConfigurationId.
                var data = queryable.ToList();

                // One entry per distinct component-type image id, including null when a component
                // type has no image.
                List<int?> imageIds = data
                    .Select(d => d.ImageId)
                    .Distinct()
                    .ToList();

                // With LoadImages off, no images are fetched here, and a component gets an image
                // only if its id is already in ImageRepository.
                if (LoadImages)
                {
                    // Ids not yet cached. The sequence is deferred, so it is worked out again for
                    // Any and again for the image query, both times before AddRange changes the
                    // cache.
                    var missingIds = imageIds.Where(i => ImageRepository.All(x => x.ID != i));
                    if (missingIds.Any())
                    {
                        var images = ent.Images.Where(i => missingIds.Contains(i.ID)).ToList();
                        ImageRepository.AddRange(images);
                    }
                }

                // Result list, with one view model per configuration in the order the
                // configurations were read.
                List<AssemblyConfiguration> dto = new List<AssemblyConfiguration>();
                foreach (var config in configurations)
                {
                    // Shops, machines and scalar fields come straight from the tmp copy; settings
                    // and components are filled in below.
                    var configVm = new AssemblyConfiguration
                    {
                        Id = config.ID,
                        Name = config.Name,
                        Enabled = config.Enabled,
                        ComponentType = config.ComponentType,
                        Shops = config.Shops.ToList(),
                        Settings = new ComponentConfigurationSettingList(),
                        Machines = config.Machines.Select(m => new Machine(m.AARShopCode, m.ShopName, m.MachineNumber, m.MachineName, m.ApplicationType)).ToList(),
                        ComponentConfigurations = new System.Collections.ObjectModel.ObservableCollection<ComponentConfiguration>()
                    };
                    // A failure while copying the configuration settings is written to the
                    // console. The configuration is still added, with whatever settings were
                    // copied before the failure.
                    try
                    {
                        foreach (var s in config.Settings)
                        {
                            // A stored RequireRegistration setting is shown under the name
                            // Registration Enabled, and the rename changes only the tmp copy. Save
                            // removes stored settings whose name is not in the view model, so
                            // saving such a configuration replaces the RequireRegistration row
                            // with a Registration Enabled row.
                            if(s.Name == "RequireRegistration")
                                s.Name = "Registration Enabled";
                            // If two rows share a name, the later row's value wins.
                            if (configVm.Settings.ContainsKey(s.Name))
                                configVm.Settings[s.Name] = s.Value;
                            else
                                configVm.Settings.Add(new ComponentConfigurationSetting(s.Name, s.Value));
                        }
                    }
                    catch(Exception ex)
                    {
                        Console.WriteLine(ex);
                    }
                    // Takes only the components of this configuration from the list read for all
                    // configurations.
                    foreach (var comp in data.Where(d => d.AssemblyConfigurationId == config.ID).ToList())
                    {
                        var component = new ComponentConfiguration
                        {
                            Name = comp.Name,
                            ComponentType = comp.ComponentTypeName,
                            IsMountable = comp.IsMountable,
                            HasChart = config.ComponentType == "WHEELSET",
                            Index = comp.Index,
                            Order = comp.Order?? 0,
                            Image = ImageRepository?.FirstOrDefault(i => i.ID == comp.ImageId)?.Source,
                            Machines = new System.Collections.ObjectModel.ObservableCollection<ComponentMachineConfigurationSetting>(),
                            DefaultValues = new System.Collections.ObjectModel.ObservableCollection<ElementViewModel>(),
                            LayoutSettings = new ComponentConfigurationSettingList(),
                            GeneralSettings = new ComponentConfigurationSettingList(),
                            RecordingSettings = new ComponentConfigurationSettingList()
                        };

                        #region Machines, MachineSettings

                        // With neither shopCode nor machineNumber given, the settings of every
                        // machine are kept. Otherwise a setting is kept only if its shop equals
                        // shopCode, its machine number equals machineNumber, and that number is
                        // not 0.
                        var machineSettings = comp.MachineSettings.Where(m => (shopCode == null && machineNumber == null) || (m.AarShopCode == shopCode && m.MachineNumber == machineNumber && m.MachineNumber != 0));

                        // One group per machine: its shop and number, as the save matches them.
                        foreach (var machine in machineSettings.GroupBy(m => new { m.AarShopCode, m.MachineNumber }).ToList())
                        {
                            var m = machine.FirstOrDefault();
                            if (m == null)
                                continue;
                            // One machine view model per shop and machine number, named from the
                            // first setting in the group.
                            var machineVm = new ComponentMachineConfigurationSetting(m.AarShopCode, m.ShopName, m.MachineNumber, m.MachineName);
                            // The configuration's own machine with the same shop and number
                            // supplies the AvailableOutputs value. A machine not linked to the
                            // configuration, or one with no such setting, starts with no outputs.
                            var defOutputs = config.Machines.FirstOrDefault(mac => mac.AARShopCode == m.AarShopCode && mac.MachineNumber == m.MachineNumber)?.AvailableOutputs?.SettingValue;
                            if(defOutputs != null)
                            {
                                // The value is a ';'-separated list of id=value pieces. For
                                // example, "<guid1>=A;<guid2>=B" adds two outputs: guid1 with
                                // value A and guid2 with value B.
                                var defaultOutputs = defOutputs.Split(';');
                                foreach(var defaultOutput in defaultOutputs)
                                {
                                    try
                                    {
                                        // An empty piece, as from a trailing ';', yields [""] and
                                        // is skipped. A piece with no '=' throws at parts[1] and is
                                        // skipped by the catch, as is a piece that is not a valid
                                        // Guid.
                                        var parts = defaultOutput.Split('=');

                                        if (!parts.Any() || string.IsNullOrEmpty(parts[0]))
                                            continue;

                                        var id = Guid.Parse(parts[0]);
                                        var value = parts[1];
                                        machineVm.Outputs.Add(new ComponentOutputSetting(id, value, null));
                                    }
                                    catch(Exception ex)
                                    {
                                        Console.WriteLine(ex.Message);
                                        continue;
                                    }
                                }
                            }
                            // Stored settings for this machine are then applied in turn. A name
                            // already among the machine's settings updates it, a name that parses
                            // as a Guid is an output value, and any other name is added as a new
                            // setting.
                            foreach (var setting in machine)
                            {
                                if (machineVm.Settings.ContainsKey(setting.Name))
                                    machineVm.Settings[setting.Name] = setting.Value;
                                else
                                {
                                    Guid idx;
                                    // Output values are stored under the output id's Guid text,
                                    // the form Save writes them in.
                                    if (Guid.TryParse(setting.Name, out idx))
                                    {
                                        // A stored output value is used only when its id was
                                        // seeded from AvailableOutputs; values for other ids do
                                        // not reach the view model.
                                        if (machineVm.Outputs.ContainsKey(idx))
                                        {
                                            machineVm.Outputs[idx] = setting.Value;
                                        }
                                    }
                                    else
                                        machineVm.Settings.Add(new ComponentConfigurationSetting(setting.Name, setting.Value));
                                }
                            }

                            component.Machines.Add(machineVm);
                        }
                        #endregion
                        // A setting whose name is already a key of RecordingSettings is treated as
                        // a recording setting, and every other name goes to GeneralSettings. Save
                        // writes both lists back into the same stored settings rows.
                        foreach (var setting in comp.Settings)
                        {
                            if (component.RecordingSettings.ContainsKey(setting.Name))
                            {
                                if (setting.Name == "TemplateType" && string.IsNullOrEmpty(setting.Value))
                                {
                                    // An empty TemplateType is derived from ShowTemplate as read
                                    // so far. If RecordingSettings holds ShowTemplate with a value
                                    // that parses as true, TemplateType becomes AarWheelTemplate;
                                    // otherwise it becomes None. For example, ShowTemplate "True"
                                    // gives AarWheelTemplate, while "yes" or a missing
                                    // ShowTemplate gives None.
                                    component.RecordingSettings[setting.Name] = component.RecordingSettings.Any(k => k.Name == "ShowTemplate" && bool.TryParse(k.Value, out bool showTemplate) && showTemplate == true) ? "AarWheelTemplate" : "None";
                                }
                                else if(setting.Name == "TemplateSettings" && string.IsNullOrEmpty(setting.Value))
                                {
                                    // An empty TemplateSettings is given the value 30.
                                    component.RecordingSettings[setting.Name] = "30";
                                }
                                else
                                    component.RecordingSettings[setting.Name] = setting.Value;
                            }
                            else if (component.GeneralSettings.ContainsKey(setting.Name))
                                component.GeneralSettings[setting.Name] = setting.Value;
                            else
                                component.GeneralSettings.Add(new ComponentConfigurationSetting(setting.Name, setting.Value));
                        }

                        // Layout settings are keyed by name, and a repeated name keeps the later
                        // value.
                        component.LayoutSettings = new ComponentConfigurationSettingList();
                        foreach (var setting in comp.LayoutSettings)
                        {
                            if (component.LayoutSettings.ContainsKey(setting.Name))
                                component.LayoutSettings[setting.Name] = setting.Value;
                            else
                                component.LayoutSettings.Add(new ComponentConfigurationSetting(setting.Name, setting.Value));
                        }

                        component.DefaultValues = new System.Collections.ObjectModel.ObservableCollection<ElementViewModel>();

                        // One ElementViewModel per element id; a repeated id keeps the later
                        // value.
                        foreach (var def in comp.Defaults)
                        {
                            var elem = component.DefaultValues.FirstOrDefault(d => d.ElementId == def.ElementId);
                            if (elem == null)
                            {
                                // The element description service is looked up through
                                // ServiceLocator once for each new element id.
                                var descriptor = ServiceLocator.Instance.GetService<IElementDescriptionService>();
                                // Element descriptions are looked up per shop. An element with no
                                // description gets a placeholder named by its id ("Configuration"
                                // for "AssemblyConfiguration"), so its default is kept.
                                elem = descriptor.GetComponentElementDescription(def.ElementId, null, shopCode);
                                if (elem == null)
                                {
                                    if (def.ElementId == "AssemblyConfiguration")
                                    {
                                        elem = new ComponentElementViewModel()
                                        {
                                            DisplayName = "Configuration",
                                            ElementId = "AssemblyConfiguration"
                                        };
                                    }
                                    else
                                        elem = new ComponentElementViewModel() { DisplayName = def.ElementId, ElementId = def.ElementId };
                                }
                                // The stored default becomes the element's value, whether the
                                // element came from the description service or is a placeholder.
                                elem.Value = def.Value;
                                component.DefaultValues.Add(elem);
                            }
                            else
                            {
                                elem.Value = def.Value;
                            }
                        }
                        configVm.ComponentConfigurations.Add(component);
                    }
                    dto.Add(configVm);
                }
                // An empty list, not null, when no configuration matches.
                return dto;
            }
        }

        /// <summary>
        /// Flag for whether or not to load images higher up the hierarchy.  Makes it slightly faster if the UI doesn't need them.
        /// </summary>
        public bool LoadImages { get; set; }

        /// <summary>
        /// The name cache is filled when empty or when another shopCode is asked for, and is shared
        /// by later calls for the same shop.
        /// </summary>
        public IEnumerable<AssemblyConfigurationName> GetAssemblyConfigurationNames(string shopCode, short? machineNumber, string componentType, bool includeDisabled = false, List<ComponentConfigurationKey> requiredComponents = null)
        {
            // The context is opened even when the cache is reused; only a reload actually queries
            // it.
            using (var ent = Database.getEntities())
            {
                // An empty cache counts as not filled, so a shop with no configurations is queried
                // again on every call.
                if (ConfigurationNamesRepository == null || !ConfigurationNamesRepository.Any() || ConfigurationNamesShopCode != shopCode)
                {
                    try
                    {
                        // Holds enabled and disabled configurations of every component type for
                        // the shop. includeDisabled, componentType and the other arguments are
                        // applied to this list in memory on each call.
                        ConfigurationNamesRepository = ent.AssemblyConfigurations
                        .Where(cfg => shopCode == null || !cfg.Shops.Any() || cfg.Shops.Any(s => s.AARShopCode == shopCode))
                        .Select(x => new ConfigurationName
                        {
                            Id = x.ID,
                            Name = x.Name,
                            Enabled = x.Enabled,
                            ComponentType = x.ComponentType,
                            Shops = x.Shops.Select(s => s.AARShopCode),
                            Subcomponents = x.ComponentConfigurations.Select(c => c.ComponentTypeName + c.Index),
                            Machines = x.Machines.Select(m => new Machine { ShopCode = m.AARShopCode, MachineNumber = m.MachineNumber })

                        }).ToList();
                    }
                    catch
                    {
                        // Fallback without the shop filter: every configuration is cached with
                        // Shops left null, yet the cache is still recorded as filled for shopCode.
                        ConfigurationNamesRepository = ent.AssemblyConfigurations
                        .Select(x => new ConfigurationName
                        {
                            Id = x.ID,
                            Name = x.Name,
                            Enabled = x.Enabled,
                            ComponentType = x.ComponentType,
                            Subcomponents = x.ComponentConfigurations.Select(c => c.ComponentTypeName + c.Index),
                            Machines = x.Machines.Select(m => new Machine { ShopCode = m.AARShopCode, MachineNumber = m.MachineNumber })

                        }).ToList();
                    }
                    ConfigurationNamesShopCode = shopCode;
                }
                // Deferred in-memory filter over the cache: a configuration must be enabled unless
                // includeDisabled is set, and must be of componentType when one is given.
                var configurationDataNames = ConfigurationNamesRepository
                        .Where(a => (includeDisabled || a.Enabled)
                            && (componentType == null || a.ComponentType == componentType)
                        );

                if (requiredComponents != null && requiredComponents.Any())
                {
                    // Each required component becomes its type followed by its position; for
                    // example, type T at position 2 gives T2. A configuration is kept only if its
                    // subcomponent strings include every one of them.
                    var req = requiredComponents.Select(r => $"{r.ComponentType}{r.Position}");
                    configurationDataNames = configurationDataNames
                        .Where(c => req.All(x => c.Subcomponents.Any(cc => cc == x)));
                }

                // The machine filter applies only when both shopCode and machineNumber are given.
                if (shopCode != null && machineNumber != null)
                {
                    // If no remaining configuration is linked to that machine, only configurations
                    // with no machines are returned. Otherwise, configurations with no machines
                    // and those linked to that machine are returned. For example, with A (no
                    // machines), B (machine 3) and C (machine 5), machine 3 gives A and B, while
                    // machine 7 gives only A.
                    if (configurationDataNames.All(a => !a.Machines.Any(m => m.ShopCode == shopCode && m.MachineNumber == machineNumber)))
                        configurationDataNames = configurationDataNames.Where(a => !a.Machines.Any());
                    else
                        configurationDataNames = configurationDataNames
                            .Where(a => 
                                !a.Machines.Any() || a.Machines.Any(m => m.ShopCode == shopCode && m.MachineNumber == machineNumber)
                            );
                }

                // The deferred filters run here, when the anonymous projection is materialized.
                // The result is then copied into new AssemblyConfigurationName objects, so callers
                // get new objects rather than the cached rows.
                var dtoNames = configurationDataNames.Select(a => new 
                {
                    a.Id,
                    a.Name,
                    a.Enabled,
                    a.ComponentType
                }).ToList();

                var configurationNames = dtoNames.Select(a => new AssemblyConfigurationName()
                {
                    Id = a.Id,
                    Name = a.Name,
                    Enabled = a.Enabled,
                    ComponentType = a.ComponentType
                }).ToList();

                return configurationNames;
            }
        }

        /// <summary>
        /// Passes a null machine number, which drops the machine-number condition from the
        /// configuration filter.
        /// </summary>
        [Obsolete("Use the overloaded method with machine number")]
        public IEnumerable<AssemblyConfiguration> GetAssemblyConfigurations(string shopCode, bool includeDisabled = false)
        {
            return GetAssemblyConfigurations(shopCode, null, includeDisabled).ToList();
        }
        public IEnumerable<AssemblyConfiguration> GetAssemblyConfigurations(string shopCode, short? machineNumber, bool includeDisabled = false)
        {
            // Keeps a configuration when it is enabled (or includeDisabled is set) and it has
            // either no machines or a machine matching shopCode and machineNumber; each condition
            // is skipped when its argument is null. The shop and machine are also passed on, which
            // adds the shop filter and limits the per-machine component settings.
            return CreateAssemblyConfigurationVm(a => (includeDisabled || a.Enabled) && (!a.Machines.Any() || a.Machines.Any(m => (shopCode == null || m.AARShopCode == shopCode) && (machineNumber == null || m.MachineNumber == machineNumber))), shopCode, machineNumber).ToList();
        }

        public AssemblyConfiguration Find(Guid id)
        {
            try
            {
                // A cached configuration is returned as is, so callers share that instance, and
                // changes they make show in later Find results.
                var configData = ConfigurationRepository.FirstOrDefault(c => c.Id == id);
                if (configData != null)
                    return configData;

                // On a cache miss, the configuration is built with no shop or machine filter, so
                // it carries the settings of every machine, and it is cached if found. An unknown
                // id returns null and caches nothing.
                var configuration = CreateAssemblyConfigurationVm(a => a.ID == id).FirstOrDefault();
                if(configuration != null)
                    ConfigurationRepository.Add(configuration);

                return configuration;
            }
            catch(Exception)
            {
                // Any failure returns an empty configuration rather than null or an exception.
                return new AssemblyConfiguration();
            }
        }

        public AssemblyConfiguration GetAssemblyConfigurationByComponentType(string shopCode, string componentTypeName)
        {
            return GetAssemblyConfigurationByComponentType(shopCode, null, componentTypeName);  
        }

        public AssemblyConfiguration GetAssemblyConfigurationByComponentType(string shopCode, short? machineNumber, string componentTypeName)
        {
            // The cache is searched for an enabled configuration whose own ComponentType equals
            // the upper-cased name. A null componentTypeName throws at ToUpper.
            var configData = ConfigurationRepository.FirstOrDefault(a => a.Enabled && a.ComponentType == componentTypeName.ToUpper());
            if (configData != null)
                return configData;

            // On a cache miss, the database is searched for an enabled configuration that has a
            // component with that type name, compared as given. The first match is returned and is
            // not cached.
            var dto = CreateAssemblyConfigurationVm(a => a.Enabled && a.ComponentConfigurations.Any(c => c.ComponentTypeName == componentTypeName), shopCode, machineNumber).FirstOrDefault();
            return dto;
        }

        [Obsolete("Use overload with machine number")]
        public AssemblyConfiguration GetAssemblyConfigurationByDefaultValue(string shopCode, string componentTypeName, string elementId, string value)
        {
            return GetAssemblyConfigurationByDefaultValue(shopCode, null, componentTypeName, elementId, value);
        }

        public AssemblyConfiguration GetAssemblyConfigurationByDefaultValue(string shopCode, short? machineNumber, string componentTypeName, string elementId, string value)
        {
            // Cache lookup for an enabled configuration with a component of that type whose
            // default values include elementId with exactly that value.
            var configData = ConfigurationRepository.FirstOrDefault(a => a.Enabled &&
                                                                        a.ComponentConfigurations.Any(c => c.ComponentType == componentTypeName &&
                                                                                                                c.DefaultValues.Any(d => d.ElementId == elementId && d.Value == value)));
            if (configData != null)
                return configData;

            // The same test runs against the stored defaults; the first match is returned and is
            // not cached.
            var dto = CreateAssemblyConfigurationVm(a => a.Enabled && a.ComponentConfigurations.Any(c => c.ComponentTypeName == componentTypeName && c.Defaults.Any(d => d.ElementId == elementId && d.Value == value)), shopCode, machineNumber).FirstOrDefault();
            return dto;
        }

        /// <summary>
        /// Writes the view model into the stored configuration with the same Id, or into a new one,
        /// reconciling every child collection by its key. Settings and layout settings are keyed by
        /// name, machines by shop and number, components by type and index, defaults by element id,
        /// and machine settings by shop, number and name. Stored rows absent from the view model
        /// are removed. Returns true after saving and re-caching, and false on any exception.
        /// </summary>
        public bool Save(AssemblyConfiguration config)
        {
            using (var ent = Database.getEntities())
            {
                try
                {
                    // Both cache entries are dropped before anything is written. A failed save
                    // therefore leaves no stale copy, and the next read reloads from the database.
                    var assemblyConfigurationCache = ConfigurationRepository.FirstOrDefault(c => c.Id == config.Id);
                    if (assemblyConfigurationCache != null)
                        ConfigurationRepository.Remove(assemblyConfigurationCache);
                    // The name cache is null until it is first loaded; then there is nothing to drop.
                    var assemblyConfigurationNamesCache = ConfigurationNamesRepository?.FirstOrDefault(c => c.Id == config.Id);
                    if (assemblyConfigurationNamesCache != null)
                        ConfigurationNamesRepository.Remove(assemblyConfigurationNamesCache);

                    // Finds the stored configuration by Id; when none matches, a new entity is
                    // added instead.
                    var data = ent.AssemblyConfigurations.FirstOrDefault(c => c.ID == config.Id && config.Id != null);

                    if (data == null)
                    {
                        data = new Data.AssemblyConfiguration();
                        ent.AssemblyConfigurations.Add(data);
                    }
                    data.Enabled = config.Enabled;
                    data.Name = config.Name;
                    data.ComponentType = config.ComponentType;

                    try
                    {
                        // Stored settings whose name is not in the view model are removed first.
                        // Then each view-model setting updates the row with its name or adds a new
                        // one.
                        foreach (var setting in data.Settings.Where(x => !config.Settings.Any(s => s.Name == x.Name)).ToList())
                        {
                            data.Settings.Remove(setting);
                        }
                        for (int ii = 0; ii < config.Settings.Count; ii++)
                        {
                            var setting = config.Settings[ii];
                            var dbSetting = data.Settings.FirstOrDefault(x => x.Name == setting.Name);
                            if (dbSetting == null)
                            {
                                data.Settings.Add(new AssemblyConfiguration_Settings
                                {
                                    Name = setting.Name,
                                    Value = setting.Value
                                });
                            }
                            else
                            {
                                dbSetting.Value = setting.Value;
                            }
                        }
                    }
                    catch(System.Data.Entity.Core.EntityCommandExecutionException ex)
                    {
                        Logger.LogException(ex);
                    }

                    // Machines no longer listed, matched by shop code and number, are unlinked
                    // from the configuration.
                    foreach (var machine in data.Machines.Where(x => !config.Machines.Any(s => s.ShopCode == x.AARShopCode && s.MachineNumber == x.MachineNumber)).ToList())
                    {
                        data.Machines.Remove(machine);
                    }

                    if (config.Machines != null)
                    {
                        for (int ii = 0; ii < config.Machines.Count; ii++)
                        {
                            var machineVm = config.Machines[ii];
                            // Machines are linked, not created: a newly listed machine is looked
                            // up in the Machines table by shop and number and added to the
                            // configuration's collection.
                            var machine = data.Machines.FirstOrDefault(m => m.AARShopCode == machineVm.ShopCode && m.MachineNumber == machineVm.MachineNumber);
                            if (machine == null)
                                data.Machines.Add(ent.Machines.FirstOrDefault(m => m.AARShopCode == machineVm.ShopCode && m.MachineNumber == machineVm.MachineNumber));
                        }

                    }

                    data.Name = config.Name;
                    // Stored components with no view-model component of the same type name and
                    // index are deleted.
                    var deletedComponentData = data.ComponentConfigurations.Where(d => !config.ComponentConfigurations.Any(v => v.ComponentType == d.ComponentTypeName && v.Index == d.Index)).ToList();
                    foreach (var comp in deletedComponentData)
                    {
                        // Each child collection is emptied before the component itself is removed,
                        // in the same order DeleteConfiguration uses.
                        comp.Defaults.ToList().ForEach(d => comp.Defaults.Remove(d));
                        comp.LayoutSettings.ToList().ForEach(l => comp.LayoutSettings.Remove(l));
                        comp.Settings.ToList().ForEach(s => comp.Settings.Remove(s));
                        comp.MachineSettings.ToList().ForEach(s => comp.MachineSettings.Remove(s));

                        data.ComponentConfigurations.Remove(comp);
                    }
                    foreach (var comp in config.ComponentConfigurations)
                    {
                        // Components are matched by type name and index. An unmatched one is added
                        // with its type name, and the fields below are set on new and existing
                        // components alike.
                        var dbComponentData = data.ComponentConfigurations.FirstOrDefault(d => d.ComponentTypeName == comp.ComponentType && d.Index == comp.Index);

                        if (dbComponentData == null)
                        {
                            dbComponentData = new AssemblyConfiguration_Components()
                            {
                                ComponentTypeName = comp.ComponentType
                            };
                            data.ComponentConfigurations.Add(dbComponentData);
                        }

                        dbComponentData.Index = comp.Index;
                        dbComponentData.Name = comp.Name;
                        dbComponentData.Order = (short)comp.Order;
                        // Defaults are reconciled by element id. Ids missing from the view model
                        // are removed, then each view-model default updates its row or adds one
                        // carrying the component's type and index.
                        foreach (var def in dbComponentData.Defaults.Where(d => !comp.DefaultValues.Any(x => x.ElementId == d.ElementId)).ToList())
                        {
                            dbComponentData.Defaults.Remove(def);
                        }

                        for (int ii = 0; ii < comp.DefaultValues.Count; ii++)
                        {
                            var def = comp.DefaultValues[ii];
                            var dbDefault = dbComponentData.Defaults.FirstOrDefault(d => d.ElementId == def.ElementId);
                            if (dbDefault == null)
                            {
                                dbComponentData.Defaults.Add(new AssemblyConfiguration_ComponentDefaults()
                                {
                                    ComponentTypeName = comp.ComponentType,
                                    Index = comp.Index,
                                    ElementId = def.ElementId,
                                    Value = def.Value
                                });
                            }
                            else
                            {
                                dbDefault.Value = def.Value;
                            }
                        }

                        #region Machine Layout Settings
                        // Layout settings are reconciled the same way, keyed by name.
                        foreach (var def in dbComponentData.LayoutSettings.Where(d => !comp.LayoutSettings.Any(x => x.Name == d.Name)).ToList())
                        {
                            dbComponentData.LayoutSettings.Remove(def);
                        }

                        for (int ii = 0; ii < comp.LayoutSettings.Count; ii++)
                        {
                            var def = comp.LayoutSettings[ii];
                            var dbDefault = dbComponentData.LayoutSettings.FirstOrDefault(l => l.Name == def.Name);
                            if (dbDefault == null)
                            {
                                dbComponentData.LayoutSettings.Add(new AssemblyConfiguration_LayoutSettings()
                                {
                                    ComponentTypeName = comp.ComponentType,
                                    Index = comp.Index,
                                    Name = def.Name,
                                    Value = def.Value
                                });
                            }
                            else
                            {
                                dbDefault.Value = def.Value;
                            }
                        }
                        #endregion

                        #region General Settings
                        // Recording and general settings share one settings collection, so a row
                        // is removed only when neither list has its name. Recording settings are
                        // written first and general ones second, so a name in both lists ends with
                        // the general value.
                        foreach (var def in dbComponentData.Settings.Where(d => !comp.RecordingSettings.Any(x => x.Name == d.Name) && !comp.GeneralSettings.Any(x => x.Name == d.Name)).ToList())
                        {
                            dbComponentData.Settings.Remove(def);
                        }

                        for (int ii = 0; ii < comp.RecordingSettings.Count; ii++)
                        {
                            var def = comp.RecordingSettings[ii];
                            var dbSetting = dbComponentData.Settings.FirstOrDefault(x => x.Name == def.Name);
                            if (dbSetting == null)
                            {
                                dbComponentData.Settings.Add(new AssemblyConfiguration_ComponentSettings()
                                {
                                    ComponentTypeName = comp.ComponentType,
                                    Index = comp.Index,
                                    Name = def.Name,
                                    Value = def.Value
                                });
                            }
                            else
                            {
                                dbSetting.Value = def.Value;
                            }
                        }


                        for (int ii = 0; ii < comp.GeneralSettings.Count; ii++)
                        {
                            var def = comp.GeneralSettings[ii];
                            var dbSetting = dbComponentData.Settings.FirstOrDefault(x => x.Name == def.Name);
                            if (dbSetting == null)
                            {
                                dbComponentData.Settings.Add(new AssemblyConfiguration_ComponentSettings()
                                {
                                    ComponentTypeName = comp.ComponentType,
                                    Index = comp.Index,
                                    Name = def.Name,
                                    Value = def.Value
                                });
                            }
                            else
                            {
                                dbSetting.Value = def.Value;
                            }
                        }
                        #endregion

                        #region Machine Settings
                        // A stored machine setting survives only if the view model has a machine
                        // with the same shop and number that has a setting of that name or an
                        // output whose id text equals it. Rows of machines absent from
                        // comp.Machines are removed as well. Saving a configuration loaded for a
                        // single machine therefore removes this component's rows for the other
                        // machines.
                        foreach (var def in dbComponentData.MachineSettings.Where(d => !comp.Machines.Any(x => x.ShopCode == d.AarShopCode && x.MachineNumber == d.MachineNumber && (x.Outputs.Any(o => o.Id.ToString() == d.Name) || x.Settings.Any(s => s.Name == d.Name)))).ToList())
                        {
                            dbComponentData.MachineSettings.Remove(def);
                        }
                        for (int ii = 0; ii < comp.Machines.Count; ii++)
                        {
                            var machine = comp.Machines[ii];
                            foreach (var s in machine.Settings)
                            {
                                // Settings are matched by shop, machine number and name, then
                                // updated or added with the component's type and index.
                                var machineSetting = dbComponentData.MachineSettings.FirstOrDefault(m => m.AarShopCode == machine.ShopCode && m.MachineNumber == machine.MachineNumber && m.Name == s.Name);

                                if (machineSetting == null)
                                {
                                    dbComponentData.MachineSettings.Add(new Machine_ComponentConfigurationSettings()
                                    {
                                        ComponentTypeName = comp.ComponentType,
                                        Index = comp.Index,
                                        AarShopCode = machine.ShopCode,
                                        MachineNumber = machine.MachineNumber,
                                        Name = s.Name,
                                        Value = s.Value,
                                    });
                                }
                                else
                                    machineSetting.Value = s.Value;
                            }
                            foreach (var s in machine.Outputs)
                            {
                                // Outputs are stored as settings named by the output id's Guid
                                // text, which the load parses back with Guid.TryParse.
                                var machineSetting = dbComponentData.MachineSettings.FirstOrDefault(m => m.AarShopCode == machine.ShopCode && m.MachineNumber == machine.MachineNumber && m.Name == s.Id.ToString());

                                if (machineSetting == null)
                                {
                                    dbComponentData.MachineSettings.Add(new Machine_ComponentConfigurationSettings()
                                    {
                                        ComponentTypeName = comp.ComponentType,
                                        Index = comp.Index,
                                        AarShopCode = machine.ShopCode,
                                        MachineNumber = machine.MachineNumber,
                                        Name = s.Id.ToString(),
                                        Value = s.Value,
                                    });
                                }
                                else
                                    machineSetting.Value = s.Value;
                            }
                        }
                            #endregion
                    }

                    // No change is written before this call; every change above is written
                    // together here, passing the current user's name.
                    ent.SaveChanges(CurrentUser.Username);

                    // Writes the stored id back into the caller's view model, which matters when
                    // the configuration was new.
                    config.Id = data.ID;

                    // Reloads the saved configuration without shop or machine filters and puts it
                    // in the configuration cache. The name cache gets an entry only if it has
                    // already been filled.
                    var conf = CreateAssemblyConfigurationVm(a => a.ID == config.Id).FirstOrDefault();
                    if(conf != null)
                    {
                        ConfigurationRepository.Add(conf);
                        // Subcomponents are built in the same type-plus-index form the name query
                        // uses, so matching against requiredComponents works on this entry.
                        ConfigurationNamesRepository?.Add(new ConfigurationName
                        {
                            Id = data.ID,
                            Name = data.Name,
                            Enabled = data.Enabled,
                            ComponentType = data.ComponentType,
                            Subcomponents = data.ComponentConfigurations.Select(c => c.ComponentTypeName + c.Index.ToString()),
                            Machines = data.Machines.Select(m => new Machine { ShopCode = m.AARShopCode, MachineNumber = m.MachineNumber })
                        });
                    }
                    return true;
                }
                catch(Exception ex)
                {
                    // Any failure is written to the console and reported as false; the caches were
                    // already cleared of this configuration.
                    Console.WriteLine(ex.Message);
                    return false;
                }
            }
        }

        public bool InUse(Guid configurationId)
        {
            using (var ent = Database.getEntities())
            {
                // True when any assembly refers to this configuration id. DeleteConfiguration does
                // not make this check.
                return ent.Assemblies.Any(a => a.AssemblyConfigurationId == configurationId);
            }
        }

        /// <summary>
        /// Removes every child collection, then the configuration, then drops both cache entries.
        /// An unknown id does nothing.
        /// </summary>
        public void DeleteConfiguration(Guid configurationId)
        {
            using (var ent = Database.getEntities())
            {
                var config = ent.AssemblyConfigurations.FirstOrDefault(a => a.ID == configurationId);

                if (config == null)
                    return;

                foreach (var s in config.Settings.ToList())
                {
                    config.Settings.Remove(s);
                }

                foreach (var m in config.Machines.ToList())
                {
                    config.Machines.Remove(m);
                }

                foreach (var comp in config.ComponentConfigurations.ToList())
                {
                    comp.Defaults.ToList().ForEach(d => comp.Defaults.Remove(d));
                    comp.LayoutSettings.ToList().ForEach(l => comp.LayoutSettings.Remove(l));
                    comp.Settings.ToList().ForEach(s => comp.Settings.Remove(s));
                    comp.MachineSettings.ToList().ForEach(s => comp.MachineSettings.Remove(s));
                    config.ComponentConfigurations.Remove(comp);

                }

                ent.AssemblyConfigurations.Remove(config);
                // The caches are updated only after SaveChanges returns; if it throws, the cached
                // entries stay.
                ent.SaveChanges(CurrentUser.Username);

                var conf = ConfigurationRepository.FirstOrDefault(c => c.Id == configurationId);
                if (conf != null)
                    ConfigurationRepository.Remove(conf);
                var confNames = ConfigurationNamesRepository?.FirstOrDefault(c => c.Id == configurationId);
                if (confNames != null)
                    ConfigurationNamesRepository.Remove(confNames);
            }

        }

        /// <summary>
        /// Returns the positions of every component under parentType, then, recursively, those
        /// under each position's own type when that type has subcomponent types. The recursion ends
        /// when no position's type has subcomponent types.
        /// </summary>
        public IEnumerable<SubcomponentPosition> GetAllSubcomponentPositions(string shopCode, string parentType)
        {
            using (var ent = Database.getEntities())
            {
                List<SubcomponentPosition> positions;
                try
                {
                    // Positions from all configurations whose ComponentType is parentType and that
                    // have no shop or list shopCode. Distinct removes positions repeated across
                    // those configurations.
                    positions = ent.AssemblyConfigurations
                    .Where(cfg => shopCode == null || !cfg.Shops.Any() || cfg.Shops.Any(s => s.AARShopCode == shopCode))
                    .Where(cfg => cfg.ComponentType == parentType)
                    .SelectMany(cfg => cfg.ComponentConfigurations)
                    .Select(x => new SubcomponentPosition
                    {
                        Name = x.Name,
                        ComponentDescription = x.ComponentType.Description,
                        ComponentTypeName = x.ComponentTypeName,
                        ComponentPosition = x.Index,
                        IsMountable = x.ComponentType.IsMountable,
                        HasSubcomponents = x.ComponentType.SubComponentTypes.Any()
                    })
                    .Distinct()
                    .ToList();
                }
                catch
                {
                    // The same query without the shop filter, used if the filtered one throws.
                    positions = ent.AssemblyConfigurations
                    .Where(cfg => cfg.ComponentType == parentType)
                    .SelectMany(cfg => cfg.ComponentConfigurations)
                    .Select(x => new SubcomponentPosition
                    {
                        Name = x.Name,
                        ComponentDescription = x.ComponentType.Description,
                        ComponentTypeName = x.ComponentTypeName,
                        ComponentPosition = x.Index,
                        IsMountable = x.ComponentType.IsMountable,
                        HasSubcomponents = x.ComponentType.SubComponentTypes.Any()
                    })
                    .Distinct()
                    .ToList();
                }

                // ToList takes a snapshot of the first-level positions so AddRange can grow the
                // list inside the loop; deeper levels are gathered by the recursive calls
                // themselves. Results from different branches are not deduplicated against each
                // other.
                foreach (var p in positions.Where(x => x.HasSubcomponents).ToList())
                {
                    var sub = GetAllSubcomponentPositions(shopCode, p.ComponentTypeName);
                    positions.AddRange(sub);
                }
                return positions.ToArray();
            }
        }

        /// <summary>
        /// The same query as GetAllSubcomponentPositions, but for one level only, with no
        /// recursion.
        /// </summary>
        public IEnumerable<SubcomponentPosition> GetSubcomponentPositions(string shopCode, string parentType)
        {
            using (var ent = Database.getEntities())
            {
                List<SubcomponentPosition> positions;
                try
                {
                    positions = ent.AssemblyConfigurations
                    .Where(cfg => shopCode == null || !cfg.Shops.Any() || cfg.Shops.Any(s => s.AARShopCode == shopCode))
                    .Where(cfg => cfg.ComponentType == parentType)
                    .SelectMany(cfg => cfg.ComponentConfigurations)
                    .Select(x => new SubcomponentPosition
                    {
                        Name = x.Name,
                        ComponentDescription = x.ComponentType.Description,
                        ComponentTypeName = x.ComponentTypeName,
                        ComponentPosition = x.Index,
                        IsMountable = x.ComponentType.IsMountable,
                        HasSubcomponents = x.ComponentType.SubComponentTypes.Any()
                    })
                    .Distinct()
                    .ToList();
                }
                catch
                {
                    positions = ent.AssemblyConfigurations
                    .Where(cfg => cfg.ComponentType == parentType)
                    .SelectMany(cfg => cfg.ComponentConfigurations)
                    .Select(x => new SubcomponentPosition
                    {
                        Name = x.Name,
                        ComponentDescription = x.ComponentType.Description,
                        ComponentTypeName = x.ComponentTypeName,
                        ComponentPosition = x.Index,
                        IsMountable = x.ComponentType.IsMountable,
                        HasSubcomponents = x.ComponentType.SubComponentTypes.Any()
                    })
                    .Distinct()
                    .ToList();
                }
                return positions.ToArray();
            }
        }

        /// <summary>
        /// Distinct component types used in any configuration for the shop, with their description
        /// and whether they are mountable.
        /// </summary>
        public IEnumerable<SubcomponentType> GetAllSubcomponentTypes(string shopCode)
        {
            using (var ent = Database.getEntities())
            {
                IQueryable<SubcomponentType> components;

                try
                {
                    components = ent.AssemblyConfigurations
                    .Where(cfg => shopCode == null || !cfg.Shops.Any() || cfg.Shops.Any(s => s.AARShopCode == shopCode))
                    .SelectMany(cfg => cfg.ComponentConfigurations)
                    .Select(x => new SubcomponentType
                    {
                        Description = x.ComponentType.Description,
                        ComponentTypeName = x.ComponentTypeName,
                        IsMountable = x.ComponentType.IsMountable
                    })
                    .Distinct();

                    // The query runs at ToArray, so the return sits inside the try block, letting
                    // a failure of the shop-filtered query reach the fallback.
                    return components.ToArray();
                }
                catch
                {
                    components = ent.AssemblyConfigurations
                    .SelectMany(cfg => cfg.ComponentConfigurations)
                    .Select(x => new SubcomponentType
                    {
                        Description = x.ComponentType.Description,
                        ComponentTypeName = x.ComponentTypeName,
                        IsMountable = x.ComponentType.IsMountable
                    })
                    .Distinct();

                    return components.ToArray();
                }
            }
        }

        /// <summary>
        /// The field name under which the audit trail records a change of an assembly's
        /// configuration (the configuration's id).
        /// </summary>
        public string GetAssemblyConfigurationType()
        {
            return "AssemblyConfiguration";
        }

    }
}
