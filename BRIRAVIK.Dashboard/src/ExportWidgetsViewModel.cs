/*
 * Backs the export dialog. Dashboards carry an ExportAll flag and widgets a ToBeExported flag;
 * only widgets with ToBeExported are written. SelectAll sets ExportAll on every dashboard, and a
 * handler on each dashboard's PropertyChanged re-raises SelectAll so a bound check box follows
 * single changes. The save command asks for a file name. Export then copies the flagged widgets
 * into new dashboards, writes them with DataContractSerializer and the shared IncludeTypes, raises
 * OnCloseDialog and detaches the handlers.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using System.Xml;
using Microsoft.Win32;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Dashboard.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using System.Runtime.CompilerServices;
using ALRATRA.Logging;

namespace BRIRAVIK.Dashboard
{
    public class ExportWidgetsViewModel : ICloseable, INotifyPropertyChanged
    {
        public DashboardList Dashboards { get; private set; }

        public ExportWidgetsViewModel(DashboardList dashboards)
        {
            Dashboards = dashboards;
            foreach (var d in Dashboards)
            {
                // Any property change on a dashboard re-raises SelectAll, not only a change to
                // ExportAll, so its getter is simply re-read.
                d.PropertyChanged += Dash_PropertyChanged;
            }
        }

        private void Dash_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            OnPropertyChanged(nameof(SelectAll));
        }

        public event EventHandler<bool?> OnCloseDialog;

        public bool SelectAll
        {
            get
            {
                // An empty list gives false, because All alone would return true for no items.
                return Dashboards.Any() && Dashboards.All(d => d.ExportAll);
            }
            set
            {
                foreach (var d in Dashboards)
                {
                    d.ExportAll = value;
                }
                OnPropertyChanged(nameof(SelectAll));
            }
        }

        #region SaveExportedWidgetsCommand

        private DelegateCommand _saveExportedWidgetsCommand;

        public DelegateCommand SaveExportedWidgetsCommand
        {
            get { return _saveExportedWidgetsCommand ?? (_saveExportedWidgetsCommand = new DelegateCommand(SaveExportedWidgetsExecute, CanSaveExportedWidgets)); }
            set { _saveExportedWidgetsCommand = value; }
        }

        private void SaveExportedWidgetsExecute(object obj)
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export Widgets",
                AddExtension = true,
                CheckPathExists = true,
                DefaultExt = ".xml",
                OverwritePrompt = true,
                Filter = "*.xml| *.xml"
            };

            if (dialog.ShowDialog(Application.Current.MainWindow) == true)
            { 
                // A cancelled file dialog writes nothing and leaves the export dialog open.
                Export(dialog.FileName);
            }
        }

        private bool CanSaveExportedWidgets(object obj)
        {
            return true;
        }

        #endregion

        private void Export(string filename)
        {
            try
            {
                // When nothing is flagged, the method returns without writing. The finally block
                // still sends the wait-cursor message, and the dialog stays open.
                if (Dashboards.All(d => d.Widgets.All(w => !w.ToBeExported)))
                    return;

                // Each new Dashboard keeps the name and grid settings but holds only the flagged
                // widgets; dashboards with none are left out. The same Widget objects as in the
                // live dashboards are placed in the new collections.
                var exportedDashboards = new DashboardList(Dashboards.Where(d => d.Widgets.Any(w => w.ToBeExported)).Select(d => 
                  new Dashboard
                {
                    Name = d.Name,
                    ColumnCount = d.ColumnCount,
                    RowCount = d.RowCount,
                    RemoveUnsedRowsAndColumns = d.RemoveUnsedRowsAndColumns,
                    Widgets = new ObservableCollection<Widget>(d.Widgets.Where(w => w.ToBeExported).ToList())
                }));

                var serializer = new DataContractSerializer(exportedDashboards.GetType(), DashboardList.IncludeTypes.ToArray());
                var xwSettings = new XmlWriterSettings
                {
                    Indent = true
                };
                // XmlWriter.Create with a file name creates or overwrites that file. The save
                // dialog has already asked before overwriting.
                using (var w = XmlWriter.Create(filename, xwSettings))
                {
                    serializer.WriteObject(w, exportedDashboards);
                }

                // Reached only after a successful write, so any failure leaves the dialog open.
                CloseDialog(true);
            }
            catch (Exception ex)
            {
                // Errors go only to the console; no message is shown to the user.
                Console.WriteLine(ex);
            }
            finally
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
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

        /// <summary>
        /// Raises OnCloseDialog first, then detaches the per-dashboard handlers that the
        /// constructor added.
        /// </summary>
        protected virtual void CloseDialog(bool? e)
        {
            var handler = OnCloseDialog;
            handler?.Invoke(this, e);

            foreach (var d in Dashboards)
            {
                d.PropertyChanged -= Dash_PropertyChanged;
            }
        }
    }
}
