using System;
using System.Collections.Generic;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// The wheelsets of an export in the version 5 format.
    /// </summary>
    public class Lorrania5WheelsetList : List<Lorrania5Wheelset>
    {
    }

    /// <summary>
    /// A wheelset in the version 5 export format: its axle, wheels and bearings, with the values
    /// of their elements as text.
    /// </summary>
    public class Lorrania5Wheelset
    {
        /// <summary>
        /// Axle, Wheel and Bearing each hold a WheelsetID of the same Guid type, which links them
        /// to a wheelset by this value.
        /// </summary>
        public Guid ID { get; set; }
        public string ComponentID { get; set; }
        public string WIPID { get; set; }
        public string AARShopCode { get; set; }
        public short Type { get; set; }
        public short Disposition { get; set; }
        public string Customer { get; set; }
        public string CustomerID { get; set; }
        public string CustSeq { get; set; }
        public string Comment { get; set; }
        public string Operator { get; set; }
        public string BMOperator { get; set; }
        public string ReviewedBy { get; set; }
        public string FacilityCode { get; set; }
        /// <summary>
        /// Not nullable, so an unset machine number reads as 0, while SequenceNumber and Shift
        /// below can be null.
        /// </summary>
        public short MachineNo { get; set; }
        public short? SequenceNumber { get; set; }
        public short? Shift { get; set; }
        public string AxleConfiguration { get; set; }
        /// <summary>
        /// Text like the component values, so an empty or non-numeric temperature passes through
        /// unparsed.
        /// </summary>
        public string AxleTemperature { get; set; }
        /// <summary>
        /// Typed timestamps here, while the components keep theirs as strings; null when not set.
        /// </summary>
        public DateTimeOffset? AssemblyTimestamp { get; set; }
        public DateTimeOffset? MountTimestamp { get; set; }
        /// <summary>
        /// No initializer: Axle, Wheel and Bearing stay null until assigned, so readers must check
        /// for null as well as for empty arrays.
        /// </summary>
        public Axle Axle { get; set; }
        public Wheel[] Wheel { get; set; }
        public Bearing[] Bearing { get; set; }
    }

    public class Axle
    {
        public Guid ID { get; set; }
        public Guid WheelsetID { get; set; }
        /// <summary>
        /// Unlike WheelsetID, this may be null.
        /// </summary>
        public Guid? OriginalWheelsetID { get; set; }
        public string ComponentID { get; set; }
        public string WIPID { get; set; }
        public string AARShopCode { get; set; }
        public string Operator { get; set; }
        public short MachineNo { get; set; }
        public string Comment { get; set; }
        public string ScrapCode { get; set; }
        public string FacilityCode { get; set; }
        /// <summary>
        /// A string, not a date, so its format is whatever the export wrote; parsing is left to the
        /// reader.
        /// </summary>
        public string ManufacturedTimestamp { get; set; }
        public string SerialNumber { get; set; }
        public string Class { get; set; }
        public string AARType { get; set; }
        public string ConditionCode { get; set; }
        public string DefectFree { get; set; }
        public string ExtendedCode { get; set; }
        public string IntExtendedCode { get; set; }
        public string HeatGrade { get; set; }
        public string JournalDiameter { get; set; }
        public string JournalLength { get; set; }
        public string PlatingCode { get; set; }
        public string Premium { get; set; }
    }

    public class Wheel
    {
        public Guid ID { get; set; }
        public Guid WheelsetID { get; set; }
        public short WheelNo { get; set; }
        public string ComponentID { get; set; }
        public string AARMinForce { get; set; }
        public string AARMaxForce { get; set; }
        public string MaxPressure { get; set; }
        public string Misfit { get; set; }
        public string Remount { get; set; }
        public string MountTimestamp { get; set; }
        public string Temperature { get; set; }
        public string FacilityCode { get; set; }
        public string ManufacturedTimestamp { get; set; }
        public string SerialNumber { get; set; }
        public string Condition { get; set; }
        public string DesignCode { get; set; }
        public string FlangeThickness { get; set; }
        public string HeatClass { get; set; }
        public string HeatNumber { get; set; }
        public string ManufacturerCode { get; set; }
        public string NominalDiameter { get; set; }
        public string PlateType { get; set; }
        public string RimThickness { get; set; }
        public string RimType { get; set; }
        public string RoughBore { get; set; }
        public string StampedMonth { get; set; }
        public string StampedYear { get; set; }
        public string TapeSize { get; set; }
    }

    public class Bearing
    {
        public Guid ID { get; set; }
        public Guid WheelsetID { get; set; }
        public short ItemNo { get; set; }
        public string ComponentID { get; set; }
        public string AARShopCode { get; set; }
        public string Comment { get; set; }
        public string MountTimestamp { get; set; }
        public string PeakMountingForce { get; set; }
        public string FacilityCode { get; set; }
        public string ManufacturedTimestamp { get; set; }
        public string Length { get; set; }
        public string Premium { get; set; }
        public string Class { get; set; }
        public string Condition { get; set; }
        public string BackingRingType { get; set; }
        public string BatchNumber { get; set; }
        /// <summary>
        /// Exactly three bolt torques fit here, each as its own text property rather than a list.
        /// </summary>
        public string Bolt1Torque { get; set; }
        public string Bolt2Torque { get; set; }
        public string Bolt3Torque { get; set; }
        public string CageType { get; set; }
        public string Certificate { get; set; }
        public string CupMonth { get; set; }
        public string CupSerialNumber { get; set; }
        public string CupYear { get; set; }
        public string Diameter { get; set; }
        public string GreaseType { get; set; }
        public string Lateral { get; set; }
        public string SealType { get; set; }
        public string Specification { get; set; }
    }
}
