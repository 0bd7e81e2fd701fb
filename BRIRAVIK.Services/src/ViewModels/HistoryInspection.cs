using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Data;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A past inspection as the history lists show it, its element values in display form.
    /// </summary>
    [ExpressionBuilderIncludeToken]
    public abstract class HistoryInspection
    {
        public Guid Id { get; set; }

        public string ComponentType { get; set; }

        [ExpressionBuilderIncludeToken]
        public string InspectionName { get; set; }

        public Guid? InspectionDefinitionId { get; set; }

        public string AarShopCode { get; set; }

        public short MachineNumber { get; set; }

        public string MachineName { get; set; }

        public string Operator { get; set; }

        [ExpressionBuilderIncludeToken]
        public DateTimeOffset Timestamp { get; set; }

        public short? Shift { get; set; }

        public List<DisplayOnlyElement> Elements { get; set; } = new List<DisplayOnlyElement>();

        /// <summary>
        /// The elements (ElementID, Value, GroupBy, OrderBy) in the form they are shown.
        /// </summary>
        protected static List<DisplayOnlyElement> Display(IEnumerable<dynamic> elements, IElementDescriptionService service)
        {
            return (elements ?? Enumerable.Empty<dynamic>())
                .Select(e => service?.GetDisplayOnlyElement((string)e.ElementID, (string)e.Value, (string)e.GroupBy, (short?)e.OrderBy))
                .ToList();
        }

        protected static IElementDescriptionService ElementService => ServiceLocator.Instance.GetService<IElementDescriptionService>();
    }

    public class ComponentInspectionHistory : HistoryInspection
    {
        public ComponentInspectionHistory()
        {
        }

        /// <summary>
        /// From a query row with Id, ComponentType, InspectionName, InspectionDefinitionId,
        /// MachineName, AarShopCode, MachineNumber, Operator, Timestamp, Shift and Elements.
        /// </summary>
        public ComponentInspectionHistory(dynamic row, IElementDescriptionService service)
        {
            Id = row.Id;
            ComponentType = row.ComponentType;
            InspectionName = row.InspectionName;
            InspectionDefinitionId = row.InspectionDefinitionId;
            MachineName = row.MachineName;
            AarShopCode = row.AarShopCode;
            MachineNumber = row.MachineNumber;
            Operator = row.Operator;
            Timestamp = row.Timestamp;
            Shift = row.Shift;
            Elements = Display((IEnumerable<dynamic>)row.Elements, service);
        }

        /// <summary>
        /// From a stored inspection with its definition, machine, component and elements loaded.
        /// </summary>
        public ComponentInspectionHistory(ComponentInspection inspection) : this(new
        {
            Id = inspection.ID,
            ComponentType = inspection.Component?.ComponentTypeName,
            InspectionName = inspection.ComponentInspectionDefinition?.Name,
            InspectionDefinitionId = inspection.ComponentInspectionDefinitionId,
            MachineName = inspection.Machine?.MachineName,
            AarShopCode = inspection.AARShopCode,
            inspection.MachineNumber,
            Operator = inspection.UserName,
            inspection.Timestamp,
            inspection.Shift,
            Elements = inspection.ComponentInspectionElements.Select(e => new { e.ElementID, e.Value, GroupBy = e.ElementDescription?.GroupBy, OrderBy = e.ElementDescription?.OrderBy })
        }, ElementService)
        {
        }
    }

    /// <summary>
    /// A component inspection made as part of an assembly inspection.
    /// </summary>
    public class SubcomponentInspectionHistory : HistoryInspection
    {
        public short ComponentPosition { get; set; }
    }

    public class AssemblyInspectionHistory : HistoryInspection
    {
        public AssemblyInspectionHistory()
        {
        }

        /// <summary>
        /// From a query row with MachineName, AarShopCode, MachineNumber, Operator,
        /// InspectionName, InspectionDefinitionId, Timestamp, Shift and SubInspections (each with
        /// ComponentType, ComponentPosition, InspectionName, InspectionDefinitionId, Id and
        /// Elements); the parts take the assembly inspection's machine, operator, shift and time.
        /// </summary>
        public AssemblyInspectionHistory(dynamic row, IElementDescriptionService service)
        {
            ComponentType = "ASSEMBLY";
            MachineName = row.MachineName;
            AarShopCode = row.AarShopCode;
            MachineNumber = row.MachineNumber;
            Operator = row.Operator;
            InspectionName = row.InspectionName;
            InspectionDefinitionId = row.InspectionDefinitionId;
            Timestamp = row.Timestamp;
            Shift = row.Shift;
            SubComponentInspections = ((IEnumerable<dynamic>)row.SubInspections).Select(s => new SubcomponentInspectionHistory
            {
                Id = s.Id,
                ComponentType = s.ComponentType,
                ComponentPosition = s.ComponentPosition,
                InspectionName = s.InspectionName,
                InspectionDefinitionId = s.InspectionDefinitionId,
                MachineName = MachineName,
                Operator = Operator,
                Shift = Shift,
                Timestamp = Timestamp,
                Elements = Display((IEnumerable<dynamic>)s.Elements, service)
            }).ToList();
        }

        /// <summary>
        /// From a stored assembly inspection with its sub-inspections loaded.
        /// </summary>
        public AssemblyInspectionHistory(AssemblyInspection inspection) : this(new
        {
            MachineName = inspection.Machine?.MachineName,
            AarShopCode = inspection.AARShopCode,
            inspection.MachineNumber,
            Operator = inspection.UserName,
            InspectionName = inspection.AssemblyInspectionDefinition?.Name,
            InspectionDefinitionId = inspection.AssemblyInspectionDefinitionId,
            inspection.Timestamp,
            inspection.Shift,
            SubInspections = inspection.AssemblyInspectionSubInspections.Select(s => new
            {
                ComponentType = s.ComponentTypeName,
                ComponentPosition = s.Position,
                InspectionName = s.ComponentInspection?.ComponentInspectionDefinition?.Name,
                InspectionDefinitionId = s.ComponentInspection?.ComponentInspectionDefinitionId,
                Id = s.ComponentInspectionId,
                Elements = s.ComponentInspection?.ComponentInspectionElements.Select(e => new { e.ElementID, e.Value, GroupBy = e.ElementDescription?.GroupBy, OrderBy = e.ElementDescription?.OrderBy })
            })
        }, ElementService)
        {
            Id = inspection.Id;
        }

        public List<SubcomponentInspectionHistory> SubComponentInspections { get; set; } = new List<SubcomponentInspectionHistory>();
    }

    /// <summary>
    /// An event in a component's life: mounted, demounted, inspected, shipped...
    /// </summary>
    [ExpressionBuilderIncludeToken]
    public class ComponentHistoryItem
    {
        public DateTimeOffset Timestamp { get; set; }

        [ExpressionBuilderIncludeToken]
        public string TransactionType { get; set; }

        public Guid TransactionId { get; set; }

        [ExpressionBuilderIncludeToken]
        public string Name { get; set; }

        public string Station { get; set; }

        public string Username { get; set; }

        /// <summary>
        /// The assembly involved, and its type.
        /// </summary>
        public Guid? ParentId { get; set; }

        public string ParentType { get; set; }

        /// <summary>
        /// The component involved, and its type.
        /// </summary>
        public Guid? ChildId { get; set; }

        public string ChildType { get; set; }
    }

    /// <summary>
    /// A mount of a component on an assembly, with its demount once taken off.
    /// </summary>
    public class MountHistoryItem
    {
        public Guid Id { get; set; }

        public Guid AssemblyId { get; set; }

        public string ComponentTypeName { get; set; }

        public short ComponentIndex { get; set; }

        public string ComponentName { get; set; }

        public string SerialNumber { get; set; }

        public DateTimeOffset MountTimestamp { get; set; }

        public string DemountMachine { get; set; }

        public string DemountOperator { get; set; }

        public DateTimeOffset? DemountDate { get; set; }

        public string DemountComment { get; set; }
    }

    /// <summary>
    /// When an assembly was touched.
    /// </summary>
    public class HistoryItem
    {
        public Guid AssemblyId { get; set; }

        /// <summary>
        /// Null for an assembly stored without a timestamp.
        /// </summary>
        public DateTimeOffset? Timestamp { get; set; }
    }

    public class RecentAssemblyItem
    {
        public Guid AssemblyId { get; set; }

        public DateTimeOffset LastModified { get; set; }

        /// <summary>
        /// The name of the assembly's configuration.
        /// </summary>
        public string ConfigurationType { get; set; }
    }

    /// <summary>
    /// A line of the demount log of a machine.
    /// </summary>
    public class DemountLogItem
    {
        public Guid AssemblyId { get; set; }

        public Guid ComponentId { get; set; }

        public Guid MountId { get; set; }

        public string ComponentType { get; set; }

        public string SerialNumber { get; set; }

        public DateTimeOffset DemountTime { get; set; }

        public BRIRAVIK.Data.DemountDisposition? Disposition { get; set; }

        public string Operator { get; set; }

        public string Comment { get; set; }
    }

    /// <summary>
    /// A line of the press log of a machine; Status is the misfit text.
    /// </summary>
    public class PressLogItem
    {
        public Guid AssemblyId { get; set; }

        public Guid ComponentId { get; set; }

        public Guid MountId { get; set; }

        public string ComponentType { get; set; }

        public string SerialNumber { get; set; }

        public DateTimeOffset MountTime { get; set; }

        public string Operator { get; set; }

        public string Status { get; set; }
    }

    /// <summary>
    /// A pressed wheelset for the boring-mill trend: the press's force band and each wheel's peak.
    /// </summary>
    public class BoringMillTrendPoint
    {
        public Guid WheelsetId { get; set; }

        public Guid? Wheel1Id { get; set; }

        public Guid? Wheel2Id { get; set; }

        public DateTimeOffset MountTime { get; set; }

        public decimal? MinForce { get; set; }

        public decimal? MaxForce { get; set; }

        public decimal? Wheel1PeakForce { get; set; }

        public decimal? Wheel2PeakForce { get; set; }
    }
}
