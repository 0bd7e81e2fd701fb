/*
 * Backs a dialog that stores chosen dashboards as the default for chosen user groups. Each
 * dashboard, and each group name from IUserService, is wrapped with a Selected flag. Every flag
 * change and every change to either collection makes SaveCommand re-check that at least one of
 * each is selected. Save serializes copies of the selected dashboards to one XML string, writes
 * that string to settings under one key per selected group, and saves the settings. The copies
 * share the live widgets, so their Dashboard links are re-pointed for serializing and restored
 * afterwards.
 */
using System.ComponentModel;
using System.Collections.ObjectModel;
using System.Linq;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using System.Collections.Specialized;
using System.Runtime.CompilerServices;
using BRIRAVIK.Dashboard.Annotations;

namespace BRIRAVIK.Dashboard
{
    internal class SetDefaultDashboardViewModel : ICloseable, INotifyPropertyChanged
    {
        // Properties:
        public ObservableCollection<SelectableDashboard> Dashboards { get; private set; }
        
        public ObservableCollection<SelectableUserGroup> UserGroups { get; private set; }

        /// <summary>
        /// Reads true only when the list is non-empty and every row is selected. The setter changes
        /// each row, and each of those changes also refreshes SaveCommand through
        /// RefreshSaveCommand.
        /// </summary>
        public bool SelectAll
        {
            get { return Dashboards.Any() && Dashboards.All(d => d.Selected); }
            set
            {
                foreach (var d in Dashboards)
                {
                    d.Selected = value;
                }
                OnPropertyChanged("SelectAll");
            }
        }


        // Constructor
        public SetDefaultDashboardViewModel(DashboardList dashboards)
        {
            // All rows start unselected, so SaveCommand starts disabled.
            Dashboards = new ObservableCollection<SelectableDashboard>(dashboards.Select(d => new SelectableDashboard() { Dashboard = d, Selected = false }));
            foreach (var d in Dashboards)
            {
                d.PropertyChanged += RefreshSaveCommand;
            }
            Dashboards.CollectionChanged += OnDashboardsOnCollectionChanged;

            UserGroups = new ObservableCollection<SelectableUserGroup>(
                ServiceLocator.Instance.GetService<IUserService>()
                .GetUserGroupNames()
                .Select(g => new SelectableUserGroup() {Group = g, Selected = false}));
            foreach (var g in UserGroups)
            {
                g.PropertyChanged += RefreshSaveCommand;
            }
            // Both collections share one handler, since a change to either one only needs
            // SaveCommand re-checked.
            UserGroups.CollectionChanged += OnDashboardsOnCollectionChanged;
        }

        private void OnDashboardsOnCollectionChanged(object sender, NotifyCollectionChangedEventArgs args)
        {
            SaveCommand.RaiseCanExecuteChanged();
        }

        private void RefreshSaveCommand(object sender, PropertyChangedEventArgs args)
        {
            SaveCommand.RaiseCanExecuteChanged();
        }

        // SaveCommand implementation:
        private DelegateCommand _saveCommand;

        /// <summary>
        /// Created on first read. The handlers call RaiseCanExecuteChanged through this property,
        /// so the first notification builds it if nothing has bound it earlier.
        /// </summary>
        public DelegateCommand SaveCommand
        {
            get { return _saveCommand ?? (_saveCommand = new DelegateCommand(SaveCommandExecute, SaveCommandCanExecute)); }
        }

