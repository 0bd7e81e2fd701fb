/*
 * Backs the document that edits one machine of a shop, along with one quota and one run rate for
 * each of that shop's shifts. The constructor gives a new machine the next free number. It loads
 * the stored quotas and run rates, adds blank ones for shifts that have none, and pairs them by
 * shift into RunRatesWithQuotas. The exception commands change those run rate lists in place and
 * refresh the bound view. Save checks the machine number, then writes the machine, the quotas and
 * the run rates through the services and closes the document.
 */
using ALRATRA.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace ShopManager.System_Manager.Shops
{
    public class ManageMachineViewModel : SystemManager.DocumentViewModel
    {
        #region Private Members

        /// <summary>
        /// Set in the constructor for a machine whose number arrives as -1. Save reads it to decide
        /// whether to check for a duplicate number.
        /// </summary>
        private bool _isNew;

        private Machine _machine;

        private List<string> _availableApplications;

        private DelegateCommand _saveMachineCommand;
        private DelegateCommand _addRunRateExceptonCommand;
        private DelegateCommand _removeRunRateExceptonCommand;
        private DelegateCommand _editRunRateExceptionCommand;
        #endregion

        #region Private Properties

        /// <summary>
        /// A fixed list of application names, built anew on each read. The constructor merges it
        /// into AvailableApplications.
        /// </summary>
        private List<string> Applications => new List<string>
        {
            "Wheel Press Recorder",
            "Universal Press Recorder",
            "Bearing Press Recorder",
            "Component Demount",
            "Component Inspection",
            "Inbound Tracking",
            "Outbound Tracking",
            "Shop Metrix",
            "API Client",
            "Machine Interface",
        };

        #endregion
        #region Public Properties

        public bool IsNew
        {
            get => _isNew;
            set
            {
                if (Equals(value, _isNew))
                    return;
                _isNew = value;
                OnPropertyChanged(nameof(IsNew));
            }
        }

        public Machine Machine
        {
            get => _machine;
            set
            {
                if (Equals(value, _machine))
                    return;
                _machine = value;
                // The document title follows the machine name of each newly assigned machine.
                Title = Machine.MachineName;
                OnPropertyChanged(nameof(Machine));
            }
        }

        public List<string> AvailableApplications
        {
            get => _availableApplications;
            set
            {
                if (Equals(value, _availableApplications))
                    return;
                _availableApplications = value;
                OnPropertyChanged(nameof(AvailableApplications));
            }
        }

        /// <summary>
        /// Holds one entry per shift once the constructor succeeds. It stays unset if loading fails
        /// inside the constructor's try block.
        /// </summary>
        public List<RunRateWithQuota> RunRatesWithQuotas { get; set; }
        #endregion

        #region Constructor

        public ManageMachineViewModel(Machine machine, SystemManager.SystemManagerViewModel workspace) : base(workspace)
        {
            Machine = machine;
            // A machine number of -1 marks an unsaved machine. It gets the shop's highest machine
            // number plus one. For example, existing numbers 3 and 7 give 8, and a shop with no
            // machines gives 1.
            IsNew = machine.MachineNumber == -1;
            if(IsNew)
                Machine.MachineNumber = (short)((ServiceLocator.Instance.GetService<IShopService>().GetMachines(machine.ShopCode).OrderByDescending(m => m.MachineNumber).FirstOrDefault() //Get the highest Machine Number value
                    ?.MachineNumber ?? 0) + 1); //Add one to the value
            try
            {
                var quotas = ServiceLocator.Instance.GetService<IOeeService>().GetQuotas(Machine.ShopCode, Machine.MachineNumber)
                    .ToList();
                // This is the count of stored quotas, taken before blank ones are appended.
                // Appended quotas sit at index storedQuotas or later, which is how they are
                // flagged as new further down.
                var storedQuotas = quotas.Count;
                var shifts = ServiceLocator.Instance.GetService<IShiftSchedulingService>().GetShifts(Machine.ShopCode);
                // A shift counts as covered when some quota's Shift.Id equals the shift's Id.
                foreach (var shift in shifts.Where(s => quotas.All(q => q.Shift.Id != s.Id)))
                {
                    quotas.Add(new QuotaViewModel //Insert new quotas for any shifts not yet created
                    {
                        AarShopCode = Machine.ShopCode,
                        Machine = machine,
                        Name = machine.MachineName + " " + shift.Description,
                        Shift = shift,
                        Goal = 0,
                        StoredProcedure = string.Empty
                    });
                }
                var runrates = ServiceLocator.Instance.GetService<IOeeService>().GetRunRates(Machine.ShopCode, Machine.MachineNumber)
                    .ToList();
                // Run rates have no shift id, so a run rate belongs to a shift when its start
                // time, end time and days all equal the shift's. Two shifts with identical times
                // would both be paired with the first such run rate.
                Func<ShiftSchedulingViewModel, RunRateViewModel, bool> sameTimes = (s, r) => r.StartTime == s.StartTime && r.EndTime == s.EndTime && r.Days == s.DayOfWeek;
                foreach (var shift in shifts.Where(s => !runrates.Any(r => sameTimes(s, r))))
                {
                    // If copying the shift's exceptions throws, the error is logged. The same run
                    // rate is then added without its Exceptions set, so every shift still gets a
                    // run rate.
                    try
                    {
                        runrates.Add(new RunRateViewModel //Insert new run rates for any shifts not yet created
                        {
                            Id = Guid.Empty,
                            AarShopCode = Machine.ShopCode,
                            Machine = machine,
                            Name = machine.MachineName + " " + shift.Description,
                            Days = shift.DayOfWeek,
                            StartTime = shift.StartTime,
                            EndTime = shift.EndTime,
                            Exceptions = shift.Exceptions?.Select(e => new RunRateExceptionViewModel
                            {
                                Days = shift.DayOfWeek,
                                Description = e.Description,
                                Duration = e.Duration,
                                StartTime = e.ExceptionStart
                            }).ToList() ?? new List<RunRateExceptionViewModel>(),
                            UnitTime = (TimeSpan.Zero)
                        });
                    }
                    catch(Exception e)
                    {
                        Logger.LogException(e);
                        runrates.Add(new RunRateViewModel
                        {
                            Id = Guid.Empty,
                            AarShopCode = Machine.ShopCode,
                            Machine = machine,
                            Name = machine.MachineName + " " + shift.Description,
                            Days = shift.DayOfWeek,
                            StartTime = shift.StartTime,
                            EndTime = shift.EndTime,
                            UnitTime = TimeSpan.Zero
                        });
                    }
                }

                // Each shift pairs its run rate with its quota, whatever order they were stored in;
                // the quotas added above are new. A stored run rate that matches no shift is left
                // out.
                RunRatesWithQuotas = shifts.Select(shift =>
                {
                    // First cannot fail here for shifts from this list, because the loops above
                    // added a quota and a run rate for every shift that lacked one. The second
                    // argument marks the quota as new when its index is at or past storedQuotas.
                    var quota = quotas.First(q => q.Shift.Id == shift.Id);
                    return new RunRateWithQuota
                    {
                        RunRate = runrates.First(r => sameTimes(shift, r)),
                        Quota = new SystemManager.QuotaSetupViewModel(quota, quotas.IndexOf(quota) >= storedQuotas)
                    };
                }).ToList();

            }
            catch (Exception e)
            {
                // A failure anywhere in the loading is only logged, and the document still opens.
                Logger.LogException(e);
            }
            // Union drops duplicates. The list is the fixed names plus any other application types
            // already used by this shop's machines.
            AvailableApplications = Applications.Union(ServiceLocator.Instance.GetService<IShopService>().GetMachines(machine.ShopCode)
                .Select(m => m.ApplicationType).Distinct()).ToList();
        }

        #endregion


        /// <summary>
        /// Each command is created on first read and reused afterwards.
        /// </summary>
        public DelegateCommand AddRunRateExceptonCommand => _addRunRateExceptonCommand ?? (_addRunRateExceptonCommand = new DelegateCommand(AddRunRateExceptionExecute));

        private void AddRunRateExceptionExecute(object obj)
        {
            // The new exception takes the run rate's Id, which is Guid.Empty for a run rate
            // created in this constructor.
            if (!(obj is RunRateViewModel run)) 
                return;
            run.Exceptions.Add(new RunRateExceptionViewModel
            {
                RunRateId = run.Id
            });
            // The list is changed in place, so the default view over RunRatesWithQuotas is
            // refreshed for bound controls to re-read it.
            CollectionViewSource.GetDefaultView(RunRatesWithQuotas).Refresh();
        }

        public DelegateCommand RemoveRunRateExceptonCommand => _removeRunRateExceptonCommand ?? (_removeRunRateExceptonCommand = new DelegateCommand(RemoveRunRateExceptionExecute));

        private void RemoveRunRateExceptionExecute(object obj)
        {
            if (!(obj is RunRateExceptionViewModel exception))
                return;
            // Only the exception is passed in, so its owning run rate is found by searching each
            // run rate's exception list. If none holds it, nothing happens.
            var run = RunRatesWithQuotas.FirstOrDefault(r => r.RunRate.Exceptions.Contains(exception));
            if (run == null)
                return;
            run.RunRate.Exceptions.Remove(exception);
            CollectionViewSource.GetDefaultView(RunRatesWithQuotas).Refresh();
        }
        public DelegateCommand EditRunRateExceptionCommand => _editRunRateExceptionCommand ?? (_editRunRateExceptionCommand = new DelegateCommand(EditRunRateExceptionExecute));

        /// <summary>
        /// Edits the days of the exception passed in its dialog (ManageExceptionWindow).
        /// </summary>
        private void EditRunRateExceptionExecute(object obj)
        {
            if (obj is RunRateExceptionViewModel exception)
                ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(new SystemManager.ManageExceptionViewModel(exception));
        }

        #region Public Commands

        /// <summary>
        /// SaveMachineCanExecute always returns true, so the save command is never disabled.
        /// </summary>
        public DelegateCommand SaveMachineCommand => _saveMachineCommand ?? (_saveMachineCommand = new DelegateCommand(SaveMachineExecute, SaveMachineCanExecute));

        private bool SaveMachineCanExecute(object obj)
        {
            return true;
        }

        private void SaveMachineExecute(object obj)
        {
            Save();
        }

        #endregion

        #region Public  Methods

        public override bool Save()
        {
            try
            {
                // The wait cursor is turned on here. The finally block turns it off on every path,
                // including both validation failures and exceptions.
                Messenger.Send(new ShowWaitCursorMessage(true));
                // A number of zero or below is refused with a message before anything is written.
                if (Machine.MachineNumber <= 0)
                {
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.InvalidMachineNumber, ResourceStrings.SaveFailed,
                        new[] {ResourceStrings.Ok});
                    return false;
                }
                // Only a new machine is checked for duplicates, because an existing machine would
                // find its own record.
                if (IsNew && ServiceLocator.Instance.GetService<IShopService>().GetMachine(Machine.ShopCode, Machine.MachineNumber) != null)
                {
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.DuplicateMachineNumber, ResourceStrings.SaveFailed,
                        new[] { ResourceStrings.Ok });
                    return false;
                }
                // The three writes run in this order: machine, then quotas, then run rates. Each
                // one reads RunRatesWithQuotas, which must be set by the constructor.
                ServiceLocator.Instance.GetService<IShopService>().SaveMachine(Machine);
                ServiceLocator.Instance.GetService<IOeeService>().SaveQuotas(RunRatesWithQuotas.Select(r => r.Quota.Quota));
                ServiceLocator.Instance.GetService<IOeeService>().SaveRunRates(RunRatesWithQuotas.Select(r => r.RunRate));
                // The document signals a successful close before the flags are reset, and then
                // reports true.
                DocumentClosed?.Invoke(this, true);
                IsNew = false;
                HasChanged = false;
                HasBeenSaved = true;
                return true;
            }
            catch (Exception e)
            {
                // Any exception is logged and shown as a message, and Save then returns false.
                Logger.LogException(e);
                ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.UnableToSave, ResourceStrings.Error);
            }
            finally
            {
                Messenger.Send(new ShowWaitCursorMessage(false));
            }
            return false;
        }
        #endregion
    }
}
