namespace BRIRAVIK.Services
{
    /// <summary>
    /// The icon a message box shows.
    /// </summary>
    public enum MessageDialogIcon
    {
        None,
        Information,
        Question,
        Confirm,
        Warning,
        Exclamation,
        Error,
        Stop
    }
}
