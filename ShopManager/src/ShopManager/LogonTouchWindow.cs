namespace ShopManager
{
    /// <summary>
    /// The logon of touch stations (IDialogService.ShowLoginDialog with the on-screen keyboard):
    /// the logon window, headed by the application's name, listing the users of the machine's
    /// shop and remembering no user.
    /// </summary>
    public class LogonTouchWindow : LogonWindow
    {
        public LogonTouchWindow(string clientType, bool allowCancel)
            : base(clientType, true, true, false, allowCancel)
        {
        }
    }
}
