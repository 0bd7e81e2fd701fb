namespace Z.EntityFramework.Extensions
{
    /// <summary>
    ///     A license manager used to add and validate licenses assigned to your account.
    /// </summary>
    public class LicenseManager
    {
        /// <summary>A static method to add a license to your application which doesn't use LicenseKeyAttribute.</summary>
        /// <param name="licenseName">The license name.</param>
        /// <param name="licenseKey">The license key.</param>
        public static void AddLicense(string licenseName, string licenseKey)
        {
            // Forwards to the core library's license manager, so licenses added here and there are
            // shared.
            Z.BulkOperations.LicenseManager.AddLicense(licenseName, licenseKey);
        }

        /// <summary>A static method to validate the license from LicenseKeyAttribute and add to a license to your application which doesn't use LicenseKeyAttribute.</summary>
        /// <param name="provider">The provider.</param>
        /// <returns>true if valid, false if not.</returns>
        public static bool ValidateLicense(Z.BulkOperations.ProviderType provider = Z.BulkOperations.ProviderType.SqlServer)
        {
            string errorMessage;
            // The error message is thrown away here; use the overload below to get the reason for
            // an invalid license.
            return Z.BulkOperations.LicenseManager.ValidateLicense(out errorMessage, provider, true, false, false);
        }

        /// <summary>
        ///     A static method to validate the license from LicenseKeyAttribute and add to a license to your application which doesn't use LicenseKeyAttribute and return
        ///     licence status message.
        /// </summary>
        /// <param name="errorMessage">[out] A specific message describing why a license is not valid. For valid license the message is null.</param>
        /// <param name="provider">The provider.</param>
        /// <returns>true if valid, false if not.</returns>
        public static bool ValidateLicense(out string errorMessage, Z.BulkOperations.ProviderType provider = Z.BulkOperations.ProviderType.SqlServer)
        {
            // The provider defaults to SqlServer, and the trailing flags are the same fixed values
            // as in the overload above.
            return Z.BulkOperations.LicenseManager.ValidateLicense(out errorMessage, provider, true, false, false);
        }
    }
}