        private void SaveCommandExecute(object obj)
        {
            // Export
            var dashboardList = new DashboardContainerViewModel();
            // Only the Dashboards list of the container is filled here; the container supplies the
            // XML conversion below.
            dashboardList.Dashboards = new DashboardList();
            foreach (var selectableDashboard in Dashboards.Where(d => d.Selected))
            {
                var sourceDashboard = selectableDashboard.Dashboard;
                // The fresh Dashboard takes only the name, grid size and RemoveUnsedRowsAndColumns
                // from its source. Other properties, such as Id, keep their defaults.
                var dashboard = new Dashboard();
                dashboard.Name = sourceDashboard.Name;
                dashboard.RowCount = sourceDashboard.RowCount;
                dashboard.ColumnCount = sourceDashboard.ColumnCount;
                dashboard.RemoveUnsedRowsAndColumns = sourceDashboard.RemoveUnsedRowsAndColumns;
                // This is the source's own collection, not a copy, so the loop below re-points the
                // live widgets' Dashboard at this new object until they are pointed back after
                // serializing.
                dashboard.Widgets = sourceDashboard.Widgets;

                // Assign the widgets to the new dashboard:
                foreach (var widget in dashboard.Widgets)
                {
                    widget.Dashboard = dashboard;
                }

                // Stored dashboards are written with EditMode off.
                dashboard.EditMode = false;
                dashboardList.Dashboards.Add(dashboard);
            }

            // Serialized while the widgets point at the copies; the restore loop below has to come
            // after this call.
            var xml = dashboardList.ToXML();

            // Point the live widgets back at the dashboards they belong to:
            foreach (var selectableDashboard in Dashboards.Where(d => d.Selected))
            {
                // Uses the same Selected filter as the copy loop, so exactly the widgets
                // re-pointed there are restored.
                foreach (var widget in selectableDashboard.Dashboard.Widgets)
                {
                    widget.Dashboard = selectableDashboard.Dashboard;
                }
            }

            // Assign the dashboards to the selected user groups:
            foreach (var groupName in UserGroups.Where(g => g.Selected).Select(g => g.Group))
            {
                // Example: with groups A and B selected, the keys DefaultDashboard/A and
                // DefaultDashboard/B both receive the identical XML string.
                Settings.Set("DefaultDashboard/" + groupName, xml);
            }

            // Settings are saved once, after all keys are set.
            Settings.Save();

            OnCloseDialog(this, true);
        }

        private bool SaveCommandCanExecute(object obj)
        {
            // Both lists need a selected row; empty lists leave Save disabled.
            return Dashboards.Any(d => d.Selected) && UserGroups.Any(g => g.Selected);
        }

        // CancelCommand implementation:
        private DelegateCommand _cancelCommand;

        public DelegateCommand CancelCommand
        {
            get { return _cancelCommand ?? (_cancelCommand = new DelegateCommand(CancelCommandExecute)); }
        }

        private void CancelCommandExecute(object obj)
        {
            OnCloseDialog(this, false);
        }


        // Close dialog
        public event System.EventHandler<bool?> OnCloseDialog;

        /// <summary>
        /// Raises OnCloseDialog, then detaches every handler the constructor attached, so the rows
        /// no longer refresh SaveCommand.
        /// </summary>
        public void CloseDialog(bool? value)
        {
            var handler = OnCloseDialog;
            handler?.Invoke(this, value);
            foreach (var d in Dashboards)
            {
                d.PropertyChanged -= RefreshSaveCommand;
            }
            foreach (var g in UserGroups)
            {
                g.PropertyChanged -= RefreshSaveCommand;
            }
            Dashboards.CollectionChanged -= OnDashboardsOnCollectionChanged;
            UserGroups.CollectionChanged -= OnDashboardsOnCollectionChanged;
        }

        //  INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Property information for how to save a Dashboard to settings.
    /// </summary>
    internal class SelectableDashboard : INotifyPropertyChanged
    {
        private Dashboard _dashboard;
        private bool _selected;


        public Dashboard Dashboard
        {
            get { return _dashboard; }
            set
            {
                // Setting an equal value returns early, so PropertyChanged is raised only on a
                // real change.
                if (Equals(value, _dashboard)) return;
                _dashboard = value;
                OnPropertyChanged(nameof(Dashboard));
            }
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                // Only a real change raises PropertyChanged, which in turn refreshes SaveCommand
                // in the dialog.
                if (value == _selected) return;
                _selected = value;
                OnPropertyChanged(nameof(Selected));
            }
        }


        //  INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    /// <summary>
    /// Same shape as SelectableDashboard, for a user group name. The dialog listens to its Selected
    /// changes to decide whether SaveCommand is enabled.
    /// </summary>
    internal class SelectableUserGroup : INotifyPropertyChanged
    {
        private string _group;
        private bool _selected;


        public string Group
        {
            get { return _group; }
            set
            {
                if (value == _group) return;
                _group = value;
                OnPropertyChanged(nameof(Group));
            }
        }

        public bool Selected
        {
            get { return _selected; }
            set
            {
                if (value == _selected) return;
                _selected = value;
                OnPropertyChanged(nameof(Selected));
            }
        }


        //  INotifyPropertyChanged Implementation
        public event PropertyChangedEventHandler PropertyChanged;
        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
