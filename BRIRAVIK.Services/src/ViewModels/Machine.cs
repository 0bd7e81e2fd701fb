using System;
using System.IO;

namespace BRIRAVIK.Services.ViewModels
{
    /// <summary>
    /// A machine (press, boring mill, inspection station...) of a shop.
    /// </summary>
    [ExpressionBuilderIncludeToken]
    public class Machine : ViewModelBase
    {
        private string _machineName;
        private string _applicationType;

        public Machine()
        {
        }

        public Machine(string shopCode, string shopName, short machineNumber, string machineName, string applicationType)
        {
            ShopCode = shopCode;
            ShopName = shopName;
            MachineNumber = machineNumber;
            _machineName = machineName;
            _applicationType = applicationType;
        }

        public string ShopCode { get; set; }

        public string ShopName { get; set; }

        /// <summary>
        /// -1 for a machine not saved yet.
        /// </summary>
        [ExpressionBuilderIncludeToken]
        public short MachineNumber { get; set; }

        [ExpressionBuilderIncludeToken]
        public string MachineName { get => _machineName; set => SetProperty(ref _machineName, value); }

        /// <summary>
        /// The program the machine runs (Shop Metrix, a press recorder...).
        /// </summary>
        public string ApplicationType { get => _applicationType; set => SetProperty(ref _applicationType, value); }

        /// <summary>
        /// The inspection definition whose inspections count as the machine's production; null
        /// counts every inspection.
        /// </summary>
        public Guid? InspectionId { get; set; }
    }

    /// <summary>
    /// A calibration of a press transducer.
    /// </summary>
    public class Calibration
    {
        public Guid Id { get; set; }

        public string AARShopCode { get; set; }

        public short MachineNumber { get; set; }

        public string DeviceName { get; set; }

        public DateTimeOffset? Timestamp { get; set; }

        public string Operator { get; set; }

        public byte[] Coefficients { get; set; }

        public string Units { get; set; }
    }

    /// <summary>
    /// How to calibrate a kind of transducer: a view and an attached document.
    /// </summary>
    public class CalibrationInstruction
    {
        public string Name { get; set; }

        public short TransducerType { get; set; }

        /// <summary>
        /// The XAML of the instruction's view.
        /// </summary>
        public string CustomView { get; set; }

        public MemoryStream Attachment { get; set; }
    }
}
