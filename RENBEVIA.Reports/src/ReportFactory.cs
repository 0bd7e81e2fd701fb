using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using ALRATRA.Logging;
using System.Linq;
using System.IO;
using System.Collections;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Reporting.WinForms;
using System.Windows.Forms;
using RENBEVIA.ReportPrinting.RDL;
using System.Text;

namespace RENBEVIA.Reports
{
	/// <summary>
	/// Factory Object for retrieving Reports from the Control Center
	/// 
	/// To add a report to control center specify EmbeddedResource a File
	/// For CrystalReports, Use the RPT file
	/// For RDL Files, use a valid RDL file. If the RDL file depends on an RDLC file use the RDLC file instead.
	/// </summary>
	public static class ReportFactory
	{
		#region Static Fields

		public static string ConnectionString;

		private static Dictionary<string, object> _parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

		public static Dictionary<string, object> Parameters
		{
			get
			{
				return ReportFactory._parameters;
			}
			set
			{
				ReportFactory._parameters = value;
			}
		}

		#endregion Static Fields

		#region Public Methods

		/// <summary>
		/// Displays the report on the preview pane
		/// </summary>
		/// <param name="reportName">The name of the report to run</param>
		public static IReportViewerControl DisplayReport(string reportName)
		{
			// Both "\\" and "/" split the path, and empty pieces are dropped, so "A//B/R" gives
			// name "R" and category "A\\B\\". The last piece is always the name, and the rest
			// become a category with a trailing backslash. A name made only of slashes leaves no
			// parts, so Last() throws.
			var parts = reportName.Split(new string[] { "\\","/" },StringSplitOptions.RemoveEmptyEntries);
			var name = parts.Last();
			var category = "";
			if(parts.Length >= 2)
			{

				for (int i=0; i<parts.Length-1; i++)
				{
					category += parts[i] + "\\";
				}
			}
			else
			{
				category = "";
			}


			// The trailing backslash added above is trimmed off again by the overload, so "A\\B\\"
			// is looked up as "A\\B".
			return DisplayReport(name,category);
		}

		/// <summary>
		/// Displays the report on the preview pane
		/// </summary>
		/// <param name="name">The name of the report to run</param>
		/// <param name="category">The category of the report to run</param>
		public static IReportViewerControl DisplayReport(string name, string category)
		{
			var timer = Stopwatch.StartNew();
			// Categories are stored without a leading or trailing backslash, so both ends are
			// trimmed before the exact-match lookup in GetReport.
			Report report = GetReport(name,category.Trim(new char[]{'\\'}));
			System.Console.WriteLine("Retrieving report from database took {0} ms",timer.ElapsedMilliseconds);
			timer.Restart();
			// Null here covers several cases: the database can't be reached, no row matches, or
			// the row fails to parse. The caller can't tell them apart.
			if (report == null)
			{
				return null;
			}
			// Only RDL reports get a viewer. Crystal, XtraReports and Unknown all return null, the
			// same as a missing report.
			switch (report.Engine)
			{
				case ReportEngines.RDL:
					RDLViewer viewer = new RDLViewer(report);
					Console.WriteLine("Executing report took {0} ms", timer.ElapsedMilliseconds);
					return viewer;
				default:
					return null;
			}
		}

		/// <summary>
		/// Prints the report to the Printer
		/// </summary>
		/// <param name="reportName">The name of the report to print.</param>
		public static void PrintReport(string reportName)
		{
			// This splits the path the same way DisplayReport(string) does, so printing and
			// previewing resolve a path to the same report.
			var parts = reportName.Split(new string[] { "\\", "/" }, StringSplitOptions.RemoveEmptyEntries);
			var name = parts.Last();
			var category = "";
			if (parts.Length >= 2)
			{

				for (int i = 0; i < parts.Length - 1; i++)
				{
					category += parts[i] + "\\";
				}
			}
			else
			{
				category = "";
			}


			PrintReport(name, category);
		}

