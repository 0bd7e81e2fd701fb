/*
 * Lists the machines of one shop, each with its run rates, and opens documents in the shared
 * workspace to edit run rates and machines. Changing CurrentShopCode reloads the list through
 * UpdateRunRates. The refresh command, Refresh, an element removal and the closing of a machine
 * document it opened also reload it. SelectStationCommand stores the machine picked in the list,
 * and NewRunRateCommand hands that machine to the new run rate it opens. An existing run rate or
 * machine whose document is already open is activated instead of being opened a second time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ALRATRA.Logging;
using BRIRAVIK.Common;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Resources;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using BRIRAVIK.Common.Messages;
using BRIRAVIK.Data;
using BRIRAVIK.Security;
using ShopManager.System_Manager.Shops;
using Machine = BRIRAVIK.Services.ViewModels.Machine;

namespace SystemManager
{
    public class ManageRunRatesViewModel: ToolViewModel
    {
        #region Fields
        DelegateCommand _manageRunRateCommand;
        DelegateCommand _newRunRateCommand;
        DelegateCommand _removeElementCommand;
        DelegateCommand _refreshRunRatesCommand;
        DelegateCommand _selectStationCommand;
        DelegateCommand _manageMachineCommand;
        /// <summary>
        /// Shop codes offered for CurrentShopCode, read once from the shop service in the
        /// constructor.
        /// </summary>
        List<String> _availableShops;
        string _currentShopCode;
        List<PocoMachine> _machines;
        /// <summary>
        /// Machine picked through SelectStationCommand. Only its MachineNumber is set, and it stays
        /// null until a PocoMachine is picked.
        /// </summary>
        private Machine selectedMachine;
        #endregion

        #region Properties
        public List<string> AvailableShops
        {
            get
            {
                return _availableShops;
            }
            set
            {
                if (_availableShops != value)
                {
                    _availableShops = value;
                    OnPropertyChanged("AvailableShops");
                }
            }
        }

        public string CurrentShopCode
        {
            get
            {
                return _currentShopCode;
            }
            set
            {
                if (_currentShopCode != value)
                {
                    _currentShopCode = value;
                    OnPropertyChanged("CurrentShopCode");
                    // Any change of shop reloads the machine list, so the shown machines follow
                    // the chosen shop.
                    UpdateRunRates();
                }
            }
        }

        public List<PocoMachine> Machines
        {
            get
            {
                return _machines;
            }
            set
            {
                if (_machines != value)
                {
                    _machines = value;
                    OnPropertyChanged("Machines");
                }
            }
        }
        #endregion

        #region Constructor

        public ManageRunRatesViewModel(SystemManagerViewModel workspace) : base(workspace)
        {
            AvailableShops = ServiceLocator.Instance.GetService<IShopService>().GetShopCodes().ToList();
            // The current user's shop is the starting shop. Because the field starts null, the
            // setter already loads that shop's machines when the code is not null.
            CurrentShopCode = CurrentUser.AARShopCode;
            UpdateRunRates();
        }
        #endregion

        #region Commands
        /// <summary>
        /// Gets the ManagerunRateCommand.
        /// </summary>
        public DelegateCommand ManageRunRateCommand
        {
            get
            {
                return _manageRunRateCommand ?? (_manageRunRateCommand = new DelegateCommand(ManageRunRateCommandExecute));
            }
        }

        private void ManageRunRateCommandExecute(object obj)
        {
            RunRateViewModel runRateViewModel = obj as RunRateViewModel;

            // if user clicks the viewmodel that no longer exists, bail
            if (runRateViewModel == null)
                return;

            // Run rates are matched by Id, so a second click on the same run rate activates its
            // open document instead of adding another.
            RunRateSetupViewModel document = _workspace.Documents.OfType<RunRateSetupViewModel>().
                FirstOrDefault(d => d.RunRate.Id == runRateViewModel.Id);

            // if RunRateViewModel document already exists, show it
            if (document != null)
            {
                _workspace.ActiveDocument = document;
                return;
            }

            // if not, create it and show it
            RunRateSetupViewModel runRateSetupViewModel = new RunRateSetupViewModel(runRateViewModel, false, _workspace);

            _workspace.Documents.Add(runRateSetupViewModel);
            _workspace.ActiveDocument = runRateSetupViewModel;
        }

        /// <summary>
        /// Gets the NewRunRateCommand.
        /// </summary>
        public DelegateCommand NewRunRateCommand
        {
            get { return _newRunRateCommand ?? (_newRunRateCommand = new DelegateCommand(NewRunRateCommandExecute, NewRunRateCommandCanExecute)); }
        }

        private void NewRunRateCommandExecute(object obj)
        {
            // The new run rate starts in the current shop with the machine last picked in the
            // list, or none. RunRateSetupViewModel.LoadMachines then swaps this number-only
            // Machine for the shop's matching machine, or clears it if the shop has none.
            RunRateSetupViewModel runRateSetupViewModel = new RunRateSetupViewModel(
                    new RunRateViewModel() { AarShopCode = CurrentShopCode, Machine = selectedMachine },
                    true,
                    _workspace);
            _workspace.Documents.Add(runRateSetupViewModel);
            _workspace.ActiveDocument = runRateSetupViewModel;
        }

        private bool NewRunRateCommandCanExecute(object obj)
        {
            return CurrentUser.HasPermission(Permission.ModifyViewCreateElements);
        }

        public DelegateCommand SelectStationCommand
        {
            get { return _selectStationCommand ?? (_selectStationCommand = new DelegateCommand(SelectStationCommandExecute)); }
        }
        private void SelectStationCommandExecute(object obj)
        {
            // Any other argument leaves the previous pick in place.
            if(obj is PocoMachine)
            {
                var machine = obj as PocoMachine;
                selectedMachine = new Machine { MachineNumber = machine.MachineNumber };
            }
        }

        /// <summary>
        /// Opens the document of the machine passed (a PocoMachine of the list), or of a new machine
        /// of the current shop; a save refreshes the list.
        /// </summary>
        public DelegateCommand ManageMachineCommand => _manageMachineCommand ?? (_manageMachineCommand = new DelegateCommand(o =>
        {
            // This is null when the argument is not a PocoMachine, which selects the new-machine
            // branch below.
            var number = (o as PocoMachine)?.MachineNumber;
            var document = _workspace.Documents.OfType<ManageMachineViewModel>().FirstOrDefault(d => d.Machine.ShopCode == CurrentShopCode && d.Machine.MachineNumber == number);
            if (document == null)
            {
                // A new machine gets number -1 and a placeholder name in the current shop. An
                // existing one is read again from the shop service by shop code and number.
                var machine = number == null ? new Machine { ShopCode = CurrentShopCode, MachineNumber = -1, MachineName = "New Machine" } : ServiceLocator.Instance.GetService<IShopService>().GetMachine(CurrentShopCode, number.Value);
                document = new ManageMachineViewModel(machine, _workspace);
                // The handler ignores the saved flag, so the list reloads however the document is
                // closed. It is only attached to documents created here.
                document.DocumentClosed += (sender, saved) => UpdateRunRates();
            }
            _workspace.Open(document);
        }, o => CurrentUser.HasPermission(Permission.ManageMachines)));

        /// <summary>
        /// Gets the RemoveElementCommand.
        /// </summary>
        public DelegateCommand RemoveElementCommand
        {
            get { return _removeElementCommand ?? (_removeElementCommand = new DelegateCommand(RemoveElementCommandExecute, RemoveElementCommandCanExecute)); }
        }

        private bool RemoveElementCommandCanExecute(object obj)
        {
            return CurrentUser.HasPermission(Permission.ModifyViewCreateElements);
        }

        private void RemoveElementCommandExecute(object obj)
        {
            ComponentElementDescriptionViewModel evm = obj as ComponentElementDescriptionViewModel;
            if (obj != null)
            {
                var service = ServiceLocator.Instance.GetService<IElementDescriptionService>();
                
                // An element the service reports as in use for its shop is not deleted. The user
                // gets a message and the method returns before the reload at the end.
                if (evm != null && service.InUse(evm.ElementId, evm.AarShopCode))
                {
                    ServiceLocator.Instance.GetService<IDialogService>().ShowMessageBox(ResourceStrings.UnableToDeleteElementInUse);
                    return;
                }
                try
                {
                    ServiceLocator.Instance.GetService<IElementDescriptionService>().Delete(evm);
                }
                catch (Exception ex)
                {
                    // A failed delete is only written to the console, and the list is still
                    // reloaded below.
                    System.Console.WriteLine(ex);
                }
                
            }
            UpdateRunRates();
        }

        public DelegateCommand RefreshRunRatesCommand
        {
            get
            {
                return _refreshRunRatesCommand ?? (_refreshRunRatesCommand = new DelegateCommand(RefreshRunRatesCommandExecute));
            }
        }

        private void RefreshRunRatesCommandExecute(object obj)
        {
            // The wait cursor is shown only for the duration of the reload, which runs on this
            // thread between the two messages.
            Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(true));
            UpdateRunRates();
            Messenger.Send<ShowWaitCursorMessage>(new ShowWaitCursorMessage(false));
        }

        public void UpdateRunRates()
        {
            IOeeService oeeService = ServiceLocator.Instance.GetService<IOeeService>();
            IShopService shopService = ServiceLocator.Instance.GetService<IShopService>();
            List<PocoMachine> machines = new List<PocoMachine>();
            try
            {
                // Machine number 0 is left out, as in RunRateSetupViewModel.LoadMachines. Each
                // remaining machine costs one run-rate query to the OEE service.
                foreach (var m in shopService.GetMachines(CurrentShopCode).Where(m => m.MachineNumber != 0))
                {
                    var pm = new PocoMachine()
                    {
                        MachineNumber = m.MachineNumber,
                        MachineName = m.MachineName,
                        RunRates = oeeService.GetRunRates(CurrentShopCode, m.MachineNumber).ToList()
                    };

                    machines.Add(pm);
                }
            }
            catch (Exception ex)
            {
                // A failure is logged, and the machines collected before it are still shown. For
                // example, if the third machine's query throws, the first two are listed.
                Logger.LogException(ex);
            }

            // The list is a new instance on every call, so the setter's reference check always
            // passes and raises Machines.
            Machines = machines;
        }

        public override void Refresh()
        {
            // RunRateSetupViewModel calls this through the workspace's active tool after a
            // successful save, so the saved run rate shows up here.
            UpdateRunRates();
        }
        #endregion Commands
    }
}
