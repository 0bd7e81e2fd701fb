using System;
using System.CodeDom;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// How an assembly type is built: its component positions with their settings, and the shops
    /// and machines that use it.
    /// </summary>
    public class AssemblyConfiguration
    {
        public Guid Id { get; set; }

        public string Name { get; set; }

        public bool Enabled { get; set; }

        public string ComponentType { get; set; }

        /// <summary>
        /// The shop codes the configuration is offered to; empty for every shop.
        /// </summary>
        public List<string> Shops { get; set; } = new List<string>();

        public ComponentConfigurationSettingList Settings { get; set; } = new ComponentConfigurationSettingList();

        public List<Machine> Machines { get; set; } = new List<Machine>();

        public ObservableCollection<ComponentConfiguration> ComponentConfigurations { get; set; } = new ObservableCollection<ComponentConfiguration>();
    }

    public class AssemblyConfigurationName
    {
        /// <summary>
        /// Null until the configuration is saved.
        /// </summary>
        public Guid? Id { get; set; }

        public string Name { get; set; }

        public bool Enabled { get; set; }

        public string ComponentType { get; set; }
    }

    /// <summary>
    /// A component type and position that a configuration must hold.
    /// </summary>
    public class ComponentConfigurationKey
    {
        public string ComponentType { get; set; }

        public short Position { get; set; }
    }

    /// <summary>
    /// One position of an assembly configuration.
    /// </summary>
    public class ComponentConfiguration
    {
        private ComponentConfigurationSettingList _recordingSettings = new ComponentConfigurationSettingList();

        /// <summary>
        /// The recording settings every mounted position has, with the values a new one starts
        /// from; the press recorder and misfit detection read them.
        /// </summary>
        private static readonly Dictionary<string, string> RecordingDefaults = new Dictionary<string, string>
        {
            { "ShowTemplate", bool.FalseString }, { "TemplateType", "None" }, { "TemplateSettings", "30" },
            { "DetectAbnormalMounts", bool.FalseString }, { "DetectBuildForceTo75Percent", bool.FalseString },
            { "DetectDropoffAfterMinForce", bool.FalseString }, { "DetectEntrySpike", bool.FalseString },
            { "DetectHighDistance", bool.FalseString }, { "HighDistanceValue", "0" },
            { "DetectLowDistance", bool.FalseString }, { "LowDistanceValue", "0" },
            { "DetectHighLowForce", bool.FalseString }, { "DetectPressureDip", bool.FalseString },
            { "PressureDipExclusionStart", "0" }, { "PressureDipExclusionEnd", "0" },
            { "DetectTemplateMisfit", bool.FalseString }, { "DetectDistanceVariation", bool.FalseString },
            { "DistanceVariationAmount", "0" }, { "DetectSpike", bool.FalseString },
            { "MinimumSpikeForce", "0" }, { "MaximumSpikeForce", "0" },
        };

        public string Name { get; set; }

        public string ComponentType { get; set; }

        public short Index { get; set; }

        public int Order { get; set; }

        public bool IsMountable { get; set; }

        public bool HasChart { get; set; }

        /// <summary>
        /// The picture of the component type (an ImageSource).
        /// </summary>
        public object Image { get; set; }

        public ObservableCollection<ComponentMachineConfigurationSetting> Machines { get; set; } = new ObservableCollection<ComponentMachineConfigurationSetting>();

        /// <summary>
        /// Element values a component in this position starts with.
        /// </summary>
        public ObservableCollection<ElementViewModel> DefaultValues { get; set; } = new ObservableCollection<ElementViewModel>();

        public ComponentConfigurationSettingList LayoutSettings { get; set; } = new ComponentConfigurationSettingList();

        public ComponentConfigurationSettingList GeneralSettings { get; set; } = new ComponentConfigurationSettingList();

        /// <summary>
        /// Always holds the known recording keys: missing ones are added with their defaults.
        /// </summary>
        public ComponentConfigurationSettingList RecordingSettings
        {
            get => _recordingSettings;
            set
            {
                _recordingSettings = value;
                if (value == null) return;
                foreach (var setting in RecordingDefaults.Where(d => !value.ContainsKey(d.Key)))
                    value.Add(new ComponentConfigurationSetting(setting.Key, setting.Value));
            }
        }

        public ComponentConfiguration()
        {
            RecordingSettings = _recordingSettings;
        }
    }

    /// <summary>
    /// A named setting; its type, read from the value, chooses the editor.
    /// </summary>
    public class ComponentConfigurationSetting : ViewModelBase
    {
        private string _value;

        public string Name { get; set; }

        public string Value
        {
            get => _value;
            set
            {
                if (SetProperty(ref _value, value)) OnPropertyChanged(nameof(DataType));
            }
        }

        public Type DataType =>
            bool.TryParse(Value, out _) ? typeof(bool)
            : double.TryParse(Value, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? typeof(double)
            : typeof(string);

        /// <summary>
        /// The values an enumerated setting takes (the template types), else null.
        /// </summary>
        public IEnumerable<string> ValidValues => Name == "TemplateType" ? new[] { "None", "AarWheelTemplate", "En13260Template" } : null;

        public ComponentConfigurationSetting(string name) : this(name, null)
        {
        }

        public ComponentConfigurationSetting(string name, string value)
        {
            Name = name;
            _value = value;
        }
    }

    /// <summary>
    /// Settings read and written by name; a missing name reads as null and is added on write.
    /// </summary>
    public class ComponentConfigurationSettingList : ObservableCollection<ComponentConfigurationSetting>
    {
        public string this[string name]
        {
            get => this.FirstOrDefault(s => s.Name == name)?.Value;
            set
            {
                var setting = this.FirstOrDefault(s => s.Name == name);
                if (setting == null) Add(new ComponentConfigurationSetting(name, value));
                else setting.Value = value;
            }
        }

        public bool ContainsKey(string name)
        {
            return this.Any(s => s.Name == name);
        }
    }

    /// <summary>
    /// The settings and output values of one machine for a configured position.
    /// </summary>
    public class ComponentMachineConfigurationSetting
    {
        public string ShopCode { get; set; }

        public string ShopName { get; set; }

        public short MachineNumber { get; set; }

        public string MachineName { get; set; }

        public ComponentConfigurationSettingList Settings { get; set; } = new ComponentConfigurationSettingList();

        public ComponentOutputSettingList Outputs { get; set; } = new ComponentOutputSettingList();

        public ComponentMachineConfigurationSetting(string shopCode, string shopName, short machineNumber, string machineName)
        {
            ShopCode = shopCode;
            ShopName = shopName;
            MachineNumber = machineNumber;
            MachineName = machineName;
        }
    }

    /// <summary>
    /// A data-acquisition output of a machine and the value written to it.
    /// </summary>
    public class ComponentOutputSetting : ViewModelBase
    {
        private string _value;

        public Guid Id { get; set; }

        public string Value { get => _value; set => SetProperty(ref _value, value); }

        public string Name { get; set; }

        public ComponentOutputSetting(Guid id, string value, string name)
        {
            Id = id;
            _value = value;
            Name = name;
        }
    }

    /// <summary>
    /// Outputs read and written by id.
    /// </summary>
    public class ComponentOutputSettingList : ObservableCollection<ComponentOutputSetting>
    {
        public string this[Guid id]
        {
            get => this.FirstOrDefault(o => o.Id == id)?.Value;
            set
            {
                var output = this.FirstOrDefault(o => o.Id == id);
                if (output == null) Add(new ComponentOutputSetting(id, value, null));
                else output.Value = value;
            }
        }

        public bool ContainsKey(Guid id)
        {
            return this.Any(o => o.Id == id);
        }
    }

    /// <summary>
    /// A position of an assembly type, as the assembly builder lists them.
    /// </summary>
    public class SubcomponentPosition
    {
        public string Name { get; set; }

        public string ComponentTypeName { get; set; }

        public string ComponentDescription { get; set; }

        public short ComponentPosition { get; set; }

        public bool IsMountable { get; set; }

        public bool HasSubcomponents { get; set; }
    }

    public class SubcomponentType
    {
        public string ComponentTypeName { get; set; }

        public string Description { get; set; }

        public bool IsMountable { get; set; }
    }

    /// <summary>
    /// Writes an assembly configuration as its name and id, and reads it back from the
    /// configuration service, so exports and saved dashboards don't carry whole configurations.
    /// </summary>
    public class AssemblyConfigurationSurrogate : IDataContractSurrogate
    {
        public Type GetDataContractType(Type type)
        {
            return typeof(AssemblyConfiguration).IsAssignableFrom(type) ? typeof(AssemblyConfigurationName) : type;
        }

        public object GetObjectToSerialize(object obj, Type targetType)
        {
            return obj is AssemblyConfiguration c
                ? new AssemblyConfigurationName { Id = c.Id, Name = c.Name, Enabled = c.Enabled, ComponentType = c.ComponentType }
                : obj;
        }

        public object GetDeserializedObject(object obj, Type targetType)
        {
            return obj is AssemblyConfigurationName n && typeof(AssemblyConfiguration).IsAssignableFrom(targetType)
                ? ServiceLocator.Instance.GetService<IAssemblyConfigurationService>()?.Find(n.Id.GetValueOrDefault())
                : obj;
        }

        public Type GetReferencedTypeOnImport(string typeName, string typeNamespace, object customData)
        {
            return null;
        }

        public object GetCustomDataToExport(MemberInfo memberInfo, Type dataContractType)
        {
            return null;
        }

        public object GetCustomDataToExport(Type clrType, Type dataContractType)
        {
            return null;
        }

        public void GetKnownCustomDataTypes(Collection<Type> customDataTypes)
        {
        }

        public CodeTypeDeclaration ProcessImportedType(CodeTypeDeclaration typeDeclaration, CodeCompileUnit compileUnit)
        {
            return typeDeclaration;
        }
    }
}
