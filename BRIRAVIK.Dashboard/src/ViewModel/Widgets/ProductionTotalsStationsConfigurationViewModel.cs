using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using ALRATRA;
using BRIRAVIK.Common;
using BRIRAVIK.Common.ViewModels;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Services.Interfaces;

namespace BRIRAVIK.Dashboard.ViewModel.Widgets
{
    /// <summary>
    /// Dialog that arranges the shop's machines into the labelled groups a production totals
    /// widget adds up. It edits copies of the groups, so a cancelled dialog changes nothing.
    /// </summary>
    public class ProductionTotalsStationsConfigurationViewModel : CloseableViewModel
    {
        private ProductionTotalsGroup _selectedGroup;
        private DelegateCommand _addGroupCommand;
        private DelegateCommand _removeGroupCommand;
        private DelegateCommand _addStationCommand;
        private DelegateCommand _removeStationCommand;
        private DelegateCommand _saveCommand;

        public ProductionTotalsStationsConfigurationViewModel(List<ProductionTotalsGroup> groups)
        {
            // Each group and its station list are copied, and a null list becomes empty. The
            // station objects themselves are shared with the caller's groups.
            Groups = new ObservableCollection<ProductionTotalsGroup>(groups.Select(g => new ProductionTotalsGroup
            {
                Label = g.Label,
                Stations = new List<ProductionTotalsStation>(g.Stations ?? new List<ProductionTotalsStation>())
            }));
            // Machines numbered zero or below are never offered.
            AvailableMachines = ServiceLocator.Instance.GetService<IShopService>().GetMachines(MachineSettings.AARShopCode).Where(m => m.MachineNumber > 0).ToList();
            // Null when there are no groups.
            SelectedGroup = Groups.FirstOrDefault();
        }

        public ObservableCollection<ProductionTotalsGroup> Groups { get; }

        public List<Machine> AvailableMachines { get; }

        public Machine SelectedMachine { get; set; }

        public ProductionTotalsStation SelectedStation { get; set; }

        /// <summary>
        /// The groups as the dialog leaves them, in their order.
        /// </summary>
        public List<ProductionTotalsGroup> SelectedStationGroups => Groups.ToList();

        public ProductionTotalsGroup SelectedGroup
        {
            get { return _selectedGroup; }
            set
            {
                if (Equals(value, _selectedGroup)) return;
                _selectedGroup = value;
                OnPropertyChanged();
            }
        }

        public DelegateCommand AddGroupCommand => _addGroupCommand ?? (_addGroupCommand = new DelegateCommand(o =>
        {
            // Numbered from the current count. With two groups, the new one is labelled "Group 3".
            // Labels are not checked for repeats.
            var group = new ProductionTotalsGroup { Label = $"Group {Groups.Count + 1}", Stations = new List<ProductionTotalsStation>() };
            Groups.Add(group);
            SelectedGroup = group;
        }));

        public DelegateCommand RemoveGroupCommand => _removeGroupCommand ?? (_removeGroupCommand = new DelegateCommand(o =>
        {
            if (SelectedGroup == null) return;
            Groups.Remove(SelectedGroup);
            // The selection moves to the first remaining group, or to null when none is left.
            SelectedGroup = Groups.FirstOrDefault();
        }));

        public DelegateCommand AddStationCommand => _addStationCommand ?? (_addStationCommand = new DelegateCommand(o =>
        {
            if (SelectedGroup == null || SelectedMachine == null) return;
            // A new list, so the view showing the group's stations reads it again.
            SelectedGroup.Stations = new List<ProductionTotalsStation>(SelectedGroup.Stations) { new ProductionTotalsStation { Machine = SelectedMachine } };
            // SelectedGroup is still the same object, so its change is raised by hand for views
            // bound through it.
            OnPropertyChanged(nameof(SelectedGroup));
        }));

        public DelegateCommand RemoveStationCommand => _removeStationCommand ?? (_removeStationCommand = new DelegateCommand(o =>
        {
            if (SelectedGroup == null || SelectedStation == null) return;
            // Compares by reference. A new list is built, as in AddStationCommand.
            SelectedGroup.Stations = SelectedGroup.Stations.Where(s => s != SelectedStation).ToList();
            OnPropertyChanged(nameof(SelectedGroup));
        }));

        /// <summary>
        /// SelectedStationGroups holds the result once this closes with true.
        /// </summary>
        public DelegateCommand SaveCommand => _saveCommand ?? (_saveCommand = new DelegateCommand(o => Close(true)));

        public DelegateCommand CloseCommand => CancelCommand;
    }
}
