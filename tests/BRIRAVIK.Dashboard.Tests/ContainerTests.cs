using Xunit;

namespace BRIRAVIK.Dashboard.Tests
{
    /// <summary>
    /// What runs without WPF: the container's navigation.
    /// </summary>
    public class ContainerTests
    {
        [Fact]
        public void SwitchingDashboardsIsNoHistoryToGoBackOrForwardThrough()
        {
            var container = new DashboardContainerViewModel(true);
            Assert.Equal("Main", container.SelectedDashboard.Name);
            var second = new Dashboard { Name = "Line 2" };
            container.Dashboards.Add(second);
            container.SelectedDashboard = second;

            // The main window's back and forward stay with its own screens.
            Assert.False(container.CanGoBack());
            container.Back();
            Assert.Same(second, container.SelectedDashboard);
            Assert.False(container.CanGoForward());
            container.Forward();
            Assert.Same(second, container.SelectedDashboard);
            container.Refresh();
            Assert.Same(second, container.SelectedDashboard);
        }
    }
}
