/*
 * Defines the base for a dashboard tile that sits on a grid by Position and Size, along with a
 * subtype that does nothing and the size type. The Position and Size setters reject null and check
 * the owning dashboard for overlap, but only when both values and the dashboard link are set, so
 * deserialization can fill them without checks. Two commands work through XML: one writes a widget
 * to a file as a one-dashboard list, and the other clones the widget through a data contract round
 * trip into another dashboard. Subclasses supply the templates and the AfterDeserialized, Refresh
 * and Dispose steps. Every property change is raised on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;
using System.Windows;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Serialization;
using ALRATRA.Logging;
using BRIRAVIK.Dashboard.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;

namespace BRIRAVIK.Dashboard
{
    public abstract class Widget : INotifyPropertyChanged
    {
        public event EventHandler<WidgetClickedEventArgs> WidgetClicked;
        [XmlIgnore, IgnoreDataMember]
        public abstract DataTemplate WidgetDisplayTemplate { get; set; }
        [XmlIgnore, IgnoreDataMember]
        public abstract DataTemplate WidgetConfigurationTemplate { get; set; }
        /// <summary>
        /// Left out by both serializers; the dashboard container sets it again after loading.
        /// </summary>
        [XmlIgnore, IgnoreDataMember]
        public Dashboard Dashboard { get; set; }

        private string _title;
        public virtual string Title
        {
            get { return _title; }
            set
            {
                if (value == _title) return;
                _title = value;
                OnPropertyChanged();
            }
        }

        private WidgetPosition _position;
        public WidgetPosition Position
        {
            get { return _position; }
            set
            {
                if (Equals(value, _position)) return;
                if (value == null)
                {
                    throw new ValidationException("Position cannot be null");
                }

                // IsOccupied is given this widget to skip, so a widget never collides with itself.
                // The check is skipped while Size or Dashboard is still unset.
                if (Size != null && Dashboard != null && Dashboard.IsOccupied(value, Size, this))
                {
                    throw new ValidationException(string.Format("Changing position to {0},{1} would overlap an existing widget", value.Column, value.Row));
                }
                _position = value;
                OnPropertyChanged();
            }
        }

        private WidgetSize _size;
        /// <summary>
        /// Kept only in memory and left out of serialization; every assignment raises a change,
        /// even when the value is the same.
        /// </summary>
        [XmlIgnore, IgnoreDataMember]
        public bool ToBeExported
        {
            get { return _toBeExported; }
            set
            {
                _toBeExported = value;
                OnPropertyChanged();
            }
        }
        public WidgetSize Size
        {
            get { return _size; }
            set
            {
                if (Equals(value, _size)) return;
                if (value == null)
                {
                    throw new ValidationException("Size cannot be null");
                }

                
                // On overlap the widget is moved rather than rejected. The dashboard's next free
                // position for the new size is assigned through the Position setter, and the
                // resize fails only if no position is free.
                if (Position != null && Dashboard != null && Dashboard.IsOccupied(Position, value, this))
                {
                    //try other positions
                    var position = Dashboard.GetNextAvailablePosition(value);
                    if (position == null)
                    {
                        throw new ValidationException(string.Format("Changing size to {0}x{1} would overlap an existing widget", value.ColumnSpan, value.RowSpan));
                    }
                    else
                    {
                        Position = position;
                    }
                }
                _size = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// For serializers and subclasses; the dashboard link stays null until it is set.
        /// </summary>
        protected Widget()
        {
        }

        public Widget(Dashboard dashboard)
        {
            Dashboard = dashboard;
        }

        #region ExportWidget

        [XmlIgnore, IgnoreDataMember]
        public DelegateCommand ExportWidgetCommand
        {
            get
            {
                return _exportWidgetCommand ?? (_exportWidgetCommand = new DelegateCommand(ExportWidgetExecute, CanExportWidget));
            }
        }


        bool CanExportWidget(object obj)
        {
            return true;
        }

        void ExportWidgetExecute(object obj)
        {
            // Acts only when the command parameter is a Widget.
            var widget = obj as Widget;
            if (widget != null)
            try
            {
                var fileDialog = new SaveFileDialog
                {
                    Title = "Export " + widget.Title,
                    FileName = widget.Title,
                    AddExtension = true,
                    CheckPathExists = true,
                    DefaultExt = ".xml",
                    OverwritePrompt = true,
                    Filter = "*.xml| *.xml"
                };

                if (fileDialog.ShowDialog() != DialogResult.OK) return;

                // The wrapper dashboard copies its grid settings from this widget's own dashboard
                // and holds only the widget passed in. Adding the widget to it does not change
                // that widget's Dashboard link.
                var cloneDashboard = new BRIRAVIK.Dashboard.Dashboard()
                {
                    Name = Dashboard.Name,
                    ColumnCount = Dashboard.ColumnCount,
                    RowCount = Dashboard.RowCount,
                    RemoveUnsedRowsAndColumns = Dashboard.RemoveUnsedRowsAndColumns,
                    Widgets = new ObservableCollection<BRIRAVIK.Dashboard.Widget>(),
                };

                cloneDashboard.Widgets.Add(widget);

                var dashboards = new List<BRIRAVIK.Dashboard.Dashboard> { cloneDashboard };

                var dashboardList = new DashboardList(dashboards);

                // Written as a one-item list, in the same way as a dashboard export.
                var serializer = new DataContractSerializer(dashboardList.GetType(), DashboardList.IncludeTypes.ToArray());

                var xmlWriteSettings = new XmlWriterSettings { Indent = true };

                using (var writer = XmlWriter.Create(fileDialog.FileName, xmlWriteSettings))
                {
                    serializer.WriteObject(writer, dashboardList);
                }

            }
            catch (Exception exception)
            {
                Logger.LogException(exception);
            }
        }

        #endregion

        #region CopyToDashboard

        [XmlIgnore, IgnoreDataMember]
        public DelegateCommand CopyToDashboardCommand
        {
            get
            {
                return _copyToDashboardCommand ?? (_copyToDashboardCommand = new DelegateCommand(CopyToDashboardExecute, CanCopyToDashboard));
            }
        }


        bool CanCopyToDashboard(object obj)
        {
            return true;
        }

        public void toXML()
        {
            var stream = new MemoryStream();
            var xmlSerializer = new XmlSerializer(typeof(Widget), DashboardList.IncludeTypes.ToArray());
            xmlSerializer.Serialize(stream, this);
        }

        void CopyToDashboardExecute(object obj)
        {

            // The parameter is the target dashboard; any other parameter is ignored.
            var clonedDashboard = obj as Dashboard;

            if (clonedDashboard != null)
            {
                try
                {
                    using (var memoryStream = new MemoryStream())
                    {
                        // Because the runtime type and IncludeTypes are used, the round trip
                        // produces a new instance of the same subclass with the serialized state.
                        var serializer = new DataContractSerializer(GetType(), DashboardList.IncludeTypes);
                        using (var writer = XmlWriter.Create(memoryStream,
                                                             new XmlWriterSettings
                                                                 {
                                                                     Indent = true,
                                                                     Encoding = Encoding.UTF8,
                                                                     CloseOutput = false
                                                                 }))
                        {
                            serializer.WriteObject(writer, this);
                            // Closing flushes the XML, and CloseOutput false keeps the stream open
                            // for reading back.
                            writer.Close();
                            memoryStream.Seek(0, SeekOrigin.Begin);
                            memoryStream.Position = 0;
                            // The copy's Dashboard is null at this point, so setting its Position
                            // below skips the overlap check.
                            var widget = (Widget)serializer.ReadObject(memoryStream);

                            // Passing null leaves no widget out of the check, since the copy is
                            // not on the target yet. If GetNextAvailablePosition finds no room it
                            // returns null, the Position setter throws, and the copy is never
                            // added.
                            if (clonedDashboard.IsOccupied(widget.Position, widget.Size, null))
                            {
                                widget.Position = clonedDashboard.GetNextAvailablePosition(widget.Size);
                            }

                            // The widget is linked before AfterDeserialized and Refresh run, so it
                            // initializes against its new dashboard. The explicit widgets-changed
                            // call lets the container re-raise Dashboards.
                            widget.Dashboard = clonedDashboard;
                            clonedDashboard.Widgets.Add(widget);
                            clonedDashboard.OnDashboardWidgetsChanged(clonedDashboard);

                            widget.AfterDeserialized();
                            widget.Refresh();
                        }
                    }

                }
                catch (Exception exception)
                {
                    Logger.LogException(exception);
                }
            }
        }

        #endregion

        /// <summary>
        /// Subclasses call this to raise WidgetClicked; with no subscribers, nothing is raised.
        /// </summary>
        protected virtual void OnWidgetClicked(WidgetClickedEventArgs e)
        {
            WidgetClicked?.Invoke(this, e);
        }

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // Dispatcher.Invoke runs the handlers synchronously on the UI thread, so a setter
            // called from a background thread waits for them. It needs Application.Current to
            // exist.
            System.Windows.Application.Current.Dispatcher.Invoke(()
                                                  =>
                                                  {
                                                      var handler = PropertyChanged;
                                                      if (handler != null)
                                                          handler(this, new PropertyChangedEventArgs(propertyName));
                                                  });

        }

        public abstract void AfterDeserialized();
        public abstract void Refresh();

        public abstract void Dispose();
        private DelegateCommand _copyToDashboardCommand;
        private bool _toBeExported;
        private DelegateCommand _exportWidgetCommand;
    }

    /// <summary>
    /// A widget with no behaviour and no templates of its own; all of its overrides do nothing.
    /// </summary>
    public class UnknownWidget : Widget
    {
        public override System.Windows.DataTemplate WidgetDisplayTemplate { get; set; }
        public override System.Windows.DataTemplate WidgetConfigurationTemplate { get; set; }
        public override void AfterDeserialized()
        {
        }

        public override void Dispose()
        {
        }

        public override void Refresh()
        {
        }
    }

    public class WidgetSize
    {
        public int RowSpan { get; set; }
        public int ColumnSpan { get; set; }

        protected WidgetSize()
        {
        }

        /// <summary>
        /// The column span comes first, then the row span, which is the reverse of the property
        /// order.
        /// </summary>
        public WidgetSize(int colSpan, int rowSpan)
        {
            RowSpan = rowSpan;
            ColumnSpan = colSpan;
        }
    }
}