		/// <summary>
		/// Prints the report to the Printer.
		/// </summary>
		/// <param name="name">The name of the report to print.</param>
		/// <param name="category">The category of the report to print.</param>
		public static void PrintReport(string name, string category)
		{
			var timer = Stopwatch.StartNew();
			Report report = GetReport(name,category.Trim(new char[]{'\\'}));
			System.Console.WriteLine("Retrieving report from database took {0} ms", timer.ElapsedMilliseconds);
			timer.Restart();

			if (report == null)
			{
				return;
			}

			switch (report.Engine)
			{
				case ReportEngines.RDL:
					using (Stream stream = new MemoryStream(report.Data))
					{
						var lr = new LocalReport();

						lr.LoadReportDefinition(stream);

						// The handler runs once for each subreport instance while the report is
						// processed. It fills the data sources of every loaded subreport whose
						// Name equals the requested path, using the parameters the parent passes
						// down. Any error message it gets back is dropped.
						lr.SubreportProcessing +=
							delegate(object sender, SubreportProcessingEventArgs e)
							{
								lr.ShowDetailedSubreportMessages = true;
								foreach (Report subReport in report.SubReports)
								{
									if (subReport.Name == e.ReportPath)
									{
										string errormsg;
										RDLViewer.RefreshReportDataSources(subReport, e.Parameters, e.DataSources, out errormsg);
									}
								}
							};
						// Every subreport definition has to be registered under its Name before
						// processing, because the SubreportProcessing handler and the report's
						// subreport references both match on that name.
						foreach (Report subReport in report.SubReports)
						{
							using (Stream definitionStream = new MemoryStream(subReport.Data))
							{
								lr.LoadSubreportDefinition(subReport.Name, definitionStream);
							}
						}

						// The value passed in wins over the report default, which is why the
						// default is set first. A parameter with no matching key, or a null value,
						// keeps its default.
						foreach (ReportParameterInfo param in lr.GetParameters())
						{
							//set default value from report if one exists
							RDLViewer.SetParameterDefaultValues(report,param,lr);

							//override value with passed in value, if any
							object val = Parameters.FirstOrDefault(p => ParamMatches(param.Name, p.Key)).Value;
							if (val != null)
							{
								// Collections other than strings become a multi-value parameter,
								// one string per item; for example new[]{1,2} gives "1","2". A
								// string stays a single value even though it is IEnumerable of
								// char.
								if (val is IEnumerable && !(val is string))
								{
									lr.SetParameters(new ReportParameter(param.Name, (val as IEnumerable).Cast<object>().Select(item =>Convert.ToString(item)).ToArray()));
								}
								else
								{
									lr.SetParameters(new ReportParameter(param.Name, Convert.ToString(val)));
								}
							}
						}

						// Data sources embedded in the definition are removed, so only the sources
						// filled by RefreshReportDataSources, from the final parameter values, are
						// used for printing.
						lr.DataSources.Clear(); //clear embedded data sources
						
						string errorMsg;
						// The parameters are read back from the LocalReport, so defaults and
						// overrides are already merged when the data is queried.
						RDLViewer.RefreshReportDataSources(report, lr.GetParameters(), lr.DataSources, out errorMsg);

						var rpd = new ReportPrintDocument(lr);
						rpd.Print();
					}
					break;
				case ReportEngines.Crystal:
					// Crystal reports throw here. Other engines fall through and nothing is
					// printed.
					throw new NotImplementedException();
			}
		}

		/// <summary>
		/// Empty or whitespace names never match. The comparison ignores case using the current
		/// culture, while the Parameters dictionary itself uses OrdinalIgnoreCase.
		/// </summary>
		private static bool ParamMatches(string reportParam, string inputParam)
		{
			return !String.IsNullOrWhiteSpace(reportParam) && !String.IsNullOrWhiteSpace(inputParam) && String.Equals(reportParam, inputParam, StringComparison.CurrentCultureIgnoreCase);
		}

