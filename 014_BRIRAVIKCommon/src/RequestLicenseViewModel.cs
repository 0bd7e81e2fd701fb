namespace BRIRAVIK.Common
{
    /// <summary>
    /// The dialog that tells how to request a licence (RequestLicenseDialog). It is registered
    /// with its window at start and opened by nothing in the program's code.
    /// </summary>
    public class RequestLicenseViewModel
    {
    }
}
