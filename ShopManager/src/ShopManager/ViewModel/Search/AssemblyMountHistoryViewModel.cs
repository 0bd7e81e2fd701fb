/*
 * Lazily loads one assembly's mount history for a search view and offers commands that open a
 * mount-data details dialog or run a press report for a chosen history entry. Loading happens only
 * while the view model is selected: setting IsSelected to true, or reading MountItems while
 * selected, fetches the history through the service locator if no list is cached yet. Both
 * commands take the history entry as their parameter and do nothing unless it is a
 * MountHistoryItem. The property setters raise PropertyChanged only when the value changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using ShopManager.Annotations;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.ViewModels;
using System.Diagnostics;
using System.ComponentModel;

namespace ShopManager.ViewModel.Search
{
    public class AssemblyMountHistoryViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Identifier passed to the assembly service when fetching history; it is set once, by the
        /// constructor.
        /// </summary>
        private Guid _assemblyId;
        public AssemblyMountHistoryViewModel(Guid assemblyId)
        {
            _assemblyId = assemblyId;
        }

        private bool _isSelected;
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                // Returning on an unchanged value avoids a redundant notification and a repeated
                // load attempt.
                if (value == _isSelected)
                    return;

                _isSelected = value;
                OnPropertyChanged();

                // Deselecting does not clear the list, so selecting again reuses the cached items.
                if (_isSelected)
                    RefreshMountItems();
            }
        }

        private List<MountHistoryItem> _mountItems;

        public List<MountHistoryItem> MountItems
        {
            get
            {
                // Reading the property can trigger the load; while unselected it returns null or
                // the list cached earlier.
                RefreshMountItems();
                return _mountItems;
            }
            set
            {
                // The lists are compared by reference, so assigning a new list with the same
                // contents still raises a notification.
                if (Equals(value, _mountItems))
                    return;

                _mountItems = value;
                OnPropertyChanged();
            }
        }

        private MountHistoryItem _selectedMountItem;

        public MountHistoryItem SelectedMountItem
        {
            get { return _selectedMountItem; }
            set
            {
                if (Equals(value, _selectedMountItem))
                    return;

                _selectedMountItem = value;
                OnPropertyChanged();
            }
        }

        private void RefreshMountItems()
        {
            // The null check makes this a one-time load: once a list is assigned, even an empty
            // one, the service is not queried again. Assigning through MountItems rather than the
            // field raises the change notification.
            if (IsSelected && _mountItems == null)
            {
                var sw = Stopwatch.StartNew();

                // Entries are ordered by component type name, then component index, then mount
                // time. For example, two entries with the same type and index appear with the
                // earlier mount first.
                MountItems = ServiceLocator.Instance.GetService<IAssemblyService>()
                    .GetMountHistory(_assemblyId)
                    .OrderBy(m => m.ComponentTypeName).ThenBy(m => m.ComponentIndex).ThenBy(m => m.MountTimestamp)
                    .ToList();
            }
        }

        private DelegateCommand _navigateToMountDataCommand;
        public DelegateCommand NavigateToMountDataCommand
        {
            get
            {
                // The command is created on first access and reused afterwards, so every binding
                // sees the same instance.
                return _navigateToMountDataCommand ?? (_navigateToMountDataCommand =
                    new DelegateCommand(NavigateToMountDataExecute, CanNavigateToMountData));
            }
        }

        private bool CanNavigateToMountData(object obj)
        {
            return obj is MountHistoryItem;
        }

        private void NavigateToMountDataExecute(object obj)
        {
            var mountItem = obj as MountHistoryItem;
            if (mountItem == null) return;

            // Mount details come from the component service by the entry's Id, while the component
            // configuration is looked up on the entry's assembly.
            var md = ServiceLocator.Instance.GetService<IComponentService>().GetMountData(mountItem.Id);

            // The configuration whose type and index match the entry is chosen; if none matches,
            // FirstOrDefault passes null to the constructor.
            var vm = new MountDataDetailsViewModel(
                ServiceLocator.Instance.GetService<IAssemblyService>().Find(mountItem.AssemblyId)
                .AssemblyConfiguration.ComponentConfigurations.FirstOrDefault(x => x.ComponentType == mountItem.ComponentTypeName && x.Index == mountItem.ComponentIndex),
                md.ChartData, md.AarMinForce, md.AarMaxForce)
            {
                Id = md.Id,
                ComponentType = mountItem.ComponentTypeName,
                Name = mountItem.ComponentName,
                SerialNumber = mountItem.SerialNumber,
                MountTimestamp = md.MountTimestamp,
                MountOperator = md.Operator,
                MountMachine = md.MachineName,
                MountingForce = md.MountingForce,
                SpikeHeight = md.SpikeHeight,
                TotalForce = md.PeakForce,
                Misfit = md.Misfit,
                MisfitDescription = md.MisfitDescription,
                ReviewedBy = md.ReviewedBy,
                Remount = md.Remount,
                Comment = md.Comment,
                DemountMachine = mountItem.DemountMachine,
                DemountOperator = mountItem.DemountOperator,
                DemountTimestamp = mountItem.DemountDate,
                DemountComment = mountItem.DemountComment
            };
            ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm, false);
        }

        private DelegateCommand _printPressReportCommand;

        public DelegateCommand PrintPressReportCommand => _printPressReportCommand ?? (_printPressReportCommand =
            new DelegateCommand(PrintPressReportExecute, CanPrintPressReport));

        private void PrintPressReportExecute(object obj)
        {
            var mountItem = obj as MountHistoryItem;
            if (mountItem == null)
                return;

            // A report name from Settings takes precedence, and Preferences is consulted only when
            // Settings returns null. An empty or whitespace name from Settings is not replaced,
            // and the check below treats it as unconfigured.
            var reportName = Settings.GetString("Reports/PressReport", null) ?? Preferences.GetString("Reports/PressReport", null);
            if (string.IsNullOrWhiteSpace(reportName))
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox("Press Report not specified.  Please configure your report preferences and try again.", "Report not specified", MessageDialogIcon.Error);
                return;
            }

            var report = ServiceLocator.Instance.GetService<IReportService>().GetReport(reportName);
            if (report == null)
            {
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox($"The specified report '{reportName}' could not be found. Please verify your report preferences and try again.", "Report not found", MessageDialogIcon.Error);
                return;
            }

            // The report receives the entry Id under the key ID; the case-insensitive comparer
            // lets a lookup for "id" find it too.
            var parms = new Dictionary<string, object>(StringComparer.InvariantCultureIgnoreCase) { { "ID", mountItem.Id } };
            report.ShowReportCommand.Execute(parms);
        }

        /// <summary>
        /// Same rule as navigation: the command is enabled only for a MountHistoryItem parameter.
        /// </summary>
        private bool CanPrintPressReport(object obj) => obj is MountHistoryItem;

        #region Property Changed

        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion
    }
}