		/// <summary>
		/// Displays the report on the preview pane 
		/// </summary>
		/// <param name="name">The name of the report to run</param>
		/// <param name="category">The category of the report to run</param>
		/// <param name="connectionString">The connection string to pass to the report</param>
		public static IReportViewerControl DisplayReport(string name, string category, string connectionString, Dictionary<string, object> defaultParameters)
		{
			// This overwrites the shared static settings, so every later call from any caller uses
			// this connection and these parameters.
			ReportFactory.ConnectionString = connectionString;
			// The dictionary passed in is used as it is, not copied, so its comparer decides how
			// keys are looked up.
			Parameters = defaultParameters;
			return DisplayReport(name, category);
		}

		/// <summary>
		/// Displays the report on the preview pane 
		/// </summary>
		/// <param name="name">The name of the report to run</param>
		/// <param name="category">The category of the report to run</param>
		/// <param name="connectionString">The connection string to pass to the report</param>
		public static IReportViewerControl DisplayReport(string name, string category, string connectionString)
		{
			ReportFactory.ConnectionString = connectionString;
			return DisplayReport(name, category);
		}


		/// <summary>
		/// Get the full name of a the report includeing the category using backward slashes.
		/// e.g. ReportName -> Category\ReportName
		/// e.g. Category -> CategoryB\CategoryC\ReportName
		/// </summary>
		/// <param name="ReportName"></param>
		/// <returns></returns>
		public static string GetReportFullName(string ReportName)
		{
			// This only looks up by Name. If several categories hold the same name, the first by
			// category order wins. Null means the connection failed, the name was not found, or an
			// error was logged.
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					conn.Open();
				}
				//Database doesnt exist
				catch { return null; }

