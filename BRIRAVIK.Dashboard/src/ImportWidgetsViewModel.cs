/*
 * Backs the import dialog in two steps. Browse reads an XML file into a DashboardList and renames
 * each imported dashboard whose name already exists. It then offers every widget as an
 * ImportWidget paired with its dashboard name. Import places each named entry into the existing
 * dashboard of that name, or a new one, moves it if its spot is taken, and closes the dialog. The
 * imported dashboards themselves are never added; each widget keeps its imported dashboard as its
 * Dashboard between the steps, so that a new target can copy its grid size.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using BRIRAVIK.Dashboard.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Xml;

namespace BRIRAVIK.Dashboard
{
    public class ImportWidgetsViewModel : ICloseable, INotifyPropertyChanged
    {
        public DashboardList Dashboards { get; private set; }

        public ImportWidgetsViewModel(DashboardList dashboards)
        {
            Dashboards = dashboards;
        }

        private string _importFilePath;
        public string ImportFilePath
        {
            get { return _importFilePath; }
            set
            {
                if (value == _importFilePath)
                    return;
                _importFilePath = value;
                OnPropertyChanged(nameof(ImportFilePath));
            }
        }

        #region INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
        #endregion

        #region BrowseCommand

        private DelegateCommand _browseCommand;

        public DelegateCommand BrowseCommand
        {
            get { return _browseCommand ?? (_browseCommand = new DelegateCommand(BrowseExecute, CanBrowse)); }
            set { _browseCommand = value; }
        }

        private void BrowseExecute(object obj)
        {
            var dialog = new OpenFileDialog()
            {
                Title = "Export Widgets",
                AddExtension = true,
                CheckPathExists = true,
                DefaultExt = ".xml",
                Filter = "*.xml| *.xml"
            };

            if (dialog.ShowDialog(Application.Current.MainWindow) == true)
            {
                ImportFilePath = dialog.FileName;
                Debug.WriteLine(ImportFilePath);
                // There is no try/catch here, so a file that fails to read or deserialize throws
                // out of the command.
                var importedDashboards = Deserialize(ImportFilePath);
                var widgets = new List<ImportWidget>();
                foreach (var db in importedDashboards)
                {
                    var dashName = db.Name;
                    var i = 1;
                    // Names are matched only against Dashboards already present. Example: with
                    // "Line" and "Line(1)" present, "Line" becomes "Line(1)" and then "Line(2)",
                    // which is kept.
                    while (Dashboards.Any(s => s.Name == dashName))
                    {
                        dashName = db.Name + $"({i})";
                        i++;
                    }
                    db.Name = dashName;
                    foreach (var widget in db.Widgets)
                    {
                        // Links each widget back to its imported dashboard. ImportExecute reads
                        // RowCount and ColumnCount from it when it has to create a new target.
                        widget.Dashboard = db;
                    }


                    widgets.AddRange(db.Widgets.Select(w => new ImportWidget()
                    {
                        Widget = w,
                        Dashboard = dashName
                    }));
                }
                
                // A new list is built each time, so the reference check in the setter always
                // raises PropertyChanged.
                WidgetsToImport = widgets;
            }
        }

        private List<ImportWidget> _widgetsToImport;
        public List<ImportWidget> WidgetsToImport
        {
            get => _widgetsToImport;
            set
            {
                if (value == _widgetsToImport)
                    return;
                _widgetsToImport = value;
                OnPropertyChanged();
            }
        }

        private bool CanBrowse(object obj)
        {
            return true;
        }

        #endregion

        #region ImportCommand

        private DelegateCommand _importCommand;

        public DelegateCommand ImportCommand
        {
            get { return _importCommand ?? (_importCommand = new DelegateCommand(ImportExecute, CanImport)); }
            set { _importCommand = value; }
        }


        public event EventHandler<bool?> OnCloseDialog;

        private void ImportExecute(object obj)
        {
            // Before any Browse, WidgetsToImport is null and the loop runs zero times. Entries
            // whose Dashboard name is null or empty are skipped.
            foreach (var import in (WidgetsToImport ?? new List<ImportWidget>()).Where(w => !string.IsNullOrEmpty(w.Dashboard)))
            {
                // The name match is exact and case-sensitive, and the first dashboard with that
                // name wins.
                var dash = Dashboards.FirstOrDefault(d => d.Name == import.Dashboard);

                if (dash == null)
                {
                    // A new target copies the grid of the widget's imported dashboard. If the
                    // widget has no dashboard, it falls back to 4 rows by 6 columns.
                    dash = new Dashboard()
                    {
                        Id = Guid.NewGuid(),
                        Name = import.Dashboard,
                        RowCount = import.Widget.Dashboard?.RowCount ?? 4,
                        ColumnCount = import.Widget.Dashboard?.ColumnCount ?? 6,
                        RemoveUnsedRowsAndColumns = false,
                        Widgets = new ObservableCollection<Widget>(),
                        Editable = true
                    };
                    // Added before the next entry is handled, so later widgets for the same name
                    // find this dashboard instead of creating another one.
                    Dashboards.Add(dash);
                }

                // The widget's Dashboard now points at the target, replacing the link to the
                // imported copy, so a move below is checked against the target's widgets.
                import.Widget.Dashboard = dash;

                // Widgets are added one at a time, so each is checked against the widgets imported
                // before it as well as the target's own.
                if (dash.IsOccupied(import.Widget.Position, import.Widget.Size, import.Widget))
                {
                    import.Widget.Position = dash.GetNextAvailablePosition(import.Widget.Size);
                }

                dash.Widgets.Add(import.Widget);
                // As a loaded or copied widget is: its settings read (a query widget's query).
                import.Widget.AfterDeserialized();
            }

            // Closes with true even when no entry was imported.
            OnCloseDialog?.Invoke(this, true);
        }

        private bool CanImport(object obj)
        {
            return true;
        }

        #endregion

        private DashboardList Deserialize(string path)
        {
            // ReadAllText detects the file's encoding; the text is then re-encoded as UTF-8 for
            // the reader below.
            var xml = System.IO.File.ReadAllText(path);
            using (var stream = new System.IO.MemoryStream(Encoding.UTF8.GetBytes(xml)))
            {
                XmlDictionaryReader reader = null;

                // Default quotas keep the reader's standard size limits. Unlike
                // DashboardList.FromXML, there is no XmlSerializer retry here, so a file that only
                // XmlSerializer can read throws.
                reader = XmlDictionaryReader.CreateTextReader(stream, Encoding.UTF8, new XmlDictionaryReaderQuotas(), null);
                var serializer = new DataContractSerializer(typeof(DashboardList), DashboardList.IncludeTypes.ToArray());


                return (DashboardList)serializer.ReadObject(reader);
            }
        }
    }
}
