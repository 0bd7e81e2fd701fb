using System.Collections.Generic;
using System.Reflection;
using BRIRAVIK.Security;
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
    }
}