				try
				{
					SqlCommand command = new SqlCommand("SELECT Name, Category FROM Reports WHERE Name = @ReportName ORDER BY Category, Name ", conn);
					command.Parameters.AddWithValue("@ReportName", ReportName);
					SqlDataReader dr = command.ExecuteReader();
					if (dr.Read())
					{
						string category = (dr["Category"] as string);
						// A null Category would throw here; the exception is logged and null is
						// returned.
						if (!category.EndsWith("\\"))
						{
							category += "\\";
						}
						string name = (dr["Name"] as string);
						string fullname = category + name;
						dr.Close();
						return fullname;
					}
					else
					{
						dr.Close();
						return null;
					}
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
					return null;
				}
			}
		}

		/// <summary>
		/// Get all the reports the user has access to including category.
		/// e.g.CategoryB\CategoryA\Report1, CategoryC\Report2, CategoryA\Report3
		/// </summary>
		/// <returns>A list of report names.</returns>
		public static string[] GetReportFullNames()
		{
			// Only top-level reports are listed, since subreports have a ParentReport. A query
			// failure gives an empty or partial array, while a connection failure gives null.
			List<string> ret = new List<string>();
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					conn.Open();
				}
				//Database doesnt exist
				catch { return null; }

				try
				{
					SqlCommand command = new SqlCommand("SELECT Name, Category FROM Reports WHERE ParentReport IS NULL ORDER BY Category, Name ", conn);
					SqlDataReader dr = command.ExecuteReader();
					while (dr.Read())
					{
						string category = (dr["Category"] as string);
						if (!category.EndsWith("\\"))
						{
							category += "\\";
						}
						string name = (dr["Name"] as string);
						ret.Add(category + name);
					}
					dr.Close();
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}
			}

			return ret.ToArray();
		}

		/// <summary>
		/// Get all the reports the user has access to with category stripped.
		/// </summary>
		/// <returns>A list of report names.</returns>
		public static string[] GetReportNames()
		{
			List<string> ret = new List<string>();
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					conn.Open();
				}
				catch
				{
					return null;
				}

				try
				{
					// Unlike the other list methods, a query failure here returns null instead of
					// a partial array.
					SqlCommand command = new SqlCommand("SELECT Name FROM Reports WHERE ParentReport IS NULL ORDER BY Name ", conn);
					SqlDataReader dataReader = command.ExecuteReader();
					while (dataReader.Read())
					{
						ret.Add((string)dataReader["Name"]);
					}
					dataReader.Close();
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
					return null;
				}
			}

			return ret.ToArray();
		}

		/// <summary>
		/// Get all the reports the user has access to from a category.
		/// </summary>
		/// <param name="Category">the Category of the report. For reports withing subcategories use backward slashes to seperate the category.</param>
		/// <returns>A list of report names.</returns>
		public static string[] GetReportNames(string Category)
		{
			List<string> ret = new List<string>();
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					conn.Open();
				}
				catch
				{
					return null;
				}

				try
				{
					// The category must match exactly as stored, for example "A\\B", with no
					// trailing backslash.
					SqlCommand command = new SqlCommand("SELECT Name FROM Reports WHERE Category = @Category AND ParentReport IS NULL ORDER BY Name ", conn);
					command.Parameters.AddWithValue("@Category", Category);
					SqlDataReader dataReader = command.ExecuteReader();
					while (dataReader.Read())
					{
						ret.Add((string)dataReader["Name"]);
					}
					dataReader.Close();
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}
			}

			return ret.ToArray();
		}

		/// <summary>
		/// Get the list of all the report categories
		/// </summary>
		/// <returns>List of categories sorted by name. Possibly empty</returns>
		public static string[] GetReportCategories()
		{
			List<string> ret = new List<string>();
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					conn.Open();
				}
				catch
				{
					return null;
				}

				try
				{
					SqlCommand command = new SqlCommand("SELECT DISTINCT Category FROM Reports WHERE ParentReport IS NULL ORDER BY Category ", conn);
					SqlDataReader dataReader = command.ExecuteReader();
					while (dataReader.Read())
					{
						ret.Add((string)dataReader["Category"]);
					}
					dataReader.Close();
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}
			}

			return ret.ToArray();
		}

		/// <summary>
		/// Get the report object based up parameter and category
		/// </summary>
		/// <param name="Name">The name of the report for example Inpatient_TripInfo without extension</param>
		/// <param name="Category">The category of the report to run (e.g.Dietary Progress Tracker)</param>
		/// <returns></returns>
		public static Report GetReport(string Name, string Category)
		{
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					conn.Open();
				}
				//Database doesnt exist
				catch { return null; }

				try
				{
					// Both name and category must match exactly, so the category has to be given
					// in its trimmed form.
					SqlCommand command = new SqlCommand("SELECT * FROM Reports WHERE Name = @Name AND Category = @Category ORDER BY Category, Name ", conn);
					command.Parameters.AddWithValue("@Name", Name);
					command.Parameters.AddWithValue("@Category", Category);
					SqlDataReader dr = command.ExecuteReader();
					if (dr.Read())
					{
						Report report = ParseReport(dr);
						dr.Close();
						// The reader is closed before the subreports are loaded because
						// GetSubReports opens its own connection. Subreports are linked only by
						// the parent's Name, not its category. If ParseReport returns null, this
						// line throws, and the exception is logged and null is returned.
						report.SubReports = GetSubReports(report.Name);
						return report;
					}
					else
					{
						dr.Close();
						return null;
					}

				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
					return null;
				}
			}
		}




		/// <summary>
		/// Returns null on a connection or query failure, which replaces the empty list that
		/// Report's constructor set.
		/// </summary>
		private static List<Report> GetSubReports(string parentReport)
		{
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					conn.Open();
				}
				//Database doesnt exist
				catch { return null; }

				try
				{
					SqlCommand command = new SqlCommand(
					@"SELECT * 
					 FROM Reports 
					 WHERE ParentReport = @ParentReport 
					 ORDER BY Name ", conn);
					command.Parameters.AddWithValue("@ParentReport", parentReport);
					SqlDataReader dr = command.ExecuteReader();
					var ret = new List<Report>();
					while (dr.Read())
					{
						// A row that fails to parse is added as a null entry and is not skipped.
						ret.Add(ParseReport(dr));
					}
					dr.Close();
					return ret;
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
					return null;
				}
			}
		}


		/// <summary>
		/// Get the descrption of a report given the catergory and name
		/// </summary>
		/// <param name="category">The category of the report to run (e.g.Dietary Progress Tracker)</param>
		/// <param name="name">The name of the report to run</param>
		/// <returns></returns>
		public static string GetReportDescription(string category, string name)
		{
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					conn.Open();
				}
				//Database doesnt exist
				catch { return null; }

				try
				{
					SqlCommand command = new SqlCommand("SELECT Description FROM Reports WHERE Name = @Name and category = @Category", conn);
					command.Parameters.AddWithValue("@Name", name);
					command.Parameters.AddWithValue("@Category", category);
					SqlDataReader dr = command.ExecuteReader();
					if (dr.Read())
					{
						string description = (string)dr["Description"];
						dr.Close();
						return description;
					}
					else
					{
						dr.Close();
						return null;
					}

				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
					return null;
				}
			}
		}

		/// <summary>
		/// Gets the latest version number of the report
		/// </summary>
		/// <param name="Name">The name of the report</param>
		/// <returns>the version number of the report. Null if the report doesnt exist on the server</returns>
		public static Version GetReportVersion(string Name)
		{
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					conn.Open();
				}
				//Database doesnt exist
				catch { return null; }

				try
				{
					SqlCommand command = new SqlCommand("SELECT Version FROM Reports WHERE Name = @Name ", conn);
					command.Parameters.AddWithValue("@Name", Name);
					SqlDataReader dr = command.ExecuteReader();
					if (dr.Read())
					{
						Version version = new Version((string)dr["Version"]);
						dr.Close();
						return version;
					}
					else
					{
						dr.Close();
						return null;
					}

				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
					return null;
				}
			}
		}

		public static Version GetVersionOnServer(string name)
		{
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					try
					{
						conn.Open();
					}
					catch
					{
						return null;
					}
					SqlCommand command = new SqlCommand("SELECT Version FROM Reports WHERE Name = @Name", conn);
					// Only the file-name part is used as the key, so "C:\\x\\R.rdl" looks up
					// "R.rdl".
					command.Parameters.AddWithValue("@Name", Path.GetFileName(name));
					SqlDataReader reader = command.ExecuteReader();
					Version ret = null;

					if (reader.Read())
					{
						ret = new Version((string)reader["Version"]);
					}
					reader.Close();
					return ret;
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
					return null;
				}
			}
		}

		private static Report ParseReport(SqlDataReader reader)
		{
			try
			{
				Report report = new Report();
				report.Name = (string)reader["Name"];
				// ParentReport can be DBNull, and "as" turns that into null so the row counts as a
				// top-level report. The other columns are cast directly and throw on DBNull.
				report.ParentReport = reader["ParentReport"] as string;
				report.Description = (string)reader["Description"];
				report.Category = (string)reader["Category"];
				// Engine names parse without regard to case, so "rdl" and "RDL" both map to
				// ReportEngines.RDL.
				report.Engine = (ReportEngines)Enum.Parse(typeof(ReportEngines), (string)reader["Engine"], true);
				report.Data = (byte[])reader["Data"];
				return report;
			}
			catch (Exception ex)
			{
				Logger.LogException(ex);
				return null;
			}
		}

		/// <summary>
		/// Gets the version number from filename
		/// </summary>
		/// <param name="FullFileName"></param>
		/// <returns></returns>
		public static Version GetLocalFileVersion(string FullFileName)
		{
			try
			{
				Version vers = null;

				//Get File version from InUI and InUte using assemblies
				try
				{
					// An assembly version is used when the file loads as an assembly. Otherwise
					// the Win32 file version is used, and an empty one counts as 0.0.0.0.
					vers = Assembly.LoadFrom(FullFileName).GetName().Version;
				}
				catch (Exception)
				{
					if (vers == null)
					{
						//Older files dont have a version idea so get it from FileVersionInfo
						FileVersionInfo info = FileVersionInfo.GetVersionInfo(FullFileName);
						string strVersionNumber = info.FileVersion;

						if (strVersionNumber == null || strVersionNumber == "")
						{
							vers = new Version("0.0.0.0");
						}
						else
						{
							return new Version(strVersionNumber);
						}
					}
				}


				return vers;
			}
			catch
			{
				return null;
			}
		}

		/// <summary>
		/// Download latest from server
		/// </summary>
		/// <param name="FullFileName"></param>
		/// <returns></returns>
		public static FileStream DownloadFile(string FullFileName)
		{
			// Create a BLOB object query.
			long startIndex = 0;
			// Bytes are read in 100-byte chunks. SequentialAccess streams the column, so offsets
			// must only go up.
			const int BufferSize = 100;
			long retval;
			byte[] outbyte = new byte[BufferSize];
			using (SqlConnection OpenCon = new SqlConnection(ConnectionString))
			{
				try
				{
					try
					{
						OpenCon.Open();
					}
					//Database doesnt exist
					catch { return null; }


					SqlCommand LargeObjectCmd = new SqlCommand("SELECT Data FROM Reports WHERE Name = @AppName", OpenCon);
					LargeObjectCmd.Parameters.AddWithValue("@AppName", Path.GetFileName(FullFileName));
					SqlDataReader Reader = LargeObjectCmd.ExecuteReader(System.Data.CommandBehavior.SequentialAccess);
					FileStream stream = null;
					if (Reader.Read())
					{
						stream = new FileStream(FullFileName, FileMode.Create, FileAccess.Write);
						BinaryWriter writer = new BinaryWriter(stream);
						startIndex = 0;
						retval = Reader.GetBytes(0, startIndex, outbyte, 0, BufferSize);
						// A short read marks the end of the data. For example, 250 bytes gives
						// reads of 100, 100 and 50, and the final partial write puts out only
						// those 50.
						while (retval == BufferSize)
						{
							writer.Write(outbyte);
							writer.Flush();
							startIndex += BufferSize;
							retval = Reader.GetBytes(0, startIndex, outbyte, 0, BufferSize);
						}
						writer.Write(outbyte, 0, (int)retval);
						writer.Flush();
						writer.Close();
					}
					Reader.Close();
					// The stream is already closed when it is returned. It is null when no row
					// matched, and in that case no file is created.
					return stream;
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
					return null;
				}
			}
		}

		/// <summary>
		/// Download latest from server
		/// </summary>
		/// <param name="FullFileName"></param>
		/// <returns></returns>
		public static bool DownloadFileAndSave(string FullFileName)
		{
			// The current file is moved into a Backup folder beside it first, so a failed download
			// can move it back.
			string Directory = Path.GetDirectoryName(FullFileName) + "\\Backup\\";
			if (!System.IO.Directory.Exists(Directory))
			{
				System.IO.Directory.CreateDirectory(Directory);
			}
			string TempFile = Directory + Path.GetFileName(FullFileName);

			try
			{
				if (System.IO.File.Exists(TempFile))
				{
					//delete old file
					System.IO.File.Delete(TempFile);
				}

				if (System.IO.File.Exists(FullFileName))
				{
					//move current to temp before overwriting
					System.IO.File.Move(FullFileName, TempFile);
				}

				//save file
				FileStream stream = ReportFactory.DownloadFile(FullFileName);
				// If DownloadFile returns null, this throws and the catch restores the backup.
				stream.Close();

				return true;
			}
			catch (Exception)
			{
				//On exception Move file back, over what was written, if there was one.
				if (System.IO.File.Exists(TempFile))
				{
					System.IO.File.Delete(FullFileName);
					System.IO.File.Move(TempFile, FullFileName);
				}
				return false;
			}
		}

		/// <summary>
		/// Exports the current report data to the harddrive 
		/// </summary>
		public static void ExportReport(Report report)
		{
			using (SaveFileDialog saveDlg = new SaveFileDialog())
			{
				saveDlg.AddExtension = true;
				saveDlg.AutoUpgradeEnabled = true;
				saveDlg.OverwritePrompt = true;
				saveDlg.Title = "Save File As";
				saveDlg.ValidateNames = true;
				saveDlg.FileName = report.Name;
				switch (report.Engine)
				{
					case ReportEngines.Crystal:
						saveDlg.DefaultExt = "rpt";
						saveDlg.Filter = "Crystal Reports (.rpt)|*.rpt|All Files (*.*)|*.*";
						break;
					case ReportEngines.RDL:
						saveDlg.DefaultExt = "RDL";
						saveDlg.Filter = "Microsoft Report Definition Language (.rdl)|*.RDL|All Files (*.*)|*.*";
						break;
					default:
						saveDlg.Filter = "All Files (*.*)|*.*";
						break;
				}

				saveDlg.FilterIndex = 0;

				if (saveDlg.ShowDialog() == DialogResult.OK)
				{
					// The bytes are written exactly as stored, with no conversion for the engine
					// chosen.
					FileStream fsout = new FileStream(saveDlg.FileName, FileMode.Create);
					fsout.Write(report.Data, 0, report.Data.Length);
					fsout.Close();
				}
			}
		}


		private static void UploadFile(string reportName, Version version, Stream application, string parentReport= null)
		{
			//New data
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					try
					{
						conn.Open();
					}
					catch
					{
						return;
					}
					BinaryReader reader = new BinaryReader(application);
					// The whole stream is read into memory. Its length is cast to int, so it is
					// limited to about 2 GB.
					byte[] data = reader.ReadBytes((int)application.Length);
					application.Close();
					reader.Close();

					SqlCommand InsertCmd = new SqlCommand("UPDATE Reports SET Description = @Description, Category = @Category, Engine = @Engine, Version = @Version, Data = @Data, ParentReport = @ParentReport WHERE Name = @Name IF @@ROWCOUNT = 0 INSERT INTO Reports(Name, Description, Category, Engine, Version, Data, ParentReport)VALUES (@Name, @Description, @Category, @Engine, @Version, @Data, @ParentReport)", conn);
					// A file with no readable version is stored as 0.0.0.0.
					if (version == null)
					{
						version = new Version("0.0.0.0");
					}
					InsertCmd.Parameters.AddWithValue("@Name", reportName).SqlDbType = System.Data.SqlDbType.NVarChar;
					InsertCmd.Parameters.Add("@Description", System.Data.SqlDbType.VarChar);
					InsertCmd.Parameters.Add("@Category", System.Data.SqlDbType.VarChar);
					InsertCmd.Parameters.Add("@Engine", System.Data.SqlDbType.VarChar);
					InsertCmd.Parameters.AddWithValue("@Version", version.ToString()).SqlDbType = System.Data.SqlDbType.VarChar;
					InsertCmd.Parameters.AddWithValue("@Data", data).SqlDbType = System.Data.SqlDbType.VarBinary;
					InsertCmd.Parameters.AddWithValue("@ParentReport", parentReport == null ? (object)DBNull.Value : (object)parentReport);
					InsertCmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}

			}
		}

		public static void DeleteFile(string filename)
		{
			//New data
			using (SqlConnection conn = new SqlConnection(ConnectionString))
			{
				try
				{
					try
					{
						conn.Open();
					}
					catch
					{
						return;
					}


					SqlCommand DeleteCmd = new SqlCommand("DELETE FROM Reports WHERE Name = @AppName", conn);
					DeleteCmd.Parameters.AddWithValue("@AppName", Path.GetFileName(filename));
					DeleteCmd.ExecuteNonQuery();
				}
				catch (Exception ex)
				{
					Logger.LogException(ex);
				}

			}
		}

		/// <summary>
		/// Upload file to server
		/// </summary>
		/// <param name="FullFileName"></param>
		public static void UploadToServer(string FullFileName)
		{
			try
			{
				FileStream file = System.IO.File.Open(FullFileName, FileMode.Open, FileAccess.Read, FileShare.Read);
				// The file name without its folder becomes the Name key, which matches how
				// DownloadFile and DeleteFile look it up. Only IOException is caught here.
				ReportFactory.UploadFile(Path.GetFileName(FullFileName), ReportFactory.GetLocalFileVersion(FullFileName), file);
				file.Close();
			}
			catch (IOException ex)
			{
				Logger.LogException(ex);
			}
		}


		#endregion Public Methods

	}
}
