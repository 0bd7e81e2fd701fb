/*
 * Reports a machine's work state to a remote OEE service and watches the expected run rate.
 * StartWork fetches the unit time, starts the run and arms a shared timer that raises
 * RunRateMissed if no unit is reported in time. ReportWorkComplete reports a unit and then
 * restarts the cycle through StartWork. StopWork stops the run and disarms the timer.
 * StartDowntime saves a downtime and shows a dialog; depending on the answer, it raises
 * NavigateToDowntime or resumes work. Service calls run on thread-pool tasks, log exceptions
 * instead of throwing, and are skipped when no service address is set.
 */
using ALRATRA.Logging;
using System;
using System.Threading.Tasks;
using BRIRAVIK.DataContracts.Oee;
using BRIRAVIK.Security;
using BRIRAVIK.ServiceClients.Oee;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Common.Oee
{
    public class OeeHelper
    {
        private static Machine _currentMachine;
        public static Machine CurrentMachine
        {
            get
            {
                // The machine is looked up once from the configured shop code and machine number
                // and then cached. A null result is not cached, so the lookup is repeated next
                // time.
                if (_currentMachine == null)
                {
                    _currentMachine = ServiceLocator.Instance.GetService<IShopService>().GetMachine(ALRATRA.MachineSettings.AARShopCode, ALRATRA.MachineSettings.MachineNumber);
                }
                return _currentMachine;
            }
        }
        public static string GetOeeServiceAddress()
        {
            string wcfAddress = Settings.GetString("Lorrania6ServiceAddress", null);
            // Null when the setting is missing, so the callers skip the call.
            return string.IsNullOrWhiteSpace(wcfAddress) ? null : wcfAddress.TrimEnd(new char[] { '\\', '/' }) + "/BRIRAVIK/OEEService/OEE";
        }

        /// <summary>
        /// Shared by StartWork, StopWork and the elapsed callback. StartWork disposes the previous
        /// timer before replacing it.
        /// </summary>
        private static System.Threading.Timer _oeeRunRateTimer;
        public static EventHandler RunRateMissed;
        public static EventHandler NavigateToDowntime;

        public static void StopWork()
        {
            StopWork(CurrentMachine);
        }
        public static void StopWork(Machine machine)
        {
            Task.Run(() =>
            {
                try
                {
                    string oeeServiceAddress = GetOeeServiceAddress();
                    if (string.IsNullOrWhiteSpace(oeeServiceAddress)) return;

                    OeeClient client = OeeClient.GetServiceClient(oeeServiceAddress);
                    Logger.LogInfo("OEE - StopWork called");
                    // Here alone, a null machine falls back to the configured shop code and
                    // machine number, and the response is not checked.
                    StopRunRateResponse response = client.StopRunRate(new StopRunRateRequest() { ShopCode = machine?.ShopCode ?? ALRATRA.MachineSettings.AARShopCode, MachineNumber = machine?.MachineNumber ?? ALRATRA.MachineSettings.MachineNumber });

                    // The timer is disarmed only after the stop call returns; if that call throws,
                    // the timer stays armed.
                    _oeeRunRateTimer?.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            });
        }

        public static void StartWork()
        {
            StartWork(CurrentMachine);
        }
        public static void StartWork(Machine machine)
        {
            Task.Run(() =>
            {
                try
                {
                    string oeeServiceAddress = GetOeeServiceAddress();
                    if (string.IsNullOrWhiteSpace(oeeServiceAddress)) return;

                    OeeClient client = OeeClient.GetServiceClient(oeeServiceAddress);
                    RetrieveRunRateRequest runRateRequest = new RetrieveRunRateRequest() { ShopCode = machine.ShopCode, MachineNumber = machine.MachineNumber };
                    Logger.LogInfo("OEE - StartWork called");
                    RetrieveRunRateResponse runRateResponse = client.RetrieveRunRate(runRateRequest);
                    // On failure the run is not started, and any existing timer is left untouched.
                    if (runRateResponse.TransactionFailed)
                    {
                        Logger.LogError($"Failed to start Oee timer - {runRateResponse.ResponseMessage}");
                        return;
                    }

                    StartRunRateResponse startResponse = client.StartRunRate(new StartRunRateRequest() { ShopCode = machine.ShopCode, MachineNumber = machine.MachineNumber });

                    // The timer first fires after one unit time, for example 90 s. The callback
                    // then disarms it, so it fires once per StartWork. A missing or zero unit time
                    // leaves any previous timer in place.
                    if (runRateResponse?.UnitTime != null && runRateResponse?.UnitTime.TotalSeconds > 0)
                    {
                        _oeeRunRateTimer?.Dispose();
                        _oeeRunRateTimer = new System.Threading.Timer(OeeTimerElapsed, null, runRateResponse.UnitTime, runRateResponse.UnitTime);
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            });
        }

        private static void OeeTimerElapsed(object state)
        {
            // The timer is disarmed before the event is raised, so a missed run rate is reported
            // once until StartWork arms the timer again.
            _oeeRunRateTimer.Change(System.Threading.Timeout.Infinite, System.Threading.Timeout.Infinite);
            RunRateMissed?.Invoke(null, EventArgs.Empty);
        }

        public static void StartDowntime()
        {
            StartDowntime(CurrentMachine);
        }
        public static void StartDowntime(Machine machine)
        {
            Downtime downtime = new Downtime()
            {
                AarShopCode = machine.ShopCode,
                MachineNumber = machine.MachineNumber,
                Operator = CurrentUser.Username,
                StartTime = DateTime.Now,
                Comment = string.Empty,
            };

            Logger.LogInfo("OEE - Start Downtime");
            // The downtime is saved on the calling thread before the dialog appears.
            ServiceLocator.Instance.GetService<IDowntimeService>().SaveDowntime(downtime);

            OeeDowntimeViewModel vm = new OeeDowntimeViewModel(downtime);
            vm.OnCloseDialog += OeeDowntimePromptClosed;

            // Dispatcher.Invoke moves the dialog onto the UI thread, so this method can be called
            // from a background thread; it blocks until ShowDialog returns.
            System.Windows.Application.Current.Dispatcher.Invoke(() => ServiceLocator.Instance.GetService<IDialogService>().ShowDialog(vm, new OeeDowntimePopup()));
        }
        private static void OeeDowntimePromptClosed(object sender, bool? result)
        {
            if (sender is OeeDowntimeViewModel vm)
            {
                // Unsubscribing means this handler runs at most once for each dialog.
                vm.OnCloseDialog -= OeeDowntimePromptClosed;
            }

            // Only an explicit true keeps the machine in downtime. False or null resumes work on
            // CurrentMachine, even if the downtime was started for another machine.
            if (result == true)
            {
                Logger.LogInfo("OEE - Downtime started and user chose to leave in downtime");
                NavigateToDowntime?.Invoke(null, EventArgs.Empty);
            }
            else
            {
                Logger.LogInfo("OEE - Downtime started and user chose to return to service");
                StartWork();
            }

        }

        public static void ReportWorkComplete()
        {
            ReportWorkComplete(CurrentMachine);
        }
        public static void ReportWorkComplete(Machine machine)
        {
            Task.Run(() =>
            {
                try
                {
                    string oeeServiceAddress = GetOeeServiceAddress();
                    if (string.IsNullOrWhiteSpace(oeeServiceAddress)) return;

                    OeeClient client = OeeClient.GetServiceClient(oeeServiceAddress);
                    NotifyUnitCompleteRequest ucrequest = new NotifyUnitCompleteRequest() { MachineNumber = machine.MachineNumber, ShopCode = machine.ShopCode };

                    NotifyUnitCompleteResponse response = client.NotifyUnitComplete(ucrequest);
                    Logger.LogInfo("OEE - Notify Unit Complete");
                    if (response.TransactionFailed)
                    {
                        Logger.LogError($"OEE - Failed to report work complete: {response.ResponseMessage}");
                    }

                    // This runs even when the report failed, so each completed unit arms the
                    // run-rate timer for the next one.
                    StartWork(machine);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex);
                }
            });
        }

    }
}
