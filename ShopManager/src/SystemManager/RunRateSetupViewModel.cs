/*
 * Edits one run rate in a workspace document: its name, shop, machine, start, end and unit times,
 * weekdays, and a list of exceptions that have their own weekdays. Weekday flags are shown as
 * seven checkbox items built from the flags, and they are folded back into flags on save or when
 * an exception is applied. The view model listens both to its own PropertyChanged and to the run
 * rate's, so edits set HasChanged, which SaveCommand requires along with its field checks. A
 * successful save stores the run rate through the OEE service, resets HasChanged through
 * Initialize and refreshes the workspace's active tool.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BRIRAVIK.Services;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Services.Resources;
using System.ComponentModel;
using BRIRAVIK.Security;

namespace SystemManager
{
    public class RunRateSetupViewModel : DocumentViewModel
    {
        #region Fields

        RunRateViewModel _runRate;
        DelegateCommand _saveCommand;
        Permission _permissionLevel;
        DelegateCommand _addExceptionCommand;
        RunRateExceptionViewModel _selectedException;
        DelegateCommand _editExceptionCommand;
        DelegateCommand _removeExceptionCommand;
        List<PocoSelectableDay> _days;
        List<PocoSelectableDay> _selectedExceptionDays;
        List<Machine> _machines;

        #endregion

        #region Properties
        public Permission PermissionLevel
        {
            get { return _permissionLevel; }
            set
            {
                if (value == _permissionLevel) return;
                _permissionLevel = value;
                OnPropertyChanged("PermissionLevel");
                OnPropertyChanged("CanManageRunRate");
                OnPropertyChanged("CanManageLookups");
            }
        }

        public RunRateViewModel RunRate
        {
            get { return _runRate; }
            set
            {
                // Moving the handler from the old run rate to the new one ensures that only edits
                // of the current run rate reach this document.
                if (Equals(value, _runRate)) return;
                if (_runRate != null)
                    _runRate.PropertyChanged -= RunRateOnPropertyChanged;
                _runRate = value;
                if (_runRate != null)
                    _runRate.PropertyChanged += RunRateOnPropertyChanged;
                OnPropertyChanged("RunRate");
            }
        }

        private void RunRateOnPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName == "Name")
            {
                // Keeps the document title equal to the run rate's name as it is typed.
                Title = RunRate.Name;
            }
            if (e.PropertyName == "AarShopCode")
                LoadMachines();

            // Re-raising RunRate passes through RunRateChanged on this object, which sets
            // HasChanged. This is how an edit of the run rate makes the document savable.
            OnPropertyChanged("RunRate");
            SaveCommand.RaiseCanExecuteChanged();
            AddExceptionCommand.RaiseCanExecuteChanged();
        }

        public bool IsNewRunRate { get; set; }

        public RunRateExceptionViewModel SelectedException
        {
            get { return _selectedException; }
            set
            {
                if (Equals(value, _selectedException)) return;

                _selectedException = value;
                EditExceptionCommand.RaiseCanExecuteChanged();
                RemoveExceptionCommand.RaiseCanExecuteChanged();

                // Clearing the selection leaves SelectedExceptionDays as it was.
                if (_selectedException != null)
                    GetSelectedExceptionDays();

                OnPropertyChanged("SelectedException");
            }
        }

        public List<PocoSelectableDay> Days
        {
            get { return _days; }
            set
            {
                if (Equals(value, _days)) return;
                _days = value;
                OnPropertyChanged("Days");
                SaveCommand.RaiseCanExecuteChanged();
            }
        }

        public List<PocoSelectableDay> SelectedExceptionDays
        {
            get { return _selectedExceptionDays; }
            set
            {
                if (Equals(value, _selectedExceptionDays)) return;
                _selectedExceptionDays = value;
                OnPropertyChanged("SelectedExceptionDays");
            }
        }

        /// <summary>
        /// Filled by LoadDerivedProperties, and it raises no change notification of its own.
        /// </summary>
        public List<string> AvailableShopCodes { get; set; }

        public List<Machine> Machines
        {
            get { return _machines; }
            set {
                if (Equals(value, _machines))
                    return;
                _machines = value;
                OnPropertyChanged("Machines");
            }
        }

        /// <summary>
        /// Read on each access, so it reflects the user's permission at that moment.
        /// </summary>
        public bool CanManageRunRate
        {
            get { return CurrentUser.HasPermission(Permission.ModifyViewCreateOEERunRates); }
        }

        #endregion Properties
        #region Constructor
        public RunRateSetupViewModel(RunRateViewModel runRate, bool isNewRunRate, SystemManagerViewModel workspace)
            : base(workspace)
        {
            this.RunRate = runRate;
            IsNewRunRate = isNewRunRate;

            LoadMachines();

            this.RunRate.PropertyChanged += RunRateOnPropertyChanged;


            Initialize();
        }
        public void Initialize()
        {
            try
            {
                // Days are rebuilt before HasChanged is reset. On a later call after a save, the
                // rebuild raises Days through the existing subscription, and the reset below then
                // clears the mark it leaves.
                LoadDerivedProperties();

                HasChanged = false;
                // From here on, every property change except HasChanged and Title marks the
                // document as changed.
                PropertyChanged += RunRateChanged;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        private void LoadDerivedProperties()
        {
            IShopService shopService = ServiceLocator.Instance.GetService<IShopService>();

            AvailableShopCodes = shopService.GetShopCodes().ToList();

            // One checkbox item per weekday, checked when the run rate's flag for that day is set.
            // For example, flags Monday | Friday check only the Monday and Friday items.
            Days = new List<PocoSelectableDay>()
            {
                new PocoSelectableDay { Day = DayOfWeek.Sunday, IsChecked = (RunRate.Days & FlaggableDays.Sunday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Monday, IsChecked = (RunRate.Days & FlaggableDays.Monday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Tuesday, IsChecked = (RunRate.Days & FlaggableDays.Tuesday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Wednesday, IsChecked = (RunRate.Days & FlaggableDays.Wednesday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Thursday, IsChecked = (RunRate.Days & FlaggableDays.Thursday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Friday, IsChecked = (RunRate.Days & FlaggableDays.Friday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Saturday, IsChecked = (RunRate.Days & FlaggableDays.Saturday) > FlaggableDays.None }
            };

            foreach(PocoSelectableDay day in Days)
                day.PropertyChanged += (sender, args) => { SaveCommand.RaiseCanExecuteChanged(); OnPropertyChanged("RunRate"); };

        }
        #endregion

        private void LoadMachines()
        {
            try
            {
                // With no shop code nothing loads, and Machines and RunRate.Machine are left as
                // they are.
                if (!string.IsNullOrEmpty(RunRate.AarShopCode))
                {
                    var shopService = ServiceLocator.Instance.GetService<IShopService>();
                    Machines = shopService.GetMachines(RunRate.AarShopCode).Where(m => m.MachineNumber != 0).ToList();
                    // A run rate with no machine compares number 0, which the filter above
                    // removed, so it falls to the else branch and stays null. On a match, the run
                    // rate's Machine is replaced by the list's own object. For example, the
                    // number-only machine 5 from ManageRunRatesViewModel becomes the shop's full
                    // machine 5.
                    if (Machines.Any(m => (m.MachineNumber == (RunRate.Machine?.MachineNumber ?? 0))))
                    {
                       RunRate.Machine = Machines.FirstOrDefault(m => m.MachineNumber == RunRate.Machine.MachineNumber); 
                    }
                    else
                        RunRate.Machine = null;
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
            }
        }

        #region Commands
        public override bool Save()
        {
            // Save reports false when the checks fail, and also after a failed save, since
            // HasChanged then stays set. A successful save runs Initialize, which clears it, so
            // true is returned.
            if (!SaveCommandCanExecute(null))
                return false;
            SaveCommandExecute(null);
            return !HasChanged;
        }

        private void GetSelectedExceptionDays()
        {
            // Built fresh on each new selection from the exception's flags, in the same way as
            // Days.
            SelectedExceptionDays = new List<PocoSelectableDay>()
            {
                new PocoSelectableDay { Day = DayOfWeek.Sunday, IsChecked = (SelectedException.Days & FlaggableDays.Sunday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Monday, IsChecked = (SelectedException.Days & FlaggableDays.Monday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Tuesday, IsChecked = (SelectedException.Days & FlaggableDays.Tuesday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Wednesday, IsChecked = (SelectedException.Days & FlaggableDays.Wednesday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Thursday, IsChecked = (SelectedException.Days & FlaggableDays.Thursday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Friday, IsChecked = (SelectedException.Days & FlaggableDays.Friday) > FlaggableDays.None },
                new PocoSelectableDay { Day = DayOfWeek.Saturday, IsChecked = (SelectedException.Days & FlaggableDays.Saturday) > FlaggableDays.None }
            };
        }

        /// <summary>
        /// Gets the SaveCommand
        /// </summary>
        public DelegateCommand SaveCommand
        {
            get { return _saveCommand ?? (_saveCommand = new DelegateCommand(SaveCommandExecute, SaveCommandCanExecute)); }
        }

        private bool SaveCommandCanExecute(object obj)
        {
            // Every condition must hold: an unsaved change, a name, a shop, a machine, start, end
            // and unit times other than TimeSpan.MinValue, and at least one ticked day.
            if(HasChanged && 
                !String.IsNullOrEmpty(RunRate.Name) && 
                !String.IsNullOrEmpty(RunRate.AarShopCode) && 
                RunRate.Machine != null &&
                RunRate.StartTime != TimeSpan.MinValue &&
                RunRate.EndTime != TimeSpan.MinValue &&
                RunRate.UnitTime != TimeSpan.MinValue &&
                Days.Any(d => d.IsChecked) )
            return true;

            return false;
        }

        private void SaveCommandExecute(object obj)
        {

            // Flags are rebuilt from the checkboxes, each bit being 1 shifted by the DayOfWeek
            // value. Sunday (0) gives 1 and Monday (1) gives 2, so Monday and Wednesday together
            // give 2 | 8 = 10. These positions must agree with the FlaggableDays values that
            // LoadDerivedProperties reads back.
            RunRate.Days = FlaggableDays.None;
            foreach (PocoSelectableDay day in Days.Where(d => d.IsChecked))
                RunRate.Days |= (FlaggableDays)(1 << (int)day.Day);

            IOeeService oeeService = ServiceLocator.Instance.GetService<IOeeService>();
            try
            {
                oeeService.SaveRunRate(RunRate);

                // Initialize rebuilds Days and clears HasChanged, so SaveCommand is disabled until
                // the next edit.
                Title = RunRate.Name;
                Initialize();

                IToolViewModel tool = _workspace.ActiveTool;
                // The active tool, such as ManageRunRatesViewModel, reloads its lists through
                // Refresh so the saved run rate appears there.
                if (tool != null)
                    tool.Refresh();
            }
            catch (Exception ex)
            {
                Logger.LogException(ex);
                // The innermost exception's message goes into the dialog, while the full exception
                // was already logged above.
                while (ex.InnerException != null)
                    ex = ex.InnerException;

                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(String.Format(ResourceStrings.ErrorOccurredWithMessage, ex.Message), 
                    ResourceStrings.SaveFailed,
                    new String[] { ResourceStrings.Ok }, 
                    MessageDialogIcon.Error);
            }
        }

        /// <summary>
        /// Gets the AddExceptionCommand
        /// </summary>
        public DelegateCommand AddExceptionCommand
        {
            get { return _addExceptionCommand ?? (_addExceptionCommand = new DelegateCommand(AddExceptionCommandExecute, AddExceptionCommandCanExecute)); }
        }

        private bool AddExceptionCommandCanExecute(object obj)
        {
            return true;
        }

        private void AddExceptionCommandExecute(object obj)
        {
            // A new exception starts with no days, so every day box comes up unchecked. It joins
            // RunRate.Exceptions only when EditExceptionCommand runs.
            SelectedException = new RunRateExceptionViewModel() { Days = FlaggableDays.None };
        }

        /// <summary>
        /// Gets the EditExceptionCommand
        /// </summary>
        public DelegateCommand EditExceptionCommand
        {
            get { return _editExceptionCommand ?? (_editExceptionCommand = new DelegateCommand(EditExceptionCommandExecute, EditExceptionCommandCanExecute)); }
        }

        private void EditExceptionCommandExecute(object obj)
        {
            // Uses the same bit folding as SaveCommandExecute, applied to the selected exception's
            // checkboxes.
            SelectedException.Days = FlaggableDays.None;
            foreach (PocoSelectableDay day in SelectedExceptionDays.Where(d => d.IsChecked))
                SelectedException.Days |= (FlaggableDays)(1 << (int)day.Day);

            // An exception already in the list only gets its days updated; it stays selected and
            // HasChanged is set for it below.
            if (!RunRate.Exceptions.Contains(SelectedException))
            {
                // The run rate gets a new list rather than an added item, so the assignment hands
                // Exceptions a different list instance.
                List<RunRateExceptionViewModel> newList = new List<RunRateExceptionViewModel>(RunRate.Exceptions);
                newList.Add(SelectedException); //add our new object here
                RunRate.Exceptions = new List<RunRateExceptionViewModel>(newList);
                SelectedException = null;   //deselect the selecteditem
                HasChanged = true;  //change the parent object
            }
            else
                HasChanged = true;
        }

        private bool EditExceptionCommandCanExecute(object obj)
        {
            return SelectedException != null;
        }

        public DelegateCommand RemoveExceptionCommand
        {
            get { return _removeExceptionCommand ?? (_removeExceptionCommand = new DelegateCommand(RemoveExceptionCommandExecute, RemoveExceptionCommandCanExecute)); }
        }

        private void RemoveExceptionCommandExecute(object obj)
        {
            // Uses the same copy-and-reassign as adding; List.Remove drops only the first matching
            // entry.
            List<RunRateExceptionViewModel> newList = new List<RunRateExceptionViewModel>(RunRate.Exceptions);
            newList.Remove(SelectedException); //remove our object here
            RunRate.Exceptions = new List<RunRateExceptionViewModel>(newList);
            SelectedException = null;   //deselect the selecteditem
            HasChanged = true;  //change the parent object
        }

        private bool RemoveExceptionCommandCanExecute(object obj)
        {
            return SelectedException != null;
        }

        private void RunRateChanged(object sender, PropertyChangedEventArgs e)
        {
            // Notifications for HasChanged and Title do not count as edits, which also keeps the
            // Title raised below from setting HasChanged again.
            if (e.PropertyName != "HasChanged" && e.PropertyName != "Title")
                HasChanged = true;

            if (e.PropertyName != "Title")
                OnPropertyChanged("Title");

            // Rechecked on every notification, because most of SaveCommand's conditions,
            // HasChanged among them, change through property updates.
            SaveCommand.RaiseCanExecuteChanged();
        }
        #endregion Commands
    }
}
