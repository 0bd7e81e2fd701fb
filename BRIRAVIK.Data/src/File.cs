/*
 * A stored file held whole as a byte array, with its name and version, and referenced by
 * calibration instructions.
 */
using System;
using System.Collections.Generic;

namespace BRIRAVIK.Data
{
    public class File
    {
        public File()
        {
            CalibrationInstructions = new HashSet<CalibrationInstruction>();
        }

        public string FileName { get; set; }
        public string Version { get; set; }
        public byte[] Blob { get; set; }

        public virtual ICollection<CalibrationInstruction> CalibrationInstructions { get; set; }
    }
}
