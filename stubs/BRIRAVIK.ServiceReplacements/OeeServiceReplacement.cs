// Stands in for the outside OEE server that OeeClient calls at
// <Lorrania6ServiceAddress>/BRIRAVIK/OEEService/OEE. It keeps each machine's run rate, quota goal,
// running state and unit count in memory; the run rate and goal come in through SetRunRate and
// SetQuota.
using System;
using System.Collections.Generic;
using System.Linq;
using System.ServiceModel;
using BRIRAVIK.DataContracts.Oee;
using BRIRAVIK.ServiceContracts.Oee;

namespace BRIRAVIK.ServiceReplacements
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class OeeServiceReplacement : IOeeService
    {
        private class MachineState
        {
            public SetRunRateRequest RunRate;
            public int QuotaGoal;
            public int UnitCount;
            public bool Running;
            public DateTime UnitStarted;
        }

        private readonly Dictionary<string, MachineState> _machines = new Dictionary<string, MachineState>();

        private MachineState Machine(string shopCode, short machineNumber)
        {
            string key = shopCode + "/" + machineNumber;
            if (!_machines.TryGetValue(key, out var machine))
                _machines[key] = machine = new MachineState();
            return machine;
        }

        private static T Failed<T>(string message) where T : ResponseBase, new()
        {
            return new T { TransactionFailed = true, ResponseMessage = message };
        }

        private static bool InWindow(TimeSpan now, TimeSpan start, TimeSpan end)
        {
            return start <= end ? now >= start && now < end : now >= start || now < end;
        }

        private static bool InEffect(SetRunRateRequest runRate, DateTime now)
        {
            var today = (FlaggableDays)(1 << (int)now.DayOfWeek);
            return runRate.Days.HasFlag(today) && InWindow(now.TimeOfDay, runRate.StartTime, runRate.EndTime)
                && !(runRate.Exceptions ?? new List<RunRateException>()).Any(e => e.Days.HasFlag(today)
                    && InWindow(now.TimeOfDay, e.StartTime, e.StartTime + e.Duration));
        }

        public SetRunRateResponse SetRunRate(SetRunRateRequest request)
        {
            lock (_machines)
            {
                if (request.UnitTime <= TimeSpan.Zero)
                    return Failed<SetRunRateResponse>("The unit time must be positive.");
                Machine(request.ShopCode, request.MachineNumber).RunRate = request;
                return new SetRunRateResponse();
            }
        }

        public RetrieveRunRateResponse RetrieveRunRate(RetrieveRunRateRequest request)
        {
            lock (_machines)
            {
                var machine = Machine(request.ShopCode, request.MachineNumber);
                if (machine.RunRate == null)
                    return Failed<RetrieveRunRateResponse>("No run rate is set for this machine.");
                var now = DateTime.Now;
                return new RetrieveRunRateResponse
                {
                    UnitTime = machine.RunRate.UnitTime,
                    DueTime = (machine.Running ? machine.UnitStarted : now).TimeOfDay + machine.RunRate.UnitTime,
                    InEffect = InEffect(machine.RunRate, now),
                };
            }
        }

        public StartRunRateResponse StartRunRate(StartRunRateRequest request)
        {
            lock (_machines)
            {
                var machine = Machine(request.ShopCode, request.MachineNumber);
                machine.Running = true;
                machine.UnitStarted = DateTime.Now;
                return new StartRunRateResponse();
            }
        }

        public StopRunRateResponse StopRunRate(StopRunRateRequest request)
        {
            lock (_machines)
            {
                var machine = Machine(request.ShopCode, request.MachineNumber);
                if (!machine.Running)
                    return Failed<StopRunRateResponse>("The machine is not running.");
                machine.Running = false;
                return new StopRunRateResponse();
            }
        }

        public NotifyUnitCompleteResponse NotifyUnitComplete(NotifyUnitCompleteRequest request)
        {
            lock (_machines)
            {
                var machine = Machine(request.ShopCode, request.MachineNumber);
                if (!machine.Running)
                    return Failed<NotifyUnitCompleteResponse>("The machine is not running.");
                machine.UnitCount++;
                machine.UnitStarted = DateTime.Now;
                return new NotifyUnitCompleteResponse();
            }
        }

        public SetQuotaResponse SetQuota(SetQuotaRequest request)
        {
            lock (_machines)
            {
                Machine(request.ShopCode, request.MachineNumber).QuotaGoal = request.Goal;
                return new SetQuotaResponse();
            }
        }

        /// <summary>
        /// Run-rate time left on the current unit (null while no run rate is in effect), the goal, the
        /// units done and the units expected so far in the run-rate window.
        /// </summary>
        public RetrieveMachineResponse RetrieveMachine(RetrieveMachineRequest request)
        {
            lock (_machines)
            {
                var machine = Machine(request.ShopCode, request.MachineNumber);
                var now = DateTime.Now;
                var runRate = machine.RunRate;
                bool inEffect = runRate != null && InEffect(runRate, now);
                return new RetrieveMachineResponse
                {
                    RunRateTime = inEffect ? runRate.UnitTime - (machine.Running ? now - machine.UnitStarted : TimeSpan.Zero) : (TimeSpan?)null,
                    QuotaGoal = machine.QuotaGoal,
                    QuotaCount = machine.UnitCount,
                    QuotaRate = inEffect ? (int)(((now.TimeOfDay - runRate.StartTime).Ticks + TimeSpan.TicksPerDay) % TimeSpan.TicksPerDay / runRate.UnitTime.Ticks) : 0,
                    Running = machine.Running,
                };
            }
        }

        public RetrieveQuotaResponse RetrieveQuota(RetrieveQuotaRequest request)
        {
            throw new NotSupportedException("RetrieveQuota is not called by the program and not replaced.");
        }
    }
}
