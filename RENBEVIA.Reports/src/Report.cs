/*
 * Holds a report's record from the Reports table, the engine kinds it may use, and the contract
 * that viewer controls implement. A Report keeps its definition bytes and a list of child
 * sub-reports, which point back to their parent by name. Save writes the report through
 * ReportFactory.ConnectionString and then saves each child in turn.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using ALRATRA.Logging;
using Microsoft.Reporting.WinForms;

namespace RENBEVIA.Reports
{
	/// <summary>
	/// Interface to uniformize different report controls
	/// </summary>
	public interface IReportViewerControl
	{
		void QuietPrint();

		void QuietPrint2();

		void Print();

		Report Report { get; set; }

		MemoryStream ExportToPDF();
	}

	/// <summary>
	/// The possible Report Engines
	/// </summary>
	public enum ReportEngines
	{
		RDL,
		Crystal,
		XtraReports,
		Unknown
	}


	/// <summary>
	/// The underlying data for a report
	/// </summary>
	public class Report
	{
		#region Public Properties

		public string Name { get; set; }
		public string Description { get; set; }
		public string Category { get; set; }
		public ReportEngines Engine { get; set; }
		public Version Version { get; set; }
		public byte[] Data { get; set; }
		#endregion Public Properties

		/// <summary>
		/// An empty ParentReport counts as top-level, the same as null.
		/// </summary>
		public bool IsSubreport 
		{
			get { return !string.IsNullOrEmpty(ParentReport); }
		}

		public string ParentReport
		{
			get;
			set;
		}

		public List<Report> SubReports { get; set; }

		public Report()
		{
			// Starts empty so Save can loop over the list without a null check.
			this.SubReports = new List<Report>();
		}
		
		#region Public Methods

		public bool Save()
		{
			using (SqlConnection conn = new SqlConnection(ReportFactory.ConnectionString))
			{
				try
				{
					try
					{
						conn.Open();
					}
					catch
					{
						// A connection that fails to open returns false without logging.
						return false;
					}
					// Name acts as the key: the update runs first, and the insert runs only when
					// no row matched. ParentReport is set only on insert.
					SqlCommand updateCommand = new SqlCommand(@"UPDATE Reports SET Description = @Description, Category = @Category, Engine = @Engine, Version = @Version, Data = @Data WHERE Name = @Name 
IF @@ROWCOUNT = 0
    INSERT INTO Reports (Name, Description, Category, Engine, Version, Data, ParentReport )
    VALUES( @Name, @Description, @Category, @Engine, @Version, @Data, @ParentReport )", conn);
					updateCommand.Parameters.AddWithValue("@Name", Name);
					updateCommand.Parameters.AddWithValue("@Description", Description ?? (object) DBNull.Value);
					// A null Category is stored as an empty string, while a null Description is
					// stored as NULL.
					updateCommand.Parameters.AddWithValue("@Category", Category??(object)string.Empty);
					updateCommand.Parameters.AddWithValue("@Engine", Engine.ToString());
					updateCommand.Parameters.AddWithValue("@Version ", Version.ToString());
					updateCommand.Parameters.AddWithValue("@ParentReport ", ParentReport ?? (object)DBNull.Value);
					updateCommand.Parameters.AddWithValue("@Data", Data);
					updateCommand.ExecuteNonQuery();

					// Each child opens its own connection. Its result is ignored, so this call
					// still returns true when a child fails.
					foreach (Report subReport in SubReports)
					{
						subReport.Save();
					}

					return true;
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
					return false;
				}
				
			}
		}		
		#endregion Public Methods
	}
}
