using BRIRAVIK.Services.ViewModels;

namespace ShopManager.System_Manager.Shops
{
    /// <summary>
    /// One shift of a machine: its run rate and its quota, edited side by side.
    /// </summary>
    public class RunRateWithQuota
    {
        public RunRateViewModel RunRate { get; set; }

        public QuotaViewModel Quota { get; set; }
    }
}
