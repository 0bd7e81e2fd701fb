using System;
using BRIRAVIK.Common;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services;

namespace BRIRAVIK.Dashboard
{
    /// <summary>
    /// Dialog over a copy of the container's dashboards: add, remove, rename, reorder and resize
    /// them, and store chosen ones as a group's default. The container takes the edited list when
    /// the dialog is confirmed.
    /// </summary>
    public class ManageDashboardsViewModel : CloseableViewModel
    {
        private Dashboard _selectedDashboard;
        private DelegateCommand _addDashboardCommand;
        private DelegateCommand _removeDashboardCommand;
        private DelegateCommand _moveUpCommand;
        private DelegateCommand _moveDownCommand;
        private DelegateCommand _setDefaultDashboardCommand;
        private DelegateCommand _saveCommand;

        /// <summary>
        /// Edits apply straight to the given list. Selection starts at the first dashboard, or is
        /// null when the list is empty.
        /// </summary>
        public ManageDashboardsViewModel(DashboardList dashboards)
        {
            Dashboards = dashboards;
            SelectedDashboard = dashboards.Count > 0 ? dashboards[0] : null;
        }

        public DashboardList Dashboards { get; }

        public Dashboard SelectedDashboard
        {
            get { return _selectedDashboard; }
            set
            {
                // The remove and move commands depend on the selection, so each change re-queries
                // them.
                if (Equals(value, _selectedDashboard)) return;
                _selectedDashboard = value;
                OnPropertyChanged();
                RemoveDashboardCommand.RaiseCanExecuteChanged();
                MoveUpCommand.RaiseCanExecuteChanged();
                MoveDownCommand.RaiseCanExecuteChanged();
            }
        }

        public DelegateCommand AddDashboardCommand => _addDashboardCommand ?? (_addDashboardCommand = new DelegateCommand(AddDashboardExecute));

        private void AddDashboardExecute(object obj)
        {
            // The number comes from the count, not from existing names: with three dashboards, the
            // new one is "Dashboard 4".
            var dashboard = new Dashboard
            {
                Id = Guid.NewGuid(),
                Name = $"Dashboard {Dashboards.Count + 1}",
                Editable = true
            };
            Dashboards.Add(dashboard);
            SelectedDashboard = dashboard;
        }

        public DelegateCommand RemoveDashboardCommand => _removeDashboardCommand ?? (_removeDashboardCommand = new DelegateCommand(RemoveDashboardExecute, o => SelectedDashboard != null));

        private void RemoveDashboardExecute(object obj)
        {
            Dashboards.Remove(SelectedDashboard);
            // Selection goes back to the first dashboard, not to the neighbour of the removed one.
            SelectedDashboard = Dashboards.Count > 0 ? Dashboards[0] : null;
        }

        /// <summary>
        /// Up is enabled only when the selection is not first, and down only when it is not last,
        /// so Move's target index stays within 0 to Count - 1.
        /// </summary>
        public DelegateCommand MoveUpCommand => _moveUpCommand ?? (_moveUpCommand = new DelegateCommand(o => Move(-1), o => SelectedDashboard != null && Dashboards.IndexOf(SelectedDashboard) > 0));

        public DelegateCommand MoveDownCommand => _moveDownCommand ?? (_moveDownCommand = new DelegateCommand(o => Move(1), o => SelectedDashboard != null && Dashboards.IndexOf(SelectedDashboard) < Dashboards.Count - 1));

        private void Move(int step)
        {
            var index = Dashboards.IndexOf(SelectedDashboard);
            Dashboards.Move(index, index + step);
            // Moving keeps SelectedDashboard the same, so its setter does not refresh the
            // commands. They are refreshed here for the new position.
            MoveUpCommand.RaiseCanExecuteChanged();
            MoveDownCommand.RaiseCanExecuteChanged();
        }

        public DelegateCommand SetDefaultDashboardCommand => _setDefaultDashboardCommand ?? (_setDefaultDashboardCommand = new DelegateCommand(SetDefaultDashboardExecute));

        /// <summary>
        /// The default dialog is given a copy, because it hands the chosen dashboards' widgets to
        /// the copies it stores.
        /// </summary>
        private void SetDefaultDashboardExecute(object obj)
        {
            var vm = new SetDefaultDashboardViewModel(DashboardList.FromXML(Dashboards.ToXML()));
            ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm, new SetDefaultDashboardDialog());
        }

        /// <summary>
        /// Save only closes with true. Applying the list is left to the caller.
        /// </summary>
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(o => Close(true)));

        public DelegateCommand CloseCommand => CancelCommand;
    }
}
