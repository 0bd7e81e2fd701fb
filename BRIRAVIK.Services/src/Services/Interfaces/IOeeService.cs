using System;
using System.Collections.Generic;
using BRIRAVIK.Data;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Run rates, quotas, unit times and production totals for OEE.
    /// </summary>
    public interface IOeeService
    {
        IEnumerable<RunRateViewModel> GetRunRates();
        /// <summary>
        /// A machine is addressed by shop code and a short machine number.
        /// </summary>
        IEnumerable<RunRateViewModel> GetRunRates(string aarShopCode, short machineNumber);
        RunRateViewModel GetRunRate(Guid id);
        void SaveRunRate(RunRateViewModel runRate);
        void SaveRunRates(IEnumerable<RunRateViewModel> runRates);
        void RemoveRunRate(RunRateViewModel runRate);
        IEnumerable<string> GetQuotaStoredProcedures();
        IEnumerable<QuotaViewModel> GetQuotas();
        IEnumerable<QuotaViewModel> GetQuotas(string aarShopCode);
        IEnumerable<QuotaViewModel> GetQuotas(string aarShopCode, short machineNumber);
        /// <summary>
        /// A quota is addressed by shift id, machine number and shop code. The machine number is an
        /// int here, while the other calls take a short.
        /// </summary>
        QuotaViewModel GetQuota(int shiftId, int machineNumber, string shopCode);
        void SaveQuota(QuotaViewModel quota);
        void SaveQuotas(IEnumerable<QuotaViewModel> quotas);
        void RemoveQuota(QuotaViewModel quota);
        /// <summary>
        /// startTime defaults to null.
        /// </summary>
        UnitTimeViewModel GetUnitTime(Guid runRateId, DateTimeOffset? startTime = null);
        void SaveUnitTime(UnitTimeViewModel unitTime);
        void DeleteUnitTime(UnitTimeViewModel unitTime);
        /// <summary>
        /// Takes the machine object rather than shop code and number, and both dates may be null.
        /// </summary>
        int GetProductionTotals(BRIRAVIK.Services.ViewModels.Machine machine, DateTime? startDate, DateTime? endDate);
    }
}
