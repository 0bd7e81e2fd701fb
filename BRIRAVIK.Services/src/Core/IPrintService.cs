using System;
using BRIRAVIK.Data;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Printing reports.
    /// </summary>
    public interface IPrintService
    {
        /// <summary>
        /// Both take the report by name and return a bool.
        /// </summary>
        bool PrintAssemblyReport(string reportName, Guid? assemblyId);
        bool PrintCalibrationReport(string reportName, Calibration calibration);
    }
}
