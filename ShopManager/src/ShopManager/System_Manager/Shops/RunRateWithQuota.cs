using BRIRAVIK.Services.ViewModels;
using SystemManager;

namespace ShopManager.System_Manager.Shops
{
    /// <summary>
    /// One shift of a machine: its run rate and its quota, edited side by side.
    /// </summary>
    public class RunRateWithQuota
    {
        public RunRateViewModel RunRate { get; set; }

        public QuotaSetupViewModel Quota { get; set; }
    }
}
