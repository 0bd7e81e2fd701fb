using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization;
using BRIRAVIK.Data;
using BRIRAVIK.Tools.ConditionEvaluator;
using LORRANIA.Charts;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// An assembly (a wheelset, a truck...): a component whose configuration gives it positions,
    /// each holding a subcomponent.
    /// </summary>
    [ExpressionBuilderIncludeToken]
    public class AssemblyViewModel : ComponentViewModel
    {
        private AssemblyConfiguration _assemblyConfiguration;

        public AssemblyViewModel()
        {
        }

        public AssemblyViewModel(string aarShopCode, short machineNumber, string componentType, AssemblyConfiguration assemblyConfig)
            : base(aarShopCode, machineNumber, componentType, 0)
        {
            AssemblyConfiguration = assemblyConfig;
            HasEdits = false;
        }

        /// <summary>
        /// Setting it lays out one subcomponent for each configured position.
        /// </summary>
        [IgnoreDataMember]
        public AssemblyConfiguration AssemblyConfiguration
        {
            get => _assemblyConfiguration;
            set
            {
                _assemblyConfiguration = value;
                foreach (var position in value?.ComponentConfigurations.OrderBy(c => c.Order) ?? Enumerable.Empty<ComponentConfiguration>())
                {
                    if (SubComponents.GetComponent(position.ComponentType, position.Index) == null)
                        CreateSubcomponentViewModel(AarShopCode, MachineNumber, position.ComponentType, position.Index);
                }
                OnPropertyChanged();
            }
        }

        [ExpressionBuilderIncludeToken]
        public SubComponentCollection SubComponents { get; set; } = new SubComponentCollection();

        /// <summary>
        /// The positions that are pressed on, as the assembly view shows them.
        /// </summary>
        public IEnumerable<MountedComponentViewModel> MountedComponents => SubComponents.OfType<MountedComponentViewModel>();

        public DateTimeOffset? Timestamp { get; set; }

        public Guid? WorkOrderId { get; set; }

        public string WorkOrderDescription { get; set; }

        public int? WorkOrderSequenceNumber { get; set; }

        [ExpressionBuilderIncludeToken]
        public AssociationViewModel Association { get; set; }

        /// <summary>
        /// Adds the subcomponent of a position: an assembly for a type that has subcomponent
        /// types, a mounted component for a mountable type, else a plain component.
        /// </summary>
        public ComponentViewModel CreateSubcomponentViewModel(string aarShopCode, short machineNumber, string componentType, short position)
        {
            var configuration = AssemblyConfiguration?.ComponentConfigurations.FirstOrDefault(c => c.ComponentType == componentType && c.Index == position);
            var type = ServiceLocator.Instance.GetService<IComponentService>()?.GetComponentType(componentType);
            ComponentViewModel component;
            if (type?.SubComponentTypes?.Any() == true)
                component = new AssemblyViewModel(aarShopCode, machineNumber, componentType, null) { ComponentIndex = position, Configuration = configuration };
            else if (type?.IsMountable ?? configuration?.IsMountable ?? false)
                component = new MountedComponentViewModel(aarShopCode, machineNumber, componentType, position, configuration);
            else
                component = new ComponentViewModel(aarShopCode, machineNumber, componentType, position, configuration);
            if (!string.IsNullOrEmpty(configuration?.Name)) component.Name = configuration.Name;
            component.ParentAssembly = this;
            // A position just laid out holds nothing to save (setting its name counted as an edit).
            component.HasEdits = component.HasData = false;
            SubComponents.Add(component);
            return component;
        }

        public override void RefreshBusinessRuleDependancies()
        {
            foreach (var component in SubComponents ?? new SubComponentCollection())
                component.RefreshBusinessRuleDependancies();
            base.RefreshBusinessRuleDependancies();
        }

        public override IConditionContext GetSubComponent(string componentType, int position)
        {
            return SubComponents.GetComponent(componentType, position);
        }
    }

    /// <summary>
    /// The subcomponents of an assembly, found by type and position.
    /// </summary>
    public class SubComponentCollection : ObservableCollection<ComponentViewModel>
    {
        public ComponentViewModel GetComponent(string componentType, int position)
        {
            return this.FirstOrDefault(c => c.ComponentType == componentType && c.ComponentIndex == position);
        }

        public ComponentViewModel this[string componentType, int position] => GetComponent(componentType, position);
    }

    /// <summary>
    /// A subcomponent pressed onto its assembly, with the press record and, once taken off, the
    /// demount record.
    /// </summary>
    public class MountedComponentViewModel : ComponentViewModel
    {
        private MountData _mountData;
        private DemountData _demountData;

        public MountedComponentViewModel()
        {
        }

        public MountedComponentViewModel(string aarShopCode, short machineNumber, string componentType, int componentIndex, ComponentConfiguration configuration)
            : base(aarShopCode, machineNumber, componentType, componentIndex, configuration)
        {
        }

        [ExpressionBuilderIncludeToken]
        public MountData MountData { get => _mountData; set => SetProperty(ref _mountData, value); }

        [ExpressionBuilderIncludeToken]
        public DemountData DemountData { get => _demountData; set => SetProperty(ref _demountData, value); }
    }

    /// <summary>
    /// The record of one pressing of a component onto an assembly.
    /// </summary>
    public class MountData
    {
        public Guid? Id { get; set; }

        public string AarShopCode { get; set; }

        public short MachineNumber { get; set; }

        public string MachineName { get; set; }

        public string Operator { get; set; }

        public short Shift { get; set; }

        public int SequenceNumber { get; set; }

        public DateTimeOffset MountTimestamp { get; set; }

        /// <summary>
        /// The force band the press had to end within.
        /// </summary>
        public decimal AarMinForce { get; set; }

        public decimal AarMaxForce { get; set; }

        public decimal? MountingForce { get; set; }

        public decimal? SpikeStartForce { get; set; }

        [ExpressionBuilderIncludeToken]
        public decimal? PeakForce { get; set; }

        /// <summary>
        /// How far the force rose above where its spike started.
        /// </summary>
        public decimal? SpikeHeight => PeakForce - SpikeStartForce;

        public string LubricationType { get; set; }

        [ExpressionBuilderIncludeToken]
        public MisfitCode? Misfit { get; set; }

        public string MisfitDescription => Misfit == null || Misfit == MisfitCode.None ? null : EnumerationDescription.GetDescription(Misfit.Value);

        public bool? Remount { get; set; }

        /// <summary>
        /// The recorded distance and force points.
        /// </summary>
        public byte[] ChartData { get; set; }

        /// <summary>
        /// ChartData as the points a mounting chart draws.
        /// </summary>
        [IgnoreDataMember]
        public DataPointList ChartPoints => ChartData == null ? null : new DataPointList(ChartData);

        public string[] Reviewers { get; set; }

        public string ReviewedBy => Reviewers == null ? null : string.Join(", ", Reviewers);

        public string Comment { get; set; }
    }

    /// <summary>
    /// The record of taking a component off its assembly; Id stays null until it is saved.
    /// </summary>
    public class DemountData
    {
        public Guid? Id { get; set; }

        public string AarShopCode { get; set; }

        public short MachineNumber { get; set; }

        public string MachineName { get; set; }

        public string Operator { get; set; }

        [ExpressionBuilderIncludeToken]
        public DateTimeOffset? Timestamp { get; set; }

        public short Position { get; set; }

        [ExpressionBuilderIncludeToken]
        public DemountDisposition? Disposition { get; set; }

        /// <summary>
        /// The mount the demount ends.
        /// </summary>
        public Guid? MountId { get; set; }

        public string Comment { get; set; }
    }

    /// <summary>
    /// What becomes of a demounted component; the values are those stored.
    /// </summary>
    public enum DemountDisposition : short
    {
        SCRAP = -1,
        GOOD = 0,
        REWORK = 1
    }

    /// <summary>
    /// Why a press record failed: the checks of misfit detection (the recording settings' Detect*
    /// flags). None is a good press.
    /// </summary>
    public enum MisfitCode : short
    {
        None = 0,
        [Description("Abnormal mount")] AbnormalMount = 1,
        [Description("Force did not build to 75 percent")] BuildForceTo75Percent = 2,
        [Description("Force dropped off after the minimum")] DropoffAfterMinForce = 3,
        [Description("Spike at entry")] EntrySpike = 4,
        [Description("Distance too high")] HighDistance = 5,
        [Description("Distance too low")] LowDistance = 6,
        [Description("Force too high")] HighForce = 7,
        [Description("Force too low")] LowForce = 8,
        [Description("Pressure dip")] PressureDip = 9,
        [Description("Outside the template")] TemplateMisfit = 10,
        [Description("Distance variation")] DistanceVariation = 11,
        [Description("Spike")] Spike = 12,
    }

    /// <summary>
    /// The text of an enumeration value: its Description attribute, or its name.
    /// </summary>
    public static class EnumerationDescription
    {
        public static string GetDescription(Enum value)
        {
            var field = value.GetType().GetField(value.ToString());
            return field?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }

    /// <summary>
    /// An assembly's association (the record of its components and inspections) with the
    /// component registry.
    /// </summary>
    public class AssociationViewModel
    {
        public Guid Id { get; set; }

        /// <summary>
        /// The assembly's id.
        /// </summary>
        public Guid ComponentId { get; set; }

        [ExpressionBuilderIncludeToken]
        public AssociationStatus? Status { get; set; }

        public string Response { get; set; }

        public DateTimeOffset? Timestamp { get; set; }

        public DateTimeOffset StartDate { get; set; }

        public DateTimeOffset? EndDate { get; set; }

        public ObservableCollection<AssociationLineItem> LineItems { get; set; } = new ObservableCollection<AssociationLineItem>();
    }

    /// <summary>
    /// One reported item of an association, with the registry's answer to it.
    /// </summary>
    public abstract class AssociationLineItem
    {
        public Guid ItemId { get; set; }

        public AssociationStatus? Status { get; set; }

        public string Response { get; set; }
    }

    public class ComponentLineItem : AssociationLineItem
    {
        public string ComponentType { get; set; }

        public string Cid { get; set; }

        /// <summary>
        /// The component's association position.
        /// </summary>
        public string Location { get; set; }
    }

    public class InspectionLineItem : AssociationLineItem
    {
        public string InspectionType { get; set; }
    }

    /// <summary>
    /// The registry's name for a component position, by type and index (a negative index counts
    /// from the last one).
    /// </summary>
    public class AssociationPosition
    {
        public string ComponentType { get; set; }

        public int Index { get; set; }

        public string Position { get; set; }
    }
}
