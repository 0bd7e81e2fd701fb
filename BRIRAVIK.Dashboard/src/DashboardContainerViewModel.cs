/*
 * Holds a list of dashboards, tracks which one is selected, and exposes commands to export, copy
 * and manage them, and turns the whole set into XML and back. A new list goes through the
 * Dashboards setter, which unhooks change handlers from the old list and selects the first entry.
 * AfterDashboardsDeserialized or LoadDefaultDashboards then hooks each dashboard's events, so that
 * any change other than an edit-mode toggle is re-raised as a change of Dashboards. FromXML tries
 * the DataContractSerializer first and falls back to the XmlSerializer, and accepts either a bare
 * dashboard list or a whole container. Plugins are loaded before any dashboards are attached or
 * read.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using ALRATRA.Logging;
using BRIRAVIK.Dashboard.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Navigation;
using BRIRAVIK.Services.Resources;

namespace BRIRAVIK.Dashboard
{
    public class DashboardContainerViewModel : INavigateViewModel, INotifyPropertyChanged
    {
        #region INotifyPropertyChanged

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Exceptions thrown by subscribers are logged here rather than passed back to the
            // setter that raised the change.
            try
            {
                // The handler is copied to a local so that a subscriber leaving between the null
                // check and the call cannot cause a null call.
                var handler = PropertyChanged;
                if (handler != null) handler(this, new PropertyChangedEventArgs(propertyName));
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
        }

        #endregion

        public DashboardList Dashboards
        {
            get { return _dashboards; }
            set
            {
                // Assigning the same list again does nothing, so the selection is not reset.
                if (Equals(value, _dashboards)) return;
                if (_dashboards != null)
                {
                    // Handlers come off the outgoing dashboards so they stop re-raising Dashboards
                    // changes. Handlers for the new list are attached separately, by
                    // AfterDashboardsDeserialized or LoadDefaultDashboards.
                    foreach (var dashboard in _dashboards)
                    {
                        dashboard.DashboardWidgetsChanged -= DashboardWidgetsChanged;
                        dashboard.PropertyChanged -= OnDashboardChanged;
                    }
                }
                _dashboards = value;
                OnPropertyChanged();
                // Every new list selects its first dashboard, or null for a null or empty list.
                // This runs the SelectedDashboard setter with its edit-mode prompt and background
                // refresh.
                SelectedDashboard = _dashboards != null ? _dashboards.FirstOrDefault() : null;
            }
        }

        [IgnoreDataMember]
        public Dashboard SelectedDashboard
        {
            get { return _selectedDashboard; }
            set
            {
                // Selecting the current dashboard again does nothing and starts no refresh.
                if (Equals(value, _selectedDashboard)) return;

                // warn that exiting Edit Mode is about to occur
                var oldValue = _selectedDashboard;
                // The prompt appears only when the dashboard being left is in edit mode and still
                // belongs to the current list.
                if (oldValue != null && oldValue.EditMode && Dashboards.Contains(oldValue))
                {
                    if (
                        ServiceLocator.Instance.GetService<IDialogService>()
                                      .ShowMessageBox(
                                          "Switching dashboards will exit Edit Mode on the current dashboard." +
                                          Environment.NewLine + "Continue?", "Warning",
                                          new[] {"Continue", "Cancel"}, MessageDialogIcon.Warning) == "Cancel")
                    {
                        // On Cancel the field is cleared first, so the equality check does not
                        // stop the nested assignment below. That assignment restores the old
                        // dashboard without prompting, because its own old value is null. It also
                        // raises PropertyChanged, so a bound selector moves back to the old
                        // dashboard.
                        _selectedDashboard = null;
                        SelectedDashboard = oldValue;
                        return;
                    }
                    // On Continue the old dashboard leaves edit mode before the new one becomes
                    // current.
                    oldValue.EditMode = false;
                }

                // The refresh that follows is started without waiting, so the setter returns at
                // once; the lambda reads the field when it runs.
                _selectedDashboard = value;
                OnPropertyChanged();

                // refresh dashboard widgets on background thread
                Task.Run(() => { _selectedDashboard?.RefreshAll(); });
            }
        }

        /// <summary>
        /// Loads the plugins, then assigns the list through the setter, which selects its first
        /// dashboard.
        /// </summary>
        public DashboardContainerViewModel(DashboardList dashboards)
        {
            //Load Plugins
            DashboardPluginManager.Instance.LoadPlugins();
            Dashboards = dashboards;
        }

        /// <summary>
        /// Leaves Dashboards null. FromXML uses this constructor and then assigns the parsed list,
        /// and it is also the empty result when loading fails.
        /// </summary>
        internal DashboardContainerViewModel()
        {
            //Load Plugins
            DashboardPluginManager.Instance.LoadPlugins();
        }

        /// <summary>
        /// With true, one default dashboard is built; with false, Dashboards stays null.
        /// </summary>
        public DashboardContainerViewModel(bool createDefaultDashboard)
        {
            //Load Plugins
            DashboardPluginManager.Instance.LoadPlugins();
            if (createDefaultDashboard)
                LoadDefaultDashboards();
        }

        /// <summary>
        /// Handlers are removed before they are added again, so each dashboard keeps a single
        /// subscription to each event even if this runs on an existing list.
        /// </summary>
        private void LoadDefaultDashboards()
        {
            if (Dashboards != null)
            {
                foreach (var d in Dashboards)
                {
                    d.PropertyChanged -= OnDashboardChanged;
                    d.DashboardWidgetsChanged -= DashboardWidgetsChanged;
                }
            }

            //Load Default Dashboard
            if (Dashboards == null)
            {
                // Assigning through the setter selects this "Main" dashboard, which has 8 columns,
                // 4 rows and the empty Guid as its id.
                Dashboards = new DashboardList
                {
                    new Dashboard
                    {
                        Name = "Main",
                        ColumnCount = 8,
                        RowCount = 4,
                        Id = Guid.Empty,
                    }
                };
            }

            foreach (var d in Dashboards)
            {
                d.PropertyChanged += OnDashboardChanged;
                d.DashboardWidgetsChanged += DashboardWidgetsChanged;
            }
        }

        /// <summary>
        /// Edit-mode toggles are not reported as a change of Dashboards; any other property change
        /// of a dashboard is.
        /// </summary>
        private void OnDashboardChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != "EditMode")
                OnPropertyChanged("Dashboards");
        }

        /// <summary>
        /// Any change to a dashboard's widget set is re-raised as a change of Dashboards.
        /// </summary>
        private void DashboardWidgetsChanged(object sender, Dashboard dashboard)
        {
            OnPropertyChanged("Dashboards");
        }

        /// <summary>
        /// Must run after each load or replacement of the list. It hooks each dashboard's events
        /// and restores each widget's link back to its dashboard, which neither serializer keeps
        /// because Widget.Dashboard is marked XmlIgnore and IgnoreDataMember. Running it twice on
        /// the same list subscribes the handlers twice.
        /// </summary>
        private void AfterDashboardsDeserialized()
        {
            foreach (var d in Dashboards)
            {
                d.PropertyChanged += OnDashboardChanged;
                d.DashboardWidgetsChanged += DashboardWidgetsChanged;
                foreach (var widget in d.Widgets)
                {
                    // Failures are caught per widget, so a widget that fails to initialize is
                    // logged and the rest still load.
                    try
                    {
                        // The dashboard link is set before AfterDeserialized, so the widget can
                        // reach its dashboard while it initializes.
                        widget.Dashboard = d;
                        widget.AfterDeserialized();

                        // A missing title becomes the type name plus the number of widgets of that
                        // type on the dashboard. The number is the total, not a position, so three
                        // untitled QueryWidget instances all get "QueryWidget 3".
                        if (widget.Title == null)
                        {
                            widget.Title = string.Format("{0} {1}", widget.GetType().Name,
                                                         d.Widgets.Count(w => widget.GetType() == w.GetType()));
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.LogException(exception);
                    }
                }
            }
        }

        #region ExportDashboards

        /// <summary>
        /// Each command is created on first access and cached in its field; IgnoreDataMember keeps
        /// the commands out of the serialized container.
        /// </summary>
        [IgnoreDataMember]
        public DelegateCommand ExportDashboardsCommand
        {
            get
            {
                return _exportDashboardsCommand ??
                       (_exportDashboardsCommand = new DelegateCommand(ExportDashboardsExecute, CanExportDashboards));
            }
        }


        bool CanExportDashboards(object obj)
        {
            return true;
        }

        void ExportDashboardsExecute(object obj)
        {
            // Acts only when the command parameter is a Dashboard; any other parameter is ignored.
            var dashboard = obj as Dashboard;
            if (dashboard != null)
            {
                try
                {
                    // The filter pairs a label and a pattern around the pipe, so the dialog offers
                    // a single XML choice.
                    var fileDialog = new SaveFileDialog
                    {
                        Title = "Export " + dashboard.Name,
                        FileName = dashboard.Name,
                        AddExtension = true,
                        CheckPathExists = true,
                        DefaultExt = ".xml",
                        OverwritePrompt = true,
                        Filter = "*.xml| *.xml"
                    };

                    // Closing the dialog without OK writes nothing.
                    if (fileDialog.ShowDialog() != DialogResult.OK) return;

                    // The single dashboard is written as a one-item DashboardList.
                    var dashboards = new List<Dashboard> {dashboard};
                    var dashboardList = new DashboardList(dashboards);

                    // IncludeTypes is passed as the known types so that widget subclasses can be
                    // written inside the list.
                    var serializer = new DataContractSerializer(dashboardList.GetType(),
                                                                DashboardList.IncludeTypes.ToArray());

                    var xmlWriteSettings = new XmlWriterSettings {Indent = true};

                    using (var writer = XmlWriter.Create(fileDialog.FileName, xmlWriteSettings))
                    {
                        serializer.WriteObject(writer, dashboardList);
                    }
                }
                catch (Exception exception)
                {
                    // Errors from the dialog, the file or the serializer are logged and not shown
                    // to the user.
                    Logger.LogException(exception);
                }
            }
        }

        #endregion

        #region Copy Dashboard

        [IgnoreDataMember]
        public DelegateCommand CopyDashboardsCommand
        {
            get
            {
                return _copyDashboardsCommand ??
                       (_copyDashboardsCommand = new DelegateCommand(CopyDashboardsExecute, CanCopyDashboards));
            }
        }


        bool CanCopyDashboards(object obj)
        {
            return true;
        }

        void CopyDashboardsExecute(object obj)
        {
            // Acts only when the command parameter is a Dashboard.
            var dashboard = obj as Dashboard;
            if (dashboard != null)
            {
                try
                {
                    // The copy gets a new Guid and a name prefixed with "Copy-", and it is
                    // editable whatever the source's setting. Grid size and the unused-row setting
                    // are carried over.
                    var copy = new Dashboard()
                    {
                        Id = Guid.NewGuid(),
                        Name = "Copy-" + dashboard.Name,
                        RowCount = dashboard.RowCount,
                        ColumnCount = dashboard.ColumnCount,
                        RemoveUnsedRowsAndColumns = dashboard.RemoveUnsedRowsAndColumns,
                        Widgets = new ObservableCollection<Widget>(),
                        Editable = true,
                    };
                    // The widgets come from an XML round trip of the source, so they are new
                    // objects and the source keeps its own. Each one is linked to the copy before
                    // AfterDeserialized, so it initializes against its new dashboard.
                    foreach (var widget in Dashboard.FromXML(dashboard.ToXML()).Widgets)
                    {
                        widget.Dashboard = copy;
                        copy.Widgets.Add(widget);
                        widget.AfterDeserialized();
                    }
                    // The copy is added at the end of the list and is not selected. Refresh below
                    // reloads only the dashboard that is currently selected.
                    Dashboards.Add(copy);

                    // Adding to the list does not go through the Dashboards setter, and the copy
                    // has no handlers attached, so the change is raised here by hand.
                    OnPropertyChanged("Dashboards");

                    Refresh();
                }
                catch (Exception exception)
                {
                    Logger.LogException(exception);
                }
            }
        }

        #endregion

        #region ManageDashboards

        [IgnoreDataMember]
        public DelegateCommand ManageDashboardsCommand
        {
            get
            {
                return _manageDashboardsCommand ??
                       (_manageDashboardsCommand =
                        new DelegateCommand(ManageDashboardsExecute, CanManageDashboards));
            }
        }


        bool CanManageDashboards(object obj)
        {
            return true;
        }

        void ManageDashboardsExecute(object obj)
        {
            try
            {
                // The dialog edits a deep copy made by an XML round trip, so cancelling leaves the
                // live dashboards untouched. Editable is copied over by index, which relies on the
                // copy having the same order and count as Dashboards.
                var dashboardList = DashboardList.FromXML(Dashboards.ToXML());
                for (var i = 0; i < dashboardList.Count; i++) dashboardList[i].Editable = Dashboards[i].Editable;
                var vm = new ManageDashboardsViewModel(dashboardList);
                var result = ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm,
                                                                                             new
                                                                                                 ManageDashboardsDialog());
                // A null dialog result is treated the same as OK.
                if (result ?? true)
                {
                    // The setter unhooks the old dashboards and selects the first new one.
                    // AfterDashboardsDeserialized then hooks the new dashboards and relinks their
                    // widgets.
                    Dashboards = dashboardList;
                    AfterDashboardsDeserialized();
                    Refresh();
                }
            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
                // Unlike the other commands, a failure here is also reported to the user.
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
                    ResourceStrings.FailedToLoadDashboard,
                    ResourceStrings.ErrorOccurred,
                    MessageDialogIcon.Error);
            }
        }

        #endregion


        /// <summary>
        /// Serializes the whole container with the data contract serializer and returns the UTF-8
        /// XML as a string; members marked IgnoreDataMember are left out.
        /// </summary>
        public string ToXML()
        {
            // create xml output
            using (var memoryStream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(GetType(), DashboardList.IncludeTypes);
                // CloseOutput is false, so closing the writer leaves the memory stream open to be
                // read back.
                using (var writer = XmlWriter.Create(memoryStream,
                                                     new XmlWriterSettings
                                                     {
                                                         Indent = true,
                                                         Encoding = Encoding.UTF8,
                                                         CloseOutput = false
                                                     }))
                {
                    serializer.WriteObject(writer, this);
                    // Closing the writer flushes its buffer, so the stream holds the complete XML
                    // before it is rewound and read.
                    writer.Close();
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    using (var reader = new StreamReader(memoryStream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
        }

        /// <summary>
        /// Accepts two shapes: text containing "ArrayOfDashboard" is read as a bare DashboardList
        /// and wrapped in a new container, and anything else is read as a serialized container. If
        /// the data contract path fails, the XmlSerializer is tried with an explicit type list. If
        /// that also fails, the user sees an error and gets an empty container whose Dashboards is
        /// null.
        /// </summary>
        public static DashboardContainerViewModel FromXML(string xml)
        {
            // The same surrogate and resolver are handed to both data contract serializers below.
            var contractResolver = new DashboardContractResolver();
            var surrogate = new DashboardSurrogate();
            //Load Plugins before the widgets are read: a plugin widget looks its plugin up as it is read
            DashboardPluginManager.Instance.LoadPlugins();

            try
            {
                //6 using datacontractserializer
                if (xml.Contains("ArrayOfDashboard"))
                {
                    //This is a dashboards xml, parse as a dashboardlist
                    xml = xml.Replace("ShopManager.ViewModel", "BRIRAVIK.Dashboard");
                    // Text that contains "utf-8" is turned into UTF-8 bytes, and any other text
                    // into UTF-16 bytes, before it is handed to the reader.
                    using (var stream = new MemoryStream(xml.Contains("utf-8")
                                                             ? Encoding.UTF8.GetBytes(xml)
                                                             : Encoding.Unicode.GetBytes(xml)))
                    {
                        // The arguments allow any number of objects in the graph, keep extension
                        // data and do not preserve object references.
                        var serializer = new DataContractSerializer(typeof (DashboardList), DashboardList.IncludeTypes,
                                                                    int.MaxValue, false, false, surrogate,
                                                                    contractResolver);
                        stream.Seek(0, SeekOrigin.Begin);
                        var dashboardList = (DashboardList) serializer.ReadObject(stream);
                        // The parsed items are copied into a new DashboardList and assigned
                        // through the setter, which selects the first dashboard.
                        var newContainer = new DashboardContainerViewModel {Dashboards = new DashboardList(dashboardList)};
                        newContainer.AfterDashboardsDeserialized();

                        return newContainer;
                    }
                }
                using (var stream = new MemoryStream(xml.Contains("utf-8")
                                                         ? Encoding.UTF8.GetBytes(xml)
                                                         : Encoding.Unicode.GetBytes(xml)))
                {
                    var serializer = new DataContractSerializer(typeof (DashboardContainerViewModel),
                                                                DashboardList.IncludeTypes, int.MaxValue,
                                                                false, false, surrogate, contractResolver);
                    stream.Seek(0, SeekOrigin.Begin);
                    var container = (DashboardContainerViewModel) serializer.ReadObject(stream);
                    container.AfterDashboardsDeserialized();

                    return container;
                }
            }
            catch (Exception exception)
            {
                // Any exception from the data contract path lands here, from either branch.
                Logger.LogError("Unable to create DashboardContainer using DataContractSerializer.  Attempting XmlSerializer.");
                Logger.LogException(exception);
                try
                {
                    // The XmlSerializer gets no resolver here, so every widget subtype it may meet
                    // is listed explicitly.
                    var types = new List<Type>()
                        {
                            typeof (Widget),
                            typeof (WidgetPosition),
                            typeof (WidgetSize),
                            typeof (Dashboard),
                            typeof (QueryWidget),
                            typeof (QueryCountWidget),
                            typeof (PieChartWidget),
                            typeof (BarChartWidget),
                            typeof (ColumnChartWidget),
                            typeof (PluginWidget),
                            typeof (OeeDashboardWidget),
                            typeof (HtmlWidget),
                            typeof(ImageWidget),
                            typeof(StaticTextWidget),
                            typeof(DateTimeOffset)
                        };

                    // A type whose name contains "ReportList" is added only if
                    // DashboardList.IncludeTypes has one.
                    var report = DashboardList.IncludeTypes.FirstOrDefault(t => t.Name.Contains("ReportList"));
                    if (report != null)
                    {
                        types.Add(report);
                    }

                    //Add Plugins
                    var plugins = DashboardPluginManager.Instance.DashboardWidgetPlugins?.Select(p => p.Value.GetType()).ToList();
                    // Plugin widget types are added when plugins are loaded; a null plugin map
                    // adds none.
                    if (plugins != null && plugins.Any())
                        types.AddRange(plugins);

                    // The same shape test and namespace replacement as in the first attempt.
                    if (xml.Contains("ArrayOfDashboard"))
                    {
                        //This is a dashboards xml, parse as a dashboardlist
                        xml = xml.Replace("ShopManager.ViewModel", "BRIRAVIK.Dashboard");
                        var stringreader = new StringReader(xml);
                        var serializer = new XmlSerializer(typeof(DashboardList), types.ToArray());
                        var dl = serializer.Deserialize(stringreader) as DashboardList;
                        var newContainer = new DashboardContainerViewModel { Dashboards = new DashboardList(dl) };
                        newContainer.AfterDashboardsDeserialized();

                        return newContainer;
                    }
                    else
                    {
                        //This is a dashboard container, load it as a normal instance
                        var stringreader = new StringReader(xml);
                        var serializer = new XmlSerializer(typeof(DashboardContainerViewModel), types.ToArray());
                        // If the cast fails, dc is null and that null is returned without further
                        // setup.
                        var dc = serializer.Deserialize(stringreader) as DashboardContainerViewModel;
                        dc?.AfterDashboardsDeserialized();


                        return dc;
                    }
                }
                catch (Exception)
                {
                    Logger.LogError("Unable to load DashboardContainer.");
                    Logger.LogException(exception);
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(
                        ResourceStrings.FailedToLoadDashboard,
                        ResourceStrings.ErrorOccurred,
                        MessageDialogIcon.Error);

                    // The fallback container has no dashboards, and its Dashboards is null.
                    return new DashboardContainerViewModel();
                }
            }
          
        }

        #region INavigateViewModel

        /// <summary>
        /// Navigation away is never blocked.
        /// </summary>
        bool INavigateViewModel.CanNavigateAway(INavigateViewModel newViewModel)
        {
            return true;
        }

        public event EventHandler Navigated;

        /// <summary>
        /// There is no navigation history: back and forward are never offered, and Back and Forward
        /// do nothing.
        /// </summary>
        public bool CanGoBack()
        {
            return false;
        }

        public void Back()
        {
        }

        public bool CanGoForward()
        {
            return false;
        }

        public void Forward()
        {
        }

        //refresh dashboard content
        public void Refresh()
        {
            // Refreshes only the selected dashboard, on the calling thread; errors are logged.
            try
            {
                SelectedDashboard?.RefreshAll();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        #endregion

        public void Reset()
        {
        }


        /// <summary>
        /// Each dashboard is unhooked from this container and taken out of edit mode.
        /// </summary>
        public void Dispose()
        {
            if (Dashboards != null)
            {
                foreach (var d in Dashboards)
                {
                    d.PropertyChanged -= OnDashboardChanged;
                    d.DashboardWidgetsChanged -= DashboardWidgetsChanged;
                    //turn off edit;ing
                    d.EditMode = false;
                }
            }
        }


        private DashboardList _dashboards;
        private Dashboard _selectedDashboard;
        private DelegateCommand _exportDashboardsCommand;
        private DelegateCommand _copyDashboardsCommand;
        private DelegateCommand _manageDashboardsCommand;
    }
}
