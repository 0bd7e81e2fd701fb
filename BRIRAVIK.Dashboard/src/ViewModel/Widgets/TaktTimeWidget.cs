/*
 * Dashboard widget that charts the time between consecutive production events (mounts, demounts or
 * inspections) at one chosen station over a date range. GetStations builds the station list from
 * the shop's machines and their inspection options, Station picks one of them, and
 * RefreshQueryString selects one of four SQL queries by that station's type. RefreshChartData runs
 * the query with the date range and station parameters, keeps the rows the query flags with 1,
 * fills ChartData, sizes the vertical axis in ticks and sets Average and StDev. Refresh runs
 * RefreshChartData on a background thread, and the _status flag lets only one such run proceed at
 * a time.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using BRIRAVIK.Dashboard.View.Widgets;
using BRIRAVIK.Data;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using Logger = ALRATRA.Logging.Logger;
using MachineSettings = ALRATRA.MachineSettings;

namespace BRIRAVIK.Dashboard.ViewModel.Widgets
{
    public class TaktTimeWidget : Widget, INotifyPropertyChanged
    {
        #region Private Values

        private DataTemplate _widgetConfigurationTemplate;
        private DataTemplate _widgetDataTemplate;
        /// <summary>
        /// Backs the MachineNumber property marked obsolete; AfterDeserialized still reads it to
        /// find a matching Station.
        /// </summary>
        private short _machineNumber;
        private List<TaktTimeStation> _availableStations;
        private string _queryString;
        private List<TaktTimeDataPoint> _chartData;
        private string _backgroundColor = "DarkGray";
        private double _labelFontSize = 16.0;
        private string _machineName;
        private TimeSpan _average;
        private TimeSpan _stDev;
        /// <summary>
        /// Refresh guard used with Interlocked: 0 when no refresh is running, 1 while a background
        /// refresh thread owns it.
        /// </summary>
        private int _status;
        /// <summary>
        /// The stored station; the Station getter does not return this instance but the matching
        /// entry of AvailableStations.
        /// </summary>
        private TaktTimeStation _station;

        #endregion

        #region Public Properties

        public TaktTimeStation Station
        {
            // Matches on MachineNumber and InspectionId so the returned object is the one held in
            // AvailableStations, even when _station was deserialized as a separate instance.
            // Reading this builds AvailableStations on first use, which queries the services; it
            // yields null when _station is null or nothing matches.
            get { return AvailableStations.FirstOrDefault(s => s.MachineNumber == _station?.MachineNumber && s.InspectionId == _station?.InspectionId); }
            set
            {
                // Equals falls back to reference equality unless TaktTimeStation overrides it, so
                // assigning a different instance with the same values still raises the
                // notification.
                if (Equals(value, _station))
                    return;

                _station = value;

                OnPropertyChanged(nameof(Station));
            }
        }

        [Obsolete("Use Station instead")]
        public short MachineNumber
        {
            get { return _machineNumber; }
            set
            {
                if (Equals(value, _machineNumber))
                    return;

                _machineNumber = value;

                OnPropertyChanged(nameof(MachineNumber));
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public TimeSpan Average
        {
            get { return _average; }
            set
            {
                if (Equals(value, _average))
                    return;

                _average = value;

                OnPropertyChanged(nameof(Average));
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public TimeSpan StDev
        {
            get { return _stDev; }
            set
            {
                if (Equals(value, _stDev))
                    return;

                _stDev = value;

                OnPropertyChanged(nameof(StDev));
            }
        }

        public double LabelFontSize
        {
            get { return _labelFontSize; }
            set
            {
                if (Equals(value, _labelFontSize))
                    return;

                _labelFontSize = value;

                OnPropertyChanged(nameof(LabelFontSize));
            }
        }

        public string BackgroundColor
        {
            get { return _backgroundColor; }
            set
            {
                if (value == _backgroundColor) return;
                _backgroundColor = value;
                OnPropertyChanged(nameof(BackgroundColor));
            }
        }

        public bool ShowMachineInfo
        {
            get => _showMachineInfo;
            set
            {
                _showMachineInfo = value;
                OnPropertyChanged(nameof(ShowMachineInfo));
            }
        }

        public bool ShowDateRangeInfo
        {
            get => _showDateRangeInfo;
            set
            {
                _showDateRangeInfo = value;
                OnPropertyChanged(nameof(ShowDateRangeInfo));
            }
        }

        public bool ShowStatisticsInfo
        {
            get => _showStatisticsInfo;
            set
            {
                _showStatisticsInfo = value;
                OnPropertyChanged(nameof(ShowStatisticsInfo));
            }
        }

        public bool ShowLabels
        {
            get => _showLabels;
            set
            {
                _showLabels = value;
                OnPropertyChanged(nameof(ShowLabels));
            }
        }

        [Obsolete("Use Station instead")]
        public StationType StationType { get; set; }

        [XmlIgnore]
        [IgnoreDataMember]
        [Obsolete("Use Station instead")]
        public string MachineName
        {
            get { return _machineName; }
            set
            {
                if (Equals(value, _machineName))
                    return;

                _machineName = value;

                OnPropertyChanged(nameof(MachineName));
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public List<TaktTimeStation> AvailableStations
        {
            // Built lazily on first read by GetStations, which calls the shop, settings and
            // inspection services; later reads reuse the cached list until the setter replaces it.
            get { return _availableStations ?? (_availableStations = GetStations()); }
            set
            {
                if (Equals(value, _availableStations))
                    return;

                _availableStations = value;

                OnPropertyChanged(nameof(AvailableStations));
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public string QueryString
        {
            get { return _queryString; }
            set
            {
                if (Equals(value, _queryString))
                    return;

                _queryString = value;

                OnPropertyChanged(nameof(QueryString));
            }
        }

        [IgnoreDataMember]
        [XmlIgnore]
        public override DataTemplate WidgetDisplayTemplate
        {
            get
            {
                // Created once on first request and cached; the template instantiates the widget's
                // view control.
                return _widgetDataTemplate ?? (_widgetDataTemplate = new DataTemplate
                {
                    VisualTree = new FrameworkElementFactory(typeof(BRIRAVIK.Dashboard.View.Widgets.TaktTimeWidget))
                });
            }
            set { _widgetDataTemplate = value; }
        }

        [IgnoreDataMember]
        [XmlIgnore]
        public override DataTemplate WidgetConfigurationTemplate
        {
            get
            {
                // Same lazy caching as WidgetDisplayTemplate, but for the configuration view.
                return _widgetConfigurationTemplate ?? (_widgetConfigurationTemplate = new DataTemplate
                {
                    VisualTree = new FrameworkElementFactory(typeof(TaktTimeConfigurationView))
                });
            }
            set { _widgetConfigurationTemplate = value; }
        }

        [IgnoreDataMember]
        [XmlIgnore]
        public List<TaktTimeDataPoint> ChartData
        {
            get { return _chartData; }
            set
            {
                if (Equals(value, _chartData))
                    return;

                _chartData = value;

                OnPropertyChanged(nameof(ChartData));
            }
        }

        /// <summary>
        /// Chart axis maximum measured in TimeSpan ticks, not seconds; RefreshChartData sets it
        /// from the longest charted interval.
        /// </summary>
        private double _verticalAxisMax;

        [IgnoreDataMember]
        [XmlIgnore]
        public double VerticalAxisMax
        {
            get => _verticalAxisMax;
            set
            {
                _verticalAxisMax = value;
                OnPropertyChanged(nameof(VerticalAxisMax));
            }
        }

        /// <summary>
        /// Supplies the date range; when either offset is null RefreshChartData falls back to the
        /// first component's creation time through the current time.
        /// </summary>
        public DateSearchContext SearchContext { get; set; } = new DateSearchContext(new List<FieldDefinition>(), null, "All");

        private bool _showMachineInfo = true;
        private bool _showDateRangeInfo = true;
        private bool _showStatisticsInfo = true;
        private bool _showLabels = true;
        /// <summary>
        /// Axis step in ticks, chosen by RefreshChartData from the size of VerticalAxisMax.
        /// </summary>
        private double _verticalAxisInterval = 1;

        #endregion

        [IgnoreDataMember]
        [XmlIgnore]
        public double VerticalAxisInterval
        {
            get => _verticalAxisInterval;
            set
            {
                _verticalAxisInterval = value;
                OnPropertyChanged(nameof(VerticalAxisInterval));
            }
        }

        #region Constructors

        /// <summary>
        /// Parameterless constructor; unlike the public one it does not set Size.
        /// </summary>
        private TaktTimeWidget() { }

        public TaktTimeWidget(Dashboard dashboard) : base(dashboard)
        {
            // Gives the widget a two by two footprint on the dashboard grid.
            Size = new WidgetSize(2, 2);
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Loads the chart for the current Station and date range. Any exception from the services,
        /// the query or the axis math is caught and logged, so a failed refresh leaves the earlier
        /// ChartData, axis and statistics in place.
        /// </summary>
        public void RefreshChartData()
        {
            try
            {
                var start = SearchContext?.SearchStartDateOffset;
                var end = SearchContext?.SearchEndDateOffset;

                if (start == null || end == null)
                {
                    // Used only when the search context has no complete range, so the query covers
                    // everything from the first component ever created up to now.
                    start = ServiceLocator.Instance.GetService<IComponentService>().GetFirstComponentCreated();
                    end = DateTime.Now;
                }

                // Must run before the command is built, because the command text is read from
                // QueryString. With no Station, or a station type not handled there, QueryString
                // keeps whatever it held before.
                RefreshQueryString();

                using (SqlConnection myConnection = new SqlConnection(Database.sqlConnectionString))
                using (SqlCommand myCommand = new SqlCommand(QueryString, myConnection))
                {

                myCommand.Parameters.AddWithValue("@StartDateTime", start);
                myCommand.Parameters.AddWithValue("@EndDateTime", end);

                var station = Station;
                // A missing station sends DBNull, and an equality test against NULL in the query's
                // WHERE clause matches no rows.
                myCommand.Parameters.AddWithValue("@MachineNumber", (object)station?.MachineNumber ?? DBNull.Value);
                myCommand.Parameters.AddWithValue("@InspectionId", (object)station?.InspectionId ?? DBNull.Value);

                myConnection.Open();

				int? average = null;
                double? standardDeviation = null;

                SqlDataReader myReader;

                using (myReader = myCommand.ExecuteReader())
                {
	                List<TaktTimeDataPoint> data = new List<TaktTimeDataPoint>();

	                int index = 0;

	                while (myReader.Read())
	                {
		                var remove = Convert.ToBoolean(myReader["remove"]);
		                // The query's window functions give the same Average and StandardDeviation
		                // on every row of a partition, so the value from the last row read is what
		                // is kept. Both are computed over all rows, including those flagged 0.
		                average = myReader["Average"] as int?;
		                standardDeviation = myReader["StandardDeviation"] as double?;

		                // The query sets this column to 0 for intervals shorter than the mean
		                // minus one standard deviation or longer than twice the mean; only rows
		                // holding 1 are charted.
		                if (remove)
		                {
			                // The first row of each lag partition has no predecessor, so DiffTime
			                // is NULL; the query's CASE still gives it 1, and it becomes a point
			                // with null Seconds.
			                var diff = myReader["DiffTime"] as int?;

			                data.Add(new TaktTimeDataPoint
			                {
				                Label = (index++).ToString(),
				                Seconds = diff == null ? (TimeSpan?)null : TimeSpan.FromSeconds(Convert.ToInt32(diff))
			                });
		                }
	                }

	                ChartData = data;

	                var points = data.Where(s => s.Seconds.HasValue);
	                // Max over nullable TimeSpans returns null when no point has a value, for
	                // example when no rows matched.
	                var timeSpan = points.Max(d => d.Seconds);

	                // Rounds the longest interval up to the next whole hour when it is at least an
	                // hour, otherwise to the next whole minute. Example: 1 h 25 min becomes 2 h; 7
	                // min 40 s becomes 8 min. A null maximum is treated as zero and gives 1 min.
	                TimeSpan max = (timeSpan?.TotalHours >= 1 ? new TimeSpan(timeSpan.GetValueOrDefault().Days, timeSpan.GetValueOrDefault().Hours + 1, 0, 0) : new TimeSpan(timeSpan.GetValueOrDefault().Days, timeSpan.GetValueOrDefault().Hours, timeSpan.GetValueOrDefault().Minutes + 1, 0));
	                VerticalAxisMax = max.Ticks;

	                // Picks a tick step from the axis maximum. Example: a 2 h maximum passes the
	                // over-1-hour test and gets 20 min steps; an 8 min maximum gets 30 s steps; a
	                // 1 min maximum matches no test and gets 10 s steps.
	                if (max.TotalHours > 10)
	                {
		                // 72,000,000,000 ticks is 7,200 seconds, a two hour step.
		                VerticalAxisInterval = Convert.ToDouble(7200000000 * 10);
	                }
	                else if (max.TotalHours > 5)
	                {
		                VerticalAxisInterval = Convert.ToDouble(TimeSpan.TicksPerMinute * 30);
	                }
	                else if (max.TotalHours > 1)
	                {
		                VerticalAxisInterval = Convert.ToDouble(TimeSpan.TicksPerMinute * 20);
	                }
	                else if (max.TotalMinutes > 30)
	                {
		                VerticalAxisInterval = Convert.ToDouble(TimeSpan.TicksPerMinute * 10);
	                }
	                else if (max.TotalMinutes > 10)
	                {
		                VerticalAxisInterval = Convert.ToDouble(TimeSpan.TicksPerMinute * 2);
	                }
	                else if (max.TotalMinutes > 1)
	                {
		                // Half a minute in ticks, that is 30 seconds.
		                VerticalAxisInterval = Convert.ToDouble(TimeSpan.TicksPerMinute / 2);
	                }
	                else
	                {
		                // A sixth of a minute in ticks, that is 10 seconds.
		                VerticalAxisInterval = Convert.ToDouble(TimeSpan.TicksPerMinute / 6);
	                }

	                // With no rows read both values stay null and the statistics show zero.
	                Average = TimeSpan.FromSeconds(average ?? 0);
	                StDev = TimeSpan.FromSeconds(standardDeviation ?? 0 );
                }

                myReader.Close();
                myCommand.Dispose();
                myConnection.Close();
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        /// <summary>
        /// Returns the sample standard deviation, dividing by n minus 1, and 0 for an empty
        /// sequence. For a single value the divisor is zero, so the result is NaN rather than 0.
        /// </summary>
        private double CalculateStdDev(IEnumerable<double> values)
        {
            double ret = 0;

            if (values.Any())
            {
                //Compute the Average      
                double avg = values.Average();
                //Perform the Sum of (value-avg)_2_2      
                double sum = values.Sum(d => Math.Pow(d - avg, 2));
                //Put it all together      
                ret = Math.Sqrt((sum) / (values.Count() - 1));
            }
            return ret;
        }

        /// <summary>
        /// Fills Station after loading when none was stored, by taking the first available station
        /// that matches the obsolete MachineNumber and StationType values. The field is set
        /// directly, bypassing the Station setter, so the notification is raised here by hand.
        /// </summary>
        public override void AfterDeserialized()
        {
            if (_station == null)
            {
                _station = AvailableStations.FirstOrDefault(s => s.MachineNumber == _machineNumber && s.StationType == StationType);

                OnPropertyChanged(nameof(Station));
            }
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// CompareExchange moves _status from 0 to 1 only when no refresh is running; a second call
        /// during a refresh just writes a debug message. The finally block resets the flag even
        /// when the refresh throws.
        /// </summary>
        public void RunThread()
        {
            if (Interlocked.CompareExchange(ref _status, 1, 0) == 0)
            {
                var monitorThread =
                    new System.Threading.Thread(() =>
                                                {
                                                    try
                                                    {
                                                        RefreshChartData();
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        Logger.LogException(ex);
                                                    }
                                                    finally
                                                    {
                                                        _status = 0;
                                                    }
                                                })
                    {
                        // A background thread does not keep the process alive after the foreground
                        // threads end.
                        IsBackground = true,
                        Name = "Refresh " + Title
                    };

                monitorThread.Start();
            }
            else
            {
                Debug.WriteLine("Refresh " + Title + " already Running.");
            }
        }

        public override void Refresh()
        {
            RunThread();
        }

        /// <summary>
        /// Builds one station for each press recorder, bearing tracking or demount machine in the
        /// configured shop, and one for each inspection option of each component inspection
        /// machine. Machines of any other application type are skipped, and a missing shop service
        /// yields an empty list.
        /// </summary>
        private static List<TaktTimeStation> GetStations()
        {
            List<TaktTimeStation> stations = new List<TaktTimeStation>();

            var types = ServiceLocator.Instance.GetService<IComponentService>().GetAssemblyTypes();

            var shopService = ServiceLocator.Instance.GetService<IShopService>();

            if (shopService != null)
            {
                var machines = shopService.GetMachines(MachineSettings.AARShopCode);

                foreach (var machine in machines)
                {
                    if (new[]
                        {
                            "Wheel Press Recorder", "Universal Press Recorder", "Bearing Press Recorder",
                            "Bearing Tracking"
                        }.Contains(machine.ApplicationType))
                    {
                        stations.Add(new TaktTimeStation
                        {
                            MachineNumber = machine.MachineNumber,
                            AarShopCode = MachineSettings.AARShopCode,
                            MachineName = machine.MachineName,
                            StationType = StationType.Mount
                        });
                    }
                    else if (machine.ApplicationType == "Component Demount")
                    {
                        stations.Add(new TaktTimeStation
                        {
                            MachineNumber = machine.MachineNumber,
                            AarShopCode = MachineSettings.AARShopCode,
                            MachineName = machine.MachineName,
                            StationType = StationType.Demount
                        });
                    }
                    else if (machine.ApplicationType == "Component Inspection")
                    {
                        // The machine's InspectionOptions setting holds XML whose root element's
                        // children each describe one inspection offered at that machine.
                        var inspcOpts = BRIRAVIK.Services.Settings.GetSettings(MachineSettings.AARShopCode,
                            machine.MachineNumber).FirstOrDefault(s => s.Name == "InspectionOptions")?.Value;

                        try
                        {
                            if (!string.IsNullOrEmpty(inspcOpts))
                            {
                                XmlDocument doc = new XmlDocument();
                                doc.LoadXml(inspcOpts);
                                if (doc?.DocumentElement?.ChildNodes == null) return null;

                                foreach (XmlNode inspOpt in doc.DocumentElement?.ChildNodes)
                                {
                                    if (inspOpt == null) continue;

                                    var name = inspOpt["Name"]?.InnerText;
                                    var inspectionName = inspOpt["InspectionDefinition"]?.InnerText;
                                    Guid? id = null;
									// A ComponentType name that matches one of the assembly types
									// makes this an assembly inspection, so its definition is
									// looked up through the assembly inspection service; any other
									// name uses the component inspection service. The same test
									// sets StationType below.
									if(types.Any(t => t.Name == inspOpt["ComponentType"]?["Name"]?.InnerText))
									{
										id = ServiceLocator.Instance.GetService<IAssemblyInspectionService>().GetInspectionDefinition(inspectionName)?.Id;
	                                }
									else
									{
										id = ServiceLocator.Instance.GetService<IComponentInspectionService>().GetInspectionDefinition(inspectionName)?.Id;
	                                }

                                    var station = new TaktTimeStation
                                    {
                                        MachineNumber = machine.MachineNumber,
                                        AarShopCode = MachineSettings.AARShopCode,
                                        MachineName = name + " (" + machine.MachineName + ")",
                                        StationType = types.Any(t => t.Name == inspOpt["ComponentType"]?["Name"]?.InnerText) ? StationType.AssemblyInspection : StationType.ComponentInspection,
                                        InspectionId = id ?? new Guid()
                                    };
                                    
                                    stations.Add(station);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.LogError($"Failed to load inspection options for machine {machine.MachineName} - {machine.MachineNumber}");
                            Logger.LogException(ex);
                        }
                    }
                }
            }

            return stations;
        }

        #endregion

        #region SQL Queries

        /// <summary>
        /// Maps the station type to its query: assembly inspection, component inspection, demount
        /// or mount.
        /// </summary>
        public void RefreshQueryString()
        {
            if (Station == null) return;

            switch (Station.StationType)
            {
                case StationType.AssemblyInspection:
                    QueryString = GetAssemblyInspectionCount();
                    break;

                case StationType.ComponentInspection:
                    QueryString = GetComponentInspectionCount();
                    break;

                case StationType.Demount:
                    QueryString = GetDemountCount();
                    break;
                case StationType.Mount:
                    QueryString = GetMountCount();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Mount query. The innermost select gives each mount the seconds since the previous mount
        /// on the same machine (lag over MachineNumber by timestamp) and numbers each assembly's
        /// rows by mount time. Row numbering and lag are computed before the AssemblyCount = 1
        /// filter, so DiffTime is measured from the row just before it, whichever assembly that
        /// was. The middle level flags outliers with 0, and the outer level adds the per-machine
        /// average and sample deviation of DiffTime. Timestamps are converted through varchar style
        /// 20, which drops fractional seconds before the range check.
        /// </summary>
        private string GetMountCount()
        {
            return @"
select *
,AVG(DiffTime) OVER( partition by MachineName) as Average
,STDEV(DiffTime) OVER(partition by MachineName) as StandardDeviation
from (
select *
from (
select AssemblyCount
,[Mount Date]
,[MachineName]
,[Application]
,Operator
,Remount
,Position
,[Assembly ID]
,[Component ID]
,[Assembly Configuration]
,[Component Name]
,DiffTime
,formatDate
,case when DiffTime <(AVG(DiffTime) OVER(partition by MachineName)-STDEV(DiffTime) OVER(partition by MachineName))
OR DiffTime >(AVG(DiffTime) OVER(partition by MachineName)*2)
then 0 else 1 end as [remove]
from (
select 
row_number() over(partition by md.AssemblyID order by md.MountTimeStamp) AssemblyCount,
	md.MountTimeStamp as [Mount Date]
	,m.MachineName as [MachineName]
	,m.ApplicationType as [Application]
	,md.Operator
	,md.Remount
	,md.Position
	,md.AssemblyID as [Assembly ID]
	,md.ComponentID as [Component ID]
	,aconf.Name [Assembly Configuration]
	,asub.ComponentTypeName [Component Name]
,DATEDIFF(SECOND,lag(md.MountTimeStamp,1,NULL) Over(partition by md.MachineNumber order by md.MountTimeStamp ),md.MountTimeStamp) as DiffTime
,DATEADD(s,DATEDIFF(SECOND,lag(md.MountTimeStamp,1,NULL) Over(partition by md.MachineNumber order by md.MountTimeStamp ),md.MountTimeStamp),'1/1/1900') as formatDate
from MountData md
left join Machines m on md.AARShopCode = m.AARShopCode AND m.MachineNumber = md.MachineNumber
left join Assemblies a on md.AssemblyID = a.ComponentID
left join AssemblyConfigurations aconf on aconf.ID = a.AssemblyConfiguration

left join AssemblySubcomponents asub on asub.ComponentID = md.ComponentID
where
(Cast(Convert(varchar(20), md.MountTimeStamp, 20) as datetime) >= @StartDateTime)
AND (CAST(Convert(varchar(20), md.MountTimeStamp, 20) as DateTime) <= @EndDateTime)
and (md.MachineNumber = @MachineNumber)     
) as firstQuery 
where AssemblyCount =1
) as secondQuery 
--where remove=1
) as thirdQuery
order by [Mount Date], [Assembly ID]";
        }

        /// <summary>
        /// Demount query, built the same way as the mount query: seconds since the previous demount
        /// per machine name, one row per assembly and machine, outliers flagged 0, and per-machine
        /// average and deviation added in the outer select. Only machines whose application type is
        /// Component Demount are included, and the '[System]' machine is reported as 'Shop
        /// Manager'.
        /// </summary>
        private string GetDemountCount()
        {
            return @"
select *
,AVG(DiffTime) OVER( partition by MachineName) as Average
,STDEV(DiffTime) OVER(partition by MachineName) as StandardDeviation
from (
select *
from (
select AssemblyCount
, [assemblyId]
, DemountDate
,Position
,MachineName
,configurationName
,[CID]
,DiffTime
,formatDate
,case when DiffTime <(AVG(DiffTime) OVER(partition by MachineName)-STDEV(DiffTime) OVER(partition by MachineName)) 
OR DiffTime >(AVG(DiffTime) OVER(partition by MachineName)*2) 
then 0 else 1 end as [remove]
from (
select 
row_number() over(partition by a.componentID, m.MachineNumber order by a.componentID) AssemblyCount
,a.ComponentID as [assemblyId]
,dd.DemountDate
, dd.Position
,	case when m.MachineName = '[System]' then 'Shop Manager' else m.MachineName end as MachineName
,	case when m.ApplicationType is null AND m.MachineName = '[System]' then 'Shop Manager'  else m.ApplicationType  end Application
,	dd.Operator
,	aconf.Name as configurationName
,	case when c.CID is null then '' else c.CID end as [CID]
,DATEDIFF(SECOND,lag(dd.DemountDate,1,NULL) Over(partition by MachineName order by DemountDate ),dd.DemountDate) as DiffTime
,DATEADD(s,DATEDIFF(SECOND,lag(dd.DemountDate,1,NULL) Over(partition by MachineName order by DemountDate ),dd.DemountDate),'1/1/1900') as formatDate
from DemountData dd
	join Assemblies a on a.ComponentID = dd.AssemblyID
	join Components c on c.ID = dd.AssemblyID
	left join AssemblyConfigurations aconf on aconf.ID = a.AssemblyConfiguration
	left join Machines m on dd.AARShopCode = m.AARShopCode AND dd.MachineNumber = m.MachineNumber	
	where
(CAST(CONVERT(varchar(20), dd.DemountDate, 20) as DateTime) >= @StartDateTime) 
AND (CAST(CONVERT(varchar(20), dd.DemountDate, 20) as DateTime) <= @EndDateTime)
and (dd.MachineNumber  = @MachineNumber)
and m.ApplicationType = 'Component Demount'
) as firstQuery 
where AssemblyCount =1) as secondQuery 
--where remove=1
) as thirdQuery
order by  DemountDate
";
        }

        private string GetComponentInspectionCount()
        {
            return @"
select *
,AVG(DiffTime) OVER( partition by [Inspection Name]) as Average
,STDEV(DiffTime) OVER(partition by [Inspection Name]) as StandardDeviation
from (
select *
from (
select 
[InspectionDefinitionId]
,[InspectionID]
, [AssembyID]
,Shift
,[InspectionDate]
,[InspectedBy]
,[Inspection Name]
,[Configuration Type]
,ApplicationType
,MachineName
,CID
,DiffTime
,formatDate
,case when DiffTime <(AVG(DiffTime) OVER(partition by [Inspection Name])-STDEV(DiffTime) OVER(partition by [Inspection Name])) 
OR DiffTime >(AVG(DiffTime) OVER(partition by [Inspection Name])*2) 
then 0 else 1 end as [remove]
from (
select 
cid.Id as [InspectionDefinitionId]
,ci.Id as [InspectionID]
,c.Id [AssembyID]
,ci.Shift
,ci.Timestamp [InspectionDate]
,ci.UserName [InspectedBy]
,cid.Name [Inspection Name]
,c.ComponentTypeName as [Configuration Type]
,m.ApplicationType
,m.MachineName
,c.CID
,DATEDIFF(SECOND,lag(ci.Timestamp,1,NULL) Over(partition by cid.Name  order by ci.Timestamp ),ci.Timestamp) as DiffTime
,DATEADD(s,DATEDIFF(SECOND,lag(ci.Timestamp,1,NULL) Over(partition by cid.Name  order by ci.Timestamp ),ci.Timestamp),'1/1/1900') as formatDate
from ComponentInspections ci
left join ComponentInspectionDefinitions cid on cid.Id = ci.ComponentInspectionDefinitionId
left join Components c on ci.ComponentId = c.ID
left join AssemblyInspectionSubInspections asub on ci.Id = asub.ComponentInspectionId
left join Machines m on m.MachineNumber = ci.MachineNumber

where
asub.AssemblyInspectionId is null -- not part of an assembly inspection
and (Cast(Convert(varchar(20), ci.Timestamp, 20) as datetime) >= @StartDateTime)
AND (CAST(Convert(varchar(20), ci.Timestamp, 20) as DateTime) <= @EndDateTime)
and (m.MachineNumber  = @MachineNumber)
and ApplicationType= 'Component Inspection'
) as firstQuery 
) as secondQuery 
where [InspectionDefinitionId]=@InspectionId
) as thirdQuery
order by  [InspectionDate],[AssembyID]";
        }

        private string GetAssemblyInspectionCount()
        {
            return @"
            select *
,AVG(DiffTime) OVER( partition by [Inspection Name]) as Average
,STDEV(DiffTime) OVER(partition by [Inspection Name]) as StandardDeviation
from (
select *
from (
select 
AssemblyCount
,[InspectionDefinitionId]
,[InspectionID]
, [AssembyID]
,Shift
,[InspectionDate]
,[InspectedBy]
,[Inspection Name]
,[Configuration Type]
,ApplicationType
,MachineName
,CID
,DiffTime
,formatDate
,case when DiffTime <(AVG(DiffTime) OVER(partition by [Inspection Name])-STDEV(DiffTime) OVER(partition by [Inspection Name])) 
OR DiffTime >(AVG(DiffTime) OVER(partition by [Inspection Name])*2) 
then 0 else 1 end as [remove]from (
select 
row_number() over(partition by ai.AssemblyId order by ai.AssemblyId) AssemblyCount,
aid.Id as [InspectionDefinitionId]
,ai.Id as [InspectionID]
,ai.AssemblyId [AssembyID]
,ai.Shift
,ai.Timestamp [InspectionDate]
,ai.UserName [InspectedBy]
,aid.Name [Inspection Name]
,ac.Name as [Configuration Type]
,m.ApplicationType
,m.MachineName
,cid.CID
,DATEDIFF(SECOND,lag(ai.Timestamp,1,NULL) Over(partition by aid.Name  order by ai.Timestamp ),ai.Timestamp) as DiffTime
,DATEADD(s,DATEDIFF(SECOND,lag(ai.Timestamp,1,NULL) Over(partition by aid.Name  order by ai.Timestamp ),ai.Timestamp),'1/1/1900') as formatDate
from AssemblyInspections ai
left join AssemblyInspectionDefinitions aid on aid.Id = ai.AssemblyInspectionDefinitionId
left join Assemblies a on ai.AssemblyId = a.ComponentID
left join AssemblyConfigurations ac on ac.id = a.AssemblyConfiguration 
--left join AssemblyInspectionSubInspections asub on ai.Id = asub.AssemblyInspectionId
left join Machines m on m.MachineNumber = ai.MachineNumber
left join Components cid on a.ComponentID = cid.id

where
(Cast(Convert(varchar(20), ai.Timestamp, 20) as datetime) >= @StartDateTime)
AND (CAST(Convert(varchar(20), ai.Timestamp, 20) as DateTime) <= @EndDateTime)
and (m.MachineNumber = @MachineNumber)
and ApplicationType= 'Component Inspection'
) as firstQuery 
) as secondQuery 
where [InspectionDefinitionId]=@InspectionId
) as thirdQuery
order by [InspectionDate],[AssembyID]";
        }

        #endregion
    }
}
