/*
 * Models one dashboard as a grid of RowCount by ColumnCount cells in which widgets sit at a
 * position with a row and column span. Placeholders for every cell are rebuilt whenever the grid
 * size changes or a widget is added, and edit mode can grow the grid by a spare row and column,
 * then trim it back. The add, configure and remove commands go through dialogs from the service
 * locator and raise DashboardWidgetsChanged after changes are kept. ToXML and FromXML store the
 * dashboard with the data contract serializer; reading falls back to XmlSerializer if the data
 * contract read fails.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Threading.Tasks;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Serialization;
using ALRATRA;
using BRIRAVIK.Common;
using BRIRAVIK.Dashboard.Annotations;
using BRIRAVIK.Data;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.ViewModels;
using DelegateCommand = BRIRAVIK.Common.DelegateCommand;
namespace BRIRAVIK.Dashboard
{
    public class Dashboard : INotifyPropertyChanged
    {
        /// <summary>
        /// The grid starts at 4 rows by 8 columns, and ScrollInterval defaults to 30.
        /// </summary>
        private int _rowCount = 4;
        private int _columnCount = 8;
        private bool _editMode;
        private int? _scrollInterval=30;
        /// <summary>
        /// These placeholders are derived from the grid and widgets by RefreshWidgetPlaceholders,
        /// so both XML and data contract serialization leave them out.
        /// </summary>
        [XmlIgnore]
        [IgnoreDataMember]
        public ObservableCollection<WidgetPlaceholder> WidgetPlaceholders { get; set; } = new ObservableCollection<WidgetPlaceholder>();
        private ObservableCollection<Widget> _widgets= new ObservableCollection<Widget>();
        private DelegateCommand _startEditingCommand;
        private DelegateCommand _stopEditingCommand;
        private DelegateCommand _addWidgetCommand;
        private DelegateCommand _configureWidgetCommand;
        private DelegateCommand _removeWidgetCommand;
        private bool _removeUnsedRowsAndColumns=false;
        private bool _editable=false;
        public Guid Id { get; set; }

        private string _name;
        private int _position;

        public string Name
        {
            get { return _name; }
            set
            {
                if (Equals(_name, value)) return;
                _name = value;
                OnPropertyChanged();
            }
        }

        public int RowCount
        {
            get { return _rowCount; }
            set
            {
                if (value == _rowCount) return;
                _rowCount = value;
                OnPropertyChanged();
                // Every change rebuilds all placeholders, so the RowCount++ and ColumnCount++ in
                // EditMode each trigger a full rebuild.
                RefreshWidgetPlaceholders();
            }
        }

        public int ColumnCount
        {
            get { return _columnCount; }
            set
            {
                if (value == _columnCount) return;
                _columnCount = value;
                OnPropertyChanged();
                RefreshWidgetPlaceholders();
            }
        }

        public bool RemoveUnsedRowsAndColumns
        {
            get { return _removeUnsedRowsAndColumns; }
            set
            {
                if (Equals(value, _removeUnsedRowsAndColumns)) return;
                _removeUnsedRowsAndColumns = value;
                OnPropertyChanged();
            }
        }

       
        [XmlIgnore]
        [IgnoreDataMember]
        public bool Editable
        {
            get => _editable;
            set
            {
                if (value == _editable) return;
                _editable = value;
                OnPropertyChanged();
            }
        }

        public int? ScrollInterval
        {
            get => _scrollInterval;
            set
            {
                if (value == _scrollInterval) return;
                _scrollInterval = value;
                OnPropertyChanged();
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public bool EditMode
        {
            get { return _editMode; }
            set
            {
                if (value == _editMode) return;
                _editMode = value;
                OnPropertyChanged();

                // With trimming on, entering edit mode adds one spare row and column so a widget
                // can be placed past the current extent, and leaving trims back to the widgets'
                // extent. Example: widgets reaching row 3 and column 5 turn a 3x5 grid into 4x6
                // while editing and back to 3x5 afterwards.
                if (_editMode)
                {
                    if (RemoveUnsedRowsAndColumns)
                    {
                        RowCount++;
                        ColumnCount++;
                    }
                    RefreshWidgetPlaceholders();
                }
                else
                {
                    if (RemoveUnsedRowsAndColumns)
                    {
                        RemoveUnusedRowsAndColumns();
                    }
                }
                // Lets bound buttons query CanExecute again after each mode change.
                AddWidgetCommand.RaiseCanExecuteChanged();
                RemoveWidgetCommand.RaiseCanExecuteChanged();
                ConfigureWidgetCommand.RaiseCanExecuteChanged();

            }
        }

        public ObservableCollection<Widget> Widgets
        {
            get { return _widgets; }
            set
            {
                if (Equals(value, _widgets)) return;
                _widgets = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Builds one placeholder per cell in row-major order and marks a cell Occupied when any
        /// widget's span covers it; a 4x8 grid gives 32 placeholders.
        /// </summary>
        private void RefreshWidgetPlaceholders()
        {

            WidgetPlaceholders.Clear();
            for (int r = 0; r < RowCount; r++)
            {
                for (int col = 0; col < ColumnCount; col++)
                {
                    WidgetPlaceholders.Add(new WidgetPlaceholder() {Row = r, Column = col,Occupied= IsOccupied(new WidgetPosition(col,r),new WidgetSize(1,1))});

                }
            }
        }

        /// <summary>
        /// Starts each widget's Refresh on the thread pool without waiting, so the method returns
        /// before any refresh finishes and refreshes may run at the same time.
        /// </summary>
        public void RefreshAll()
        {
            foreach (var widget in Widgets)
            {
                Task.Run(()=>widget.Refresh());
            }
        }

        /// <summary>
        /// Removes the Reports entry from the static widget type list shared by every
        /// AddWidgetViewModel, so once removed it stays out of later add dialogs in this process.
        /// The name test is lower-cased, so names such as Shop or METRIX also match.
        /// </summary>
        public void RemoveReportWidget()
        {
            var reportWidget = AddWidgetViewModel.WidgetTypes.FirstOrDefault(w => w.Name == "Reports");
            if (reportWidget != null && (MachineSettings.MachineNumber >= 900 || Name.ToLower().Contains("shop") || Name.ToLower().Contains("metrix")))
            {
                AddWidgetViewModel.WidgetTypes.Remove(reportWidget);
            }
        }

        #region Commands

        public DelegateCommand StartEditingCommand
        {
            get { return _startEditingCommand ?? (_startEditingCommand = new DelegateCommand(StartEditingExecute)); }
        }

        private void StartEditingExecute(object obj)
        {
            EditMode = true;
        }

        public DelegateCommand StopEditingCommand
        {
            get { return _stopEditingCommand ?? (_stopEditingCommand = new DelegateCommand(StopEditingExecute)); }
        }

        private void StopEditingExecute(object obj)
        {
            EditMode = false;
            OnDashboardWidgetsChanged(this);
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand AddWidgetCommand
        {
            get { return _addWidgetCommand ?? (_addWidgetCommand = new DelegateCommand(AddWidgetExecute, CanAddWidget)); }
        }

        private bool CanAddWidget(object obj)
        {
            return true;
        }

        /// <summary>
        /// Shows the type dialog, creates the chosen type with this dashboard as its constructor
        /// argument, sizes and places it, then opens the configure dialog. The widget joins Widgets
        /// only if that dialog is confirmed, and any exception is shown in a message box instead of
        /// propagating.
        /// </summary>
        private void AddWidgetExecute(object obj)
        {
            var vm = new AddWidgetViewModel();
            try
            {
                RemoveReportWidget();
                var dialog = ServiceLocator.Instance.GetService<IDialogService>();
                if (dialog.ShowDialog(vm, new AddWidgetDialog()) == true)
                {
                    // The selected type needs a public constructor that takes a Dashboard.
                    var newWidget = (Widget)Activator.CreateInstance(vm.SelectedType.Type, this);
                    if (newWidget.Size == null) newWidget.Size = new WidgetSize(1,1);
                    newWidget.Position = GetNextAvailablePosition(newWidget.Size);
                    // With no free cell, rows (or, with no column at all, a column) are added until
                    // one is free.
                    while (newWidget.Position == null)
                    {
                        if (ColumnCount < 1) ColumnCount++;
                        else RowCount++;
                        newWidget.Position = GetNextAvailablePosition(newWidget.Size);
                    }
                    // The title is numbered after the widgets of the same type: with two such
                    // widgets present it ends in 3.
                    newWidget.Title = $"{vm.SelectedType.Name} {Widgets.Count(w => vm.SelectedType.Type == w.GetType()) + 1}";
                    if (ConfigureWidget(newWidget))
                    {
                        Widgets.Add(newWidget);
                        // Placeholders are rebuilt so the new widget's cells show as occupied, and
                        // listeners are notified before the widget's first Refresh.
                        RefreshWidgetPlaceholders();

                        OnDashboardWidgetsChanged(this);
                        newWidget.Refresh();
                    }
                }
            }
            catch (Exception ex)
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.FailedToAddWidget + " (" + vm.SelectedType.Name + "): " + ex.Message, ResourceStrings.FailedToAddWidget, MessageDialogIcon.Error);
            }
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand ConfigureWidgetCommand
        {
            get { return _configureWidgetCommand ?? (_configureWidgetCommand = new DelegateCommand(ConfigureWidgetExecute, CanConfigureWidget)); }
        }

        private bool CanConfigureWidget(object obj)
        {
            return true;
        }

        /// <summary>
        /// Takes a snapshot copy of the widget through a data contract round trip before the dialog
        /// edits the live instance. On cancel the edited widget is disposed and replaced by the
        /// snapshot; on confirm it is kept and listeners are notified. Edit mode ends either way.
        /// </summary>
        private void ConfigureWidgetExecute(object obj)
        {
            var beforeWidget = obj as Widget;
            if (beforeWidget == null) return;
            Widget afterWidget = null;
            using (var memoryStream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(beforeWidget.GetType(), DashboardList.IncludeTypes);
                // CloseOutput false keeps the memory stream open after the writer closes, and
                // closing the writer flushes the XML before the stream is rewound and read back.
                using (var writer = XmlWriter.Create(memoryStream, new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8, CloseOutput = false }))
                {
                    serializer.WriteObject(writer, beforeWidget);
                    writer.Close();
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    afterWidget = (Widget)serializer.ReadObject(memoryStream);
                    afterWidget.AfterDeserialized();
                }
            }
            if (!ConfigureWidget(beforeWidget))
            {
                Widgets.Remove(beforeWidget);
                beforeWidget.Dispose();
                // The snapshot is appended to the end of Widgets instead of going back to the old
                // index. Its Dashboard link is set explicitly, and no DashboardWidgetsChanged is
                // raised on this path.
                Widgets.Add(afterWidget);
                beforeWidget = afterWidget;
                beforeWidget.Dashboard = this;
                beforeWidget.Refresh();
            }
            else
            {
                beforeWidget.Refresh();
                OnDashboardWidgetsChanged(this);
            }
            EditMode = false;

        }

        /// <summary>
        /// Returns true only when the dialog returns true. A null widget, or a cancelled or
        /// dismissed dialog, gives false.
        /// </summary>
        public bool ConfigureWidget(Widget widget)
        {
            if (widget == null) return false;
            var vm = new ConfigureWidgetViewModel(widget);
            return ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm, new ConfigureWidgetDialog()) == true;
        }

        [XmlIgnore]
        [IgnoreDataMember]
        public DelegateCommand RemoveWidgetCommand
        {
            get { return _removeWidgetCommand ?? (_removeWidgetCommand = new DelegateCommand(RemoveWidgetExecute, CanRemoveWidget)); }
        }
        [XmlIgnore]
        [IgnoreDataMember]
        public bool ExportAll
        {
            // All over an empty collection is true, so a dashboard without widgets reports
            // ExportAll as true.
            get => Widgets.All(d => d.ToBeExported);
            set
            {
                foreach (var d in Widgets)
                {
                    d.ToBeExported = value;
                }
                OnPropertyChanged();
            }
        }

        private bool CanRemoveWidget(object obj)
        {
            return true;
        }

        private void RemoveWidgetExecute(object obj)
        {
            var widget = obj as Widget;
            if (widget == null) return;
            // The widget is disposed before it leaves the collection, then listeners are notified.
            // Placeholders are not rebuilt here.
            widget.Dispose();
            Widgets.Remove(widget);
            OnDashboardWidgetsChanged(this);
        }
        #endregion
        /// <summary>
        /// Scans column by column, top to bottom within each column, and returns the first start
        /// cell whose span overlaps no widget, or null when none does. Only the start cell is kept
        /// inside RowCount and ColumnCount; the span is checked only for overlap. Example: with a
        /// 1x1 widget at column 0, row 0, a new 1x1 widget gets column 0, row 1.
        /// </summary>
        public WidgetPosition GetNextAvailablePosition(WidgetSize size)
        {
            for (var col = 0; col < ColumnCount; col++)
            {
                for (var r = 0; r < RowCount; r++)
                {
                    var p = new WidgetPosition(col, r);
                    if (!IsOccupied(p, size))
                    {
                        return p;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Tests rectangles for overlap with inclusive end cells. Example: a widget at column 2
        /// spanning 2 covers columns 2 and 3, and a probe at column 3 with span 1 overlaps because
        /// 2+2-1 &gt;= 3 and 2 &lt;= 3. The check skips refWidget, so a widget can be tested
        /// against the others, and widgets without a Position never count. A null size counts as
        /// 1x1.
        /// </summary>
        public bool IsOccupied(WidgetPosition p, WidgetSize s, Widget refWidget = null)
        {
            if (s == null) s = new WidgetSize(1, 1);
            return Widgets.Any(w => w != refWidget && w.Position!=null && w.Position.Column + w.Size.ColumnSpan - 1 >= p.Column &&
                                    w.Position.Column <= p.Column + s.ColumnSpan - 1 && 
            w.Position.Row + w.Size.RowSpan - 1 >= p.Row &&
                                    w.Position.Row <= p.Row + s.RowSpan - 1);
        }

        public event EventHandler<Dashboard> DashboardWidgetsChanged;

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        internal virtual void OnDashboardWidgetsChanged(Dashboard e)
        {
            DashboardWidgetsChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Shrinks the grid to the furthest row and column any widget reaches and never grows it;
        /// an empty dashboard is left unchanged. Example: a widget at row 2 spanning 2 rows gives 4
        /// rows. Every widget needs a Position here, and each shrink goes through the setters,
        /// which rebuild placeholders.
        /// </summary>
        public void RemoveUnusedRowsAndColumns()
        {
            if(!Widgets.Any())
                return;
            //Remove rows no longer used
            var rows = Widgets.Max(w => w.Position.Row + w.Size.RowSpan);
            if (RowCount > rows)
            {
                RowCount = rows;
            }
            //Remove columns if columns are no longer used
            var cols = Widgets.Max(w => w.Position.Column + w.Size.ColumnSpan);
            if (ColumnCount > cols)
            {
                ColumnCount = cols;
            }
        }

        /// <summary>
        /// Writes this dashboard with the data contract serializer and the shared known types as
        /// indented UTF-8 XML and returns that text.
        /// </summary>
        public string ToXML()
        {
            using (var memoryStream = new MemoryStream())
            {
                var serializer = new DataContractSerializer(GetType(), DashboardList.IncludeTypes);
                using (var writer = XmlWriter.Create(memoryStream, new XmlWriterSettings { Indent = true, Encoding = Encoding.UTF8, CloseOutput = false }))
                {
                    serializer.WriteObject(writer, this);
                    writer.Close();
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    using (var sr = new StreamReader(memoryStream))
                    {
                        return sr.ReadToEnd();
                    }
                }
            }
        }

        public static Dashboard FromXML(string xml)
        {
            using (var memoryStream = new MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                try
                {
                    var assemblysurrogate = new AssemblyConfigurationSurrogate();
                    // The arguments set no limit on object count, keep unknown elements as
                    // extension data, turn off object reference preservation and apply the
                    // surrogate while reading.
                    var serializer = new DataContractSerializer(typeof(Dashboard), DashboardList.IncludeTypes, int.MaxValue, false, false, assemblysurrogate);
                    memoryStream.Seek(0, SeekOrigin.Begin);
                    return (Dashboard)serializer.ReadObject(memoryStream);
                }
                catch
                {

                    memoryStream.Seek(0, SeekOrigin.Begin);
                    var strReader = new StringReader(xml);
                    // If the data contract read fails for any reason, XmlSerializer is used
                    // instead. Plugin widget types are first appended to the shared IncludeTypes
                    // list so XmlSerializer can resolve them.
                    var includes = DashboardPluginManager.Instance.DashboardWidgetPlugins?.Select(p => p.Value.GetType()).ToList();
                    if (includes != null && includes.Any())
                        DashboardList.IncludeTypes.AddRange(includes);
                    var serializer = new XmlSerializer(typeof(Dashboard), DashboardList.IncludeTypes.ToArray());
                    return serializer.Deserialize(strReader) as Dashboard;
                }
            }
        }
    }
}
