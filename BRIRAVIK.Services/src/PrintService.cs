using System;
using System.Diagnostics;
using RENBEVIA.Reports;
using BRIRAVIK.Data;

namespace BRIRAVIK.Services
{
    public class PrintService : IPrintService
    {
        /// <summary>
        /// Print the assembly report.
        /// </summary>
        /// <param name="reportName">The report name.</param>
        /// <param name="assemblyId">The assembly id.</param>
        public bool PrintAssemblyReport( string reportName, Guid? assemblyId)
        {
            try
            {
                // Set the connection string for the reports
                RENBEVIA.Reports.ReportFactory.ConnectionString = BRIRAVIK.Data.Database.sqlConnectionString;
                
                // Set the Parameters
                RENBEVIA.Reports.ReportFactory.Parameters["ID"] = assemblyId;

                Stopwatch stopWatch = Stopwatch.StartNew();

                RENBEVIA.Reports.ReportFactory.PrintReport(reportName);

                // The time is read before Stop, so it covers only the PrintReport call.
                ALRATRA.Logging.Logger.LogDebug(
                        string.Format("Calling ReportFactory.PrintReport took {0} ms", stopWatch.ElapsedMilliseconds));

                stopWatch.Stop();
                return true;
            }
            catch (Exception ex)
            {
                // Every failure is logged and reported as false, so callers never see the
                // exception.
                ALRATRA.Logging.Logger.LogException(ex);
                return false;
            }
        }

        /// <summary>
        /// Prints the calibration report. Not supported.
        /// </summary>
        /// <param name="reportName"></param>
        /// <param name="calibration"></param>
        /// <returns></returns>
        /// <exception cref="NotSupportedException"></exception>
        public bool PrintCalibrationReport(string reportName, Calibration calibration)
        {
            throw new NotSupportedException();
        }
    }
}
