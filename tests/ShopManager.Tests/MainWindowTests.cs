using System.Collections.Generic;
using System.Reflection;
using BRIRAVIK.Security;
using BRIRAVIK.Services;
using BRIRAVIK.Services.Services.Interfaces;
using BRIRAVIK.Services.ViewModels;
using ShopManager.ViewModel;
using Xunit;

namespace ShopManager.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// The main window is shown before anyone logs on, so its menu starts disabled; the logon
        /// must have the menu's commands asked again. CurrentUser.Login reads the users from SQL
        /// Server, behind the data layer's licence check, so its last step, LoginOccurred, is raised
        /// here.
        /// </summary>
        [Fact]
        public void TheMenuIsAskedAgainWhenAUserLogsOn()
        {
            var window = new MainWindowViewModel();
            var asked = new List<string>();
            window.NavigateCommand.CanExecuteChanged += (s, e) => asked.Add("Navigate");
            window.SystemManagerCommand.CanExecuteChanged += (s, e) => asked.Add("SystemManager");
            window.LogOutCommand.CanExecuteChanged += (s, e) => asked.Add("LogOut");

            typeof(CurrentUser).GetMethod("OnLoginOccurred", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);

            Assert.Equal(new[] { "Navigate", "SystemManager", "LogOut" }, asked);
        }

        /// <summary>
        /// The menu's work orders, like the query groups, are offered only with a maintenance
        /// licence for the shop; the other screens don't ask for one.
        /// </summary>
        [Fact]
        public void TheMenusWorkOrdersNeedAMaintenanceLicence()
        {
            var licences = new List<LicenseViewModel> { new LicenseViewModel { LicenseType = BRIRAVIK.Data.LicenseType.ShopAccess } };
            ServiceLocator.Instance.AddService(Fake<ILicenseService>.Of(call => licences));
            CurrentUser.Username = "operator";
            try
            {
                var menu = new MainWindowViewModel().NavigateCommand;
                Assert.False(menu.CanExecute("WorkOrders"));
                Assert.True(menu.CanExecute("Assemblies"));

                licences.Add(new LicenseViewModel { LicenseType = BRIRAVIK.Data.LicenseType.Maintenance });
                Assert.True(menu.CanExecute("WorkOrders"));
            }
            finally
            {
                CurrentUser.Username = null;
            }
        }
    }
}
