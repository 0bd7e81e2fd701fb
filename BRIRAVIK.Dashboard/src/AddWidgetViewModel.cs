/*
 * Backs a dialog for choosing which kind of dashboard widget to add. On first read, WidgetTypes
 * builds one shared catalogue from fixed entries, entries that appear only when certain services
 * answer, and one entry per loaded dashboard plugin. Every instance then reuses that catalogue.
 * The user's pick is held in SelectedType, which also decides whether AddCommand may run. Add and
 * close both end the dialog by raising OnCloseDialog, with true or false respectively.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using BRIRAVIK.Dashboard.Annotations;
using BRIRAVIK.Dashboard.ViewModel.WorkOrders;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Dashboard
{
    public class AddWidgetViewModel:INotifyPropertyChanged,ICloseable
    {
        private WidgetType _selectedType;
        /// <summary>
        /// Static, so all instances share it. It stays null until WidgetTypes first fills it, and
        /// assigning it directly changes what every later read of WidgetTypes returns.
        /// </summary>
        public static List<WidgetType> _widgetTypes;

        public WidgetType SelectedType
        {
            get { return _selectedType; }
            set
            {
                // The static object.Equals handles null on either side, so clearing an empty
                // selection or re-selecting the same entry raises neither PropertyChanged nor
                // CanExecuteChanged.
                if (Equals(value, _selectedType)) return;
                _selectedType = value;
                OnPropertyChanged();
                // Without this, bound Add buttons would keep the enabled state CanAdd gave before
                // the selection changed. Reading AddCommand here creates the command if nothing
                // has touched it yet.
                AddCommand.RaiseCanExecuteChanged();
            }
        }
        /// <summary>
        /// The list is built once and then returned as is. Services and plugins are probed only at
        /// that first read, so anything that becomes available later does not show up in the
        /// catalogue.
        /// </summary>
        public static List<WidgetType> WidgetTypes
        {
            get {
                if (_widgetTypes == null)
                {
                    // The order of the Add calls is the order shown to the user: thirteen fixed
                    // entries first, then the OEE entry, then the two shared entries, then plugin
                    // entries.
                    var list = new List<WidgetType>();
                    list.Add(new WidgetType()
                    {
                        Name = "Query Tile",
                        Description = "Display the total number of results for a query.",
                        Type = typeof (QueryCountWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Bar Chart",
                        Description = "Display results from a query in a bar chart.",
                        Type = typeof (BarChartWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Pie Chart",
                        Description = "Display results from a query in a pie chart.",
                        Type = typeof (PieChartWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Column Chart",
                        Description = "Display results from a query in a column chart.",
                        Type = typeof (ColumnChartWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Timer",
                        Description = "Display a count up or down to/from a specified date.",
                        Type = typeof (CountUpDownTimerWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Web Page",
                        Description = "Display a web page.",
                        Type = typeof (HtmlWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Text",
                        Description = "Display static text.",
                        Type = typeof (StaticTextWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Image",
                        Description = "Display an image.",
                        Type = typeof (ImageWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Downtime",
                        Description = "Display the Downtime of a machine in a specified date.",
                        Type = typeof (DowntimeWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Production totals",
                        Description = "Aggregate and compare production totals across machines.",
                        Type = typeof (ProductionTotalsWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Takt Time",
                        Description = "Display Takt time of a machine in a specified date.",
                        Type = typeof(BRIRAVIK.Dashboard.ViewModel.Widgets.TaktTimeWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Work Orders",
                        Description = "View/manage recent work orders",
                        Type = typeof(BRIRAVIK.Dashboard.ViewModel.WorkOrders.WorkOrdersWidget)
                    });
                    list.Add(new WidgetType()
                    {
                        Name = "Location Map",
                        Description = "Overlays components at one or more locations onto a background image",
                        Type = typeof(LocationMapWidget)
                    });

                    //Try adding the oee dashboard widget; it may not exist in all versions.
                    try
                    {
                        // we're testing to see if OEE is available
                        //if true, then we want to present this widget type
                        //if false, we want to forego adding the widget to the available list
                        if (ServiceLocator.Instance.GetService<IOeeService>().GetQuotas() != null)
                        {
                            // This is reached only when the quota call returns non-null. A failing
                            // service lookup or call jumps to the empty catch, so the rest of the
                            // catalogue still builds without this entry.
                            list.Add(new WidgetType()
                            {
                                Name = "OEE Dashboard",
                                Description = "Display current OEE statistics for a selected machine.",
                                Type = typeof(OeeDashboardWidget)
                            });
                        }
                        
                    }
                    catch(Exception ex)
                    {
                        //Doesn't exist
                    }
                    // The probe passes the shop code from MachineSettings. Both shared entries are
                    // added together or neither is, and any exception leaves both out.
                    try
                    {
                        // we're testing to see if shared messages are available
                        //if true, then we want to present these widget types
                        //if false, we want to forego adding the widgets to the available list
                        if (ServiceLocator.Instance.GetService<IDashboardService>().GetSharedMessages(ALRATRA.MachineSettings.AARShopCode) != null)
                        {
                            list.Add(new WidgetType()
                            {
                                Name = "Shared Message",
                                Description = "Display a shared message",
                                Type = typeof(SharedMessageWidget)
                            });

                            // This uses the same Description as the plain Timer entry, so only the
                            // Name tells the two apart in the list.
                            list.Add(new WidgetType()
                            {
                                Name = "Shared Timer",
                                Description = "Display a count up or down to/from a specified date.",
                                Type = typeof(SharedCountUpDownTimerWidget)
                            });
                        }

                    }
                    catch (Exception ex)
                    {
                        //Doesn't exist
                    }

                    // Add plugin based widgets
                    if (DashboardPluginManager.Instance?.DashboardWidgetPlugins != null)
                    {
                        // Items are read through .Value, so DashboardWidgetPlugins is a key/value
                        // collection. Entries appear in its enumeration order. When Instance or
                        // the collection is null, the null check above skips this loop entirely.
                        foreach (var plugin in DashboardPluginManager.Instance.DashboardWidgetPlugins)
                        {
                            // Each plugin gets its own entry; the widget that hosts it is a
                            // PluginWidget, whose configuration picks the plugin.
                            list.Add(new WidgetType()
                            {
                                Name = plugin.Value.Title,
                                Description = plugin.Value.Description,
                                Type = typeof(PluginWidget)
                            });
                        }
                    }

                    // The cache is set only after the whole list is built. If the plugin loop
                    // throws, _widgetTypes stays null and the next read starts over from an empty
                    // list.
                    _widgetTypes = list;
                }

                return _widgetTypes;
            }
        }

        public AddWidgetViewModel()
        {
            
        }

        private DelegateCommand _addCommand;
        /// <summary>
        /// The command is created lazily on first access and reused afterwards. CanAdd is passed as
        /// the predicate so bindings can disable Add.
        /// </summary>
        public DelegateCommand AddCommand => _addCommand 
            ?? (_addCommand = new DelegateCommand(AddExecute, CanAdd));

        /// <summary>
        /// The command parameter is ignored. Any non-null selection enables Add, whichever
        /// catalogue entry it is.
        /// </summary>
        private bool CanAdd(object obj)
        {
            return SelectedType != null;
        }

        /// <summary>
        /// Closing with true does not clear SelectedType, so the chosen WidgetType is still
        /// readable from this object when OnCloseDialog handlers run.
        /// </summary>
        private void AddExecute(object obj)
        {
            OnClose(true);
        }

        private DelegateCommand _closeCommand;
        public DelegateCommand CloseCommand => _closeCommand 
            ?? (_closeCommand = new DelegateCommand(CloseExecute));

        /// <summary>
        /// Closing with false marks a cancel. Nothing here resets SelectedType, so a handler has to
        /// rely on the false argument rather than on the selection.
        /// </summary>
        private void CloseExecute(object obj)
        {
            OnClose(false);
        }

        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// The payload is declared as bool?, but this class only ever raises it with true (add) or
        /// false (close), never null.
        /// </summary>
        public event EventHandler<bool?> OnCloseDialog;
        protected virtual void OnClose(bool? e)
        {
            OnCloseDialog?.Invoke(this, e);
        }
    }
}
