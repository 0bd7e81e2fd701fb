using System;
using System.Collections.Generic;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// The rate a machine is expected to produce at (one unit per UnitTime) between StartTime and
    /// EndTime on the given days, with the breaks that interrupt it.
    /// </summary>
    public class RunRateViewModel : ViewModelBase
    {
        private string _name;
        private string _aarShopCode;
        private Machine _machine;
        private TimeSpan _startTime;
        private TimeSpan _endTime;
        private TimeSpan _unitTime;
        private FlaggableDays _days;
        private List<RunRateExceptionViewModel> _exceptions = new List<RunRateExceptionViewModel>();

        public Guid Id { get; set; }

        public string Name { get => _name; set => SetProperty(ref _name, value); }

        public string AarShopCode { get => _aarShopCode; set => SetProperty(ref _aarShopCode, value); }

        public Machine Machine { get => _machine; set => SetProperty(ref _machine, value); }

        public TimeSpan StartTime { get => _startTime; set => SetProperty(ref _startTime, value); }

        public TimeSpan EndTime { get => _endTime; set => SetProperty(ref _endTime, value); }

        public TimeSpan UnitTime { get => _unitTime; set => SetProperty(ref _unitTime, value); }

        public FlaggableDays Days { get => _days; set => SetProperty(ref _days, value); }

        public List<RunRateExceptionViewModel> Exceptions { get => _exceptions; set => SetProperty(ref _exceptions, value); }
    }

    /// <summary>
    /// A break in a run rate: StartTime plus Duration on the given days.
    /// </summary>
    public class RunRateExceptionViewModel : ViewModelBase
    {
        private TimeSpan _startTime;
        private TimeSpan _duration;
        private FlaggableDays _days;
        private string _description;

        public Guid RunRateId { get; set; }

        public TimeSpan StartTime { get => _startTime; set => SetProperty(ref _startTime, value); }

        public TimeSpan Duration { get => _duration; set => SetProperty(ref _duration, value); }

        public FlaggableDays Days { get => _days; set => SetProperty(ref _days, value); }

        public string Description { get => _description; set => SetProperty(ref _description, value); }
    }

    /// <summary>
    /// A machine's goal for a shift; StoredProcedure counts what was made.
    /// </summary>
    public class QuotaViewModel : ViewModelBase
    {
        private string _name;
        private string _storedProcedure;
        private int _goal;

        public string AarShopCode { get; set; }

        public string Name { get => _name; set => SetProperty(ref _name, value); }

        public Machine Machine { get; set; }

        public ShiftSchedulingViewModel Shift { get; set; }

        public string StoredProcedure { get => _storedProcedure; set => SetProperty(ref _storedProcedure, value); }

        public int Goal { get => _goal; set => SetProperty(ref _goal, value); }
    }

    /// <summary>
    /// The time one unit took under a run rate; EndTime is null while it is in production.
    /// </summary>
    public class UnitTimeViewModel
    {
        public RunRateViewModel RunRate { get; set; }

        public Guid? ComponentId { get; set; }

        public DateTimeOffset StartTime { get; set; }

        public DateTimeOffset? EndTime { get; set; }

        public TimeSpan? Duration { get; set; }
    }

    /// <summary>
    /// Days of the week as flags: bit n is System.DayOfWeek n.
    /// </summary>
    [Flags]
    public enum FlaggableDays : short
    {
        None = 0,
        Sunday = 1,
        Monday = 2,
        Tuesday = 4,
        Wednesday = 8,
        Thursday = 16,
        Friday = 32,
        Saturday = 64
    }

    /// <summary>
    /// What a machine's output is counted as, from its application type.
    /// </summary>
    public enum ProductionType
    {
        AssemblyMount,
        AssemblyInspection,
        Inspection,
        Demount,
        Inbound,
        Outbound
    }

    /// <summary>
    /// A shift of the shop on the given days; Shift is its number in the day.
    /// </summary>
    public class ShiftSchedulingViewModel : ViewModelBase
    {
        private string _description;
        private FlaggableDays _dayOfWeek;
        private TimeSpan _startTime;
        private TimeSpan _endTime;
        private int _shift;

        /// <summary>
        /// Null until the shift is saved.
        /// </summary>
        public int? Id { get; set; }

        public string ShopCode { get; set; }

        public FlaggableDays DayOfWeek { get => _dayOfWeek; set => SetProperty(ref _dayOfWeek, value); }

        public TimeSpan StartTime { get => _startTime; set => SetProperty(ref _startTime, value); }

        public TimeSpan EndTime { get => _endTime; set => SetProperty(ref _endTime, value); }

        public int Shift { get => _shift; set => SetProperty(ref _shift, value); }

        public string Description { get => _description; set => SetProperty(ref _description, value); }

        public List<ShiftExceptionsViewModel> Exceptions { get; set; } = new List<ShiftExceptionsViewModel>();
    }

    /// <summary>
    /// A break in a shift: ExceptionStart plus Duration.
    /// </summary>
    public class ShiftExceptionsViewModel : ViewModelBase
    {
        private string _description;
        private TimeSpan _exceptionStart;
        private TimeSpan _duration;

        public int Id { get; set; }

        public int ShiftId { get; set; }

        public TimeSpan ExceptionStart { get => _exceptionStart; set => SetProperty(ref _exceptionStart, value); }

        public TimeSpan Duration { get => _duration; set => SetProperty(ref _duration, value); }

        public string Description { get => _description; set => SetProperty(ref _description, value); }
    }

    /// <summary>
    /// A time a machine stood still, and why.
    /// </summary>
    public class Downtime
    {
        public string AarShopCode { get; set; }

        public short MachineNumber { get; set; }

        public string MachineName { get; set; }

        public DateTime StartTime { get; set; }

        /// <summary>
        /// Null while the machine is still down.
        /// </summary>
        public DateTime? EndTime { get; set; }

        public string Operator { get; set; }

        public string EndedBy { get; set; }

        public DowntimeReason Reason { get; set; }

        public string Comment { get; set; }
    }

    public class DowntimeReason
    {
        public short? Id { get; set; }

        public string Reason { get; set; }
    }

    /// <summary>
    /// A queue that components are put in to wait for work (of one component type, or any).
    /// </summary>
    public class QueueViewModel : ViewModelBase
    {
        private string _name;
        private string _description;
        private string _componentType;

        /// <summary>
        /// Null until the queue is saved.
        /// </summary>
        public Guid? Id { get; set; }

        public string Name { get => _name; set => SetProperty(ref _name, value); }

        public string Description { get => _description; set => SetProperty(ref _description, value); }

        public string ComponentType { get => _componentType; set => SetProperty(ref _componentType, value); }
    }
}
