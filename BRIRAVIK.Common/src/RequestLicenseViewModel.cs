namespace BRIRAVIK.Common
{
    /// <summary>
    /// The dialog that tells how to request a licence (RequestLicenseDialog). It is registered
    /// with its window at start and opened from the System Manager's Tools menu.
    /// </summary>
    public class RequestLicenseViewModel
    {
    }
}
