using System.Collections.Generic;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Calibrations of a machine's inputs and outputs, and their instructions.
    /// </summary>
    public interface ICalibrationService
    {
        BRIRAVIK.Services.ViewModels.Calibration GetLastCalibration(string tagName, string shopCode, short machineNumber);
        IEnumerable<BRIRAVIK.Services.ViewModels.Calibration> GetCalibrations(string tagName, string shopCode, short machineNumber);
        /// <summary>
        /// Returns nothing, so a failed save can surface only as an exception.
        /// </summary>
        void SaveNewCalibration(BRIRAVIK.Services.ViewModels.Calibration calibration);
        /// <summary>
        /// The overload with transducerType matches the parameter GetCustomInstruction takes to
        /// find one instruction by name.
        /// </summary>
        IEnumerable<string> GetCalibrationInstructionNames(short transducerType);
        IEnumerable<string> GetCalibrationInstructionNames();
        BRIRAVIK.Services.ViewModels.CalibrationInstruction GetCustomInstruction(string name, short transducerType);
    }
}
