/*
 * Backs the widget configuration dialog. It wraps one widget and loads the pick lists that
 * widget's type needs: a tree of grouped queries for query widgets, machines for downtime and OEE
 * widgets, and images for image and location map widgets. While the dialog is open it listens to
 * the widget, so choosing a query retitles the widget and reloads the field list when the query's
 * service changes. Save and Close both end in OnClose, which reports the result to the
 * OnCloseDialog handler and drops the widget subscription.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using ALRATRA;
using BRIRAVIK.Dashboard.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Query;
using BRIRAVIK.Services.Search;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Dashboard
{
    public class ConfigureWidgetViewModel : INotifyPropertyChanged, ICloseable
    {
        /// <summary>
        /// Holds the service of the currently chosen query. WidgetOnPropertyChanged compares it by
        /// reference, so field definitions are reloaded only when the service itself changes.
        /// </summary>
        private ISearchService _qryService;
        private List<FieldDefinitionGroup> _availableFieldDefinitions;
        private DelegateCommand _saveCommand;
        private DelegateCommand _closeCommand;
        private List<ImageViewModel> _availableImages;

        public Widget Widget { get; set; }
        public string WidgetType
        {
            get
            {
                // Looks up the display name by the widget's exact runtime type in the shared type
                // list; a widget type that is not in the list yields null.
                var type = AddWidgetViewModel.WidgetTypes.FirstOrDefault(wt => wt.Type == Widget.GetType());
                return type?.Name;
            }
        }

        public ObservableCollection<PocoQueryGroup> AvailableQueries { get; private set; }

        public List<FieldDefinitionGroup> AvailableFieldDefinitions
        {
            get { return _availableFieldDefinitions; }
            private set
            {
                if (Equals(value, _availableFieldDefinitions)) return;
                _availableFieldDefinitions = value;
                OnPropertyChanged();
            }
        }

        public List<Machine> AvailableMachines { get; private set;}
        public List<DowntimeReason> DowntimeReasons { get; private set;}

        public List<CustomViewViewModel> AvailableDataTemplates { get; private set; }
        /// <summary>
        /// Offers thirteen row-by-column spans for selection. The constructor swaps one entry for
        /// the widget's own Size object.
        /// </summary>
        public List<WidgetSize> AvailableSizes { get; } = new List<WidgetSize>()
        { new WidgetSize(1,1), new WidgetSize(1,2), new WidgetSize(1,3)
            , new WidgetSize(2,1), new WidgetSize(2,2), new WidgetSize(2,3)
            , new WidgetSize(3,1), new WidgetSize(3,2), new WidgetSize(3,3), new WidgetSize(3,4)
            , new WidgetSize(4,2), new WidgetSize(4,3), new WidgetSize(4,4) };

        public ConfigureWidgetViewModel(Widget widget)
        {
            Widget = widget;

            // Add correct size for dashboard to list
            var size = AvailableSizes.FirstOrDefault(s => s.RowSpan == widget.Size.RowSpan && s.ColumnSpan == widget.Size.ColumnSpan);
            // The widget's spans must equal one of the listed entries, otherwise IndexOf gives -1
            // and the indexer throws. Afterwards the list holds the widget's own Size instance
            // rather than an equal-valued copy.
            AvailableSizes[AvailableSizes.IndexOf(size)] = widget.Size;

            // OnClose removes this subscription again, so the view model follows query changes
            // only while the dialog is open.
            Widget.PropertyChanged += WidgetOnPropertyChanged;
            //  Load the search service to get available fields, the field list will change when query is changed
            var qryWidget = Widget as QueryWidget;
            if (qryWidget != null)
            {
                // Query groups load for every query widget. Field definitions load only when its
                // query already has a service; otherwise they wait until a query is chosen.
                GetQueryGroups();
                if (qryWidget.Query?.Service != null)
                {
                    _qryService = qryWidget.Query?.Service;
                    AvailableFieldDefinitions = _qryService?.GetAvailableFields(qryWidget.Query?.ComponentTypeName);
                }
            }

            // Downtime and OEE widgets both need the shop's machine list, and image and location
            // map widgets need the image list.
            if (Widget is DowntimeWidget)
            {
                GetMachines();
            }

            if (Widget is OeeDashboardWidget)
            {
                GetMachines();
            }

            if (Widget is ImageWidget  || Widget is LocationMapWidget )
            {
                GetImages();
            }
        }

        public List<ImageViewModel> AvailableImages
        {
            get => _availableImages;
            set
            {
                if (Equals(value, _availableImages)) return;
                _availableImages = value;
                OnPropertyChanged();
            }
        }

        private void GetImages()
        {
            AvailableImages = ServiceLocator.Instance.GetService<IImageService>().GetImages().ToList();
        }

        private void GetDowntimeReasons()
        {
            DowntimeReasons = ServiceLocator.Instance.GetService<IDowntimeService>()
                .GetDowntimeReasons(MachineSettings.AARShopCode, MachineSettings.MachineNumber).ToList();
        }
        
        private void GetMachines()
        {
            var shopService = ServiceLocator.Instance.GetService<IShopService>();

            // Machines numbered zero or less are left out. If no shop service is registered,
            // AvailableMachines stays null.
            if (shopService != null)
                AvailableMachines = shopService.GetMachines(MachineSettings.AARShopCode).Where(m=>m.MachineNumber>0).ToList();
        }

        private void WidgetOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only a change of Query is handled. The widget's title is overwritten with the new
            // query's long name even if the user had edited it.
            if (e.PropertyName == "Query")
            {
                var query = (sender as QueryWidget)?.Query;
                if (query == null) return;

                Widget.Title = query.LongName;
                // Picking another query from the same service instance keeps the current field
                // list.
                if (query.Service != _qryService)
                {
                    _qryService = query.Service;
                    AvailableFieldDefinitions = _qryService?.GetAvailableFields(query.ComponentTypeName);
                }
            }
        }
    
        /// <summary>
        /// Top-level queries (no Parent) are grouped by QueryType and each gets its descendants
        /// attached through GetChildren. Example: roots A and B of one type plus a child C of A
        /// give one group holding A, with child C, and B.
        /// </summary>
        private void GetQueryGroups()
        {
            AvailableQueries = new ObservableCollection<PocoQueryGroup>();
            var svc = ServiceLocator.Instance.GetService<IQueryService>();
            var baseQueries = svc.Queries.Where(x => x.Parent == null).ToList();
            foreach (var group in baseQueries.GroupBy(q=>q.QueryType))
            {
                var newGroup = new PocoQueryGroup()
                {
                    Queries = new ObservableCollection<PocoQuery>(),
                    Name = group.Key.ToString()
                };
                AvailableQueries.Add(newGroup);
                // The candidates are narrowed to non-root queries of this group's type, so a child
                // whose QueryType differs from its root's is never attached.
                var qrys = svc.Queries.Where(x => x.Parent != null && x.QueryType == group.Key).ToList();
                foreach (var qry in group)
                {
                    var pQry = new PocoQuery()
                    {
                        ShortName = qry.ShortName,
                        LongName = qry.LongName,
                        ID = qry.ID,
                        Value = qry.Value,
                        Parent = null,
                        Type = qry.QueryType,
                        ShowOnDashboard = qry.ShowOnDashBoard
                    };
                    newGroup.Queries.Add(pQry);
                    // Children are built after the root is added and receive pQry as their Parent
                    // link. Only root entries copy ShowOnDashboard.
                    pQry.Children = GetChildren(qry, pQry, qrys);

                }
            }
        }

        /// <summary>
        /// Copies the tree depth-first: it matches children by reference to the source query,
        /// points each copy's Parent at pocoQuery, and recurses into every child. It ends only if
        /// the parent links form no cycle.
        /// </summary>
        private ObservableCollection<PocoQuery> GetChildren(IQuery query, PocoQuery pocoQuery, IEnumerable<IQuery> queries)
        {
            var children = queries.Where(x => x.Parent == query).ToList();
            var newChildren = new ObservableCollection<PocoQuery>();
            foreach (var c in children)
            {
                var newChild = new PocoQuery()
                {
                    ShortName = c.ShortName,
                    LongName = c.LongName,
                    ID = c.ID,
                    Value = c.Value,
                    Parent = pocoQuery,
                    Type = c.QueryType
                };
                newChild.Children = GetChildren(c, newChild, queries);
                newChildren.Add(newChild);
            }
            return newChildren;
        }

        public DelegateCommand SaveCommand
        {
            get { return _saveCommand ?? (_saveCommand = new DelegateCommand(SaveExecute, CanSave)); }
        }

        private bool CanSave(object obj)
        {
            return true;
        }

        private void SaveExecute(object obj)
        {
            OnClose(true);
        }

        public DelegateCommand CloseCommand
        {
            get { return _closeCommand ?? (_closeCommand = new DelegateCommand(CloseExecute)); }
        }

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
        /// Save passes true and Close passes false to OnCloseDialog's handler before the widget
        /// subscription is removed.
        /// </summary>
        protected virtual void OnClose(bool e)
        {
            OnCloseDialog?.Invoke(this, e);

            if (Widget != null)
            {
                Widget.PropertyChanged -= WidgetOnPropertyChanged;
            }
        }

        public event EventHandler<bool?> OnCloseDialog;
    }
}
