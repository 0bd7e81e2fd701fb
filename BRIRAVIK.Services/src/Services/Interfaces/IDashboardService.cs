using System.Collections.Generic;
using BRIRAVIK.Services.ViewModels;

namespace BRIRAVIK.Services.Services.Interfaces
{
    /// <summary>
    /// Dashboards: shared timers and messages, and the users' dashboard layouts.
    /// </summary>
    public interface IDashboardService
    {
        /// <summary>
        /// Shared timers and messages are listed per shop but saved and deleted as objects.
        /// </summary>
        List<SharedCountUpDownTimer> GetSharedTimers(string shopCode);
        void SaveSharedTimer(SharedCountUpDownTimer timer);
        void DeleteSharedTimer(SharedCountUpDownTimer timer);
        List<SharedMessage> GetSharedMessages(string shopCode);
        void SaveSharedMessage(SharedMessage message);
        void DeleteSharedMessage(SharedMessage message);
        List<string> GetGroupsWithDashboards();
        List<string> GetUsersWithDashboards();
        /// <summary>
        /// Read and deleted by user name alone.
        /// </summary>
        string GetUserDashboardSetting(string userName);
        /// <summary>
        /// Unlike the other user calls, setting a dashboard also takes the shop code.
        /// </summary>
        void SetUserDashboard(string aarshopcode, string userName, string dashboardSetting);
        void DeleteUserDashboard(string userName);
    }
}
