namespace BRIRAVIK.Services.Navigation
{
    /// <summary>
    /// Asks the main window to show a screen: the view model of the screen to navigate to.
    /// </summary>
    public class NavigationMessage
    {
        public object ViewModel { get; set; }
    }
}
