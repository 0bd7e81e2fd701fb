using Z.BulkOperations;

namespace Z.EntityFramework.Classic
{
    /// <summary>
    /// The license entry point of the Entity Framework Classic library. Licenses are kept by the
    /// bulk operations' license manager, so one license serves both.
    /// </summary>
    public static class EntityFrameworkManager
    {
        /// <summary>Adds a license to the application.</summary>
        /// <param name="licenseName">The license name.</param>
        /// <param name="licenseKey">The license key.</param>
        public static void AddLicense(string licenseName, string licenseKey)
        {
            LicenseManager.AddLicense(licenseName, licenseKey);
        }

        /// <summary>Validates the added license.</summary>
        /// <param name="errorMessage">[out] Why the license is not valid; null for a valid license.</param>
        /// <returns>true if valid, false if not.</returns>
        public static bool ValidateLicense(out string errorMessage)
        {
            return LicenseManager.ValidateLicense(out errorMessage, ProviderType.SqlServer, true, false, false);
        }
    }
}
