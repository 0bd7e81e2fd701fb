using System;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// What a takt time station counts: mounts, demounts, or the inspections of one definition.
    /// </summary>
    public enum StationType
    {
        Mount,
        Demount,
        AssemblyInspection,
        ComponentInspection
    }

    /// <summary>
    /// A machine, or one inspection option of an inspection machine, whose takt time a widget
    /// charts. Saved with the widget; a station is the same one when its machine number and
    /// inspection id match.
    /// </summary>
    public class TaktTimeStation
    {
        public short MachineNumber { get; set; }

        public string AarShopCode { get; set; }

        public string MachineName { get; set; }

        public StationType StationType { get; set; }

        public Guid InspectionId { get; set; }
    }
}
