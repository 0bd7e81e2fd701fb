/*
 * Stores a calibration of one device on a shop machine, with an optional Timestamp, the operator
 * and the units. The coefficients are kept as a raw byte array whose layout is not defined here.
 */
using System;
namespace BRIRAVIK.Data
{
    public class Calibration
    {
        public System.Guid Id { get; set; }
        public string AARShopCode { get; set; }
        public short MachineNumber { get; set; }
        public string DeviceName { get; set; }
        public Nullable<System.DateTimeOffset> Timestamp { get; set; }
        public string Operator { get; set; }
        public byte[] Coefficients { get; set; }
        public string Units { get; set; }

        public virtual Machine Machine { get; set; }
        public virtual Shop Shop { get; set; }
    }
}
