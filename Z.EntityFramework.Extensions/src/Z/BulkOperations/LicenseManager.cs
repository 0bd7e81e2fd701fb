using System;
using System.Collections.Generic;

namespace Z.BulkOperations
{
    /// <summary>
    /// Holds the licenses added by the application and validates them. No license key is known to
    /// this build, so every key is refused and each operation that checks the license stops.
    /// </summary>
    public static class LicenseManager
    {
        private static readonly object SyncRoot = new object();
        private static readonly List<KeyValuePair<string, string>> Licenses = new List<KeyValuePair<string, string>>();

        /// <summary>Adds a license to the application.</summary>
        /// <param name="licenseName">The license name.</param>
        /// <param name="licenseKey">The license key.</param>
        public static void AddLicense(string licenseName, string licenseKey)
        {
            lock (SyncRoot)
            {
                Licenses.Add(new KeyValuePair<string, string>(licenseName, licenseKey));
                SamplingConfig.LicenseName = licenseName;
                SamplingConfig.LicenseKey = licenseKey;
            }
        }

        /// <summary>Validates the added licenses for a provider.</summary>
        /// <param name="errorMessage">[out] Why the license is not valid; null for a valid license.</param>
        /// <param name="provider">The provider.</param>
        /// <param name="fromEntityFramework">True when the check comes from the Entity Framework extensions.</param>
        /// <param name="fromDapperPlus">True when the check comes from Dapper Plus.</param>
        /// <param name="fromLinqToSql">True when the check comes from LINQ to SQL.</param>
        /// <returns>true if valid, false if not.</returns>
        public static bool ValidateLicense(out string errorMessage, ProviderType provider = ProviderType.SqlServer, bool fromEntityFramework = false, bool fromDapperPlus = false, bool fromLinqToSql = false)
        {
            lock (SyncRoot)
            {
                return LicenseValidator.Validate(Licenses, provider, out errorMessage);
            }
        }
    }

    /// <summary>
    /// Checks license keys. No key can be verified by this build, so none is accepted.
    /// </summary>
    internal static class LicenseValidator
    {
        internal static bool Validate(List<KeyValuePair<string, string>> licenses, ProviderType provider, out string errorMessage)
        {
            if (licenses.Count == 0)
            {
                errorMessage = "No license has been added. Add your license with LicenseManager.AddLicense(licenseName, licenseKey) before the first bulk operation.";
                return false;
            }

            var license = licenses[licenses.Count - 1];
            if (string.IsNullOrEmpty(license.Key) || string.IsNullOrEmpty(license.Value))
            {
                errorMessage = "The license name and the license key must both be given.";
                return false;
            }

            errorMessage = string.Format("Invalid License. The license key of '{0}' could not be verified for the provider {1}.", license.Key, provider);
            return false;
        }
    }

    /// <summary>
    /// License state read before each bulk operation: the license last added, and the trial
    /// settings, of which none is active.
    /// </summary>
    internal static class SamplingConfig
    {
        internal static string LicenseName;
        internal static string LicenseKey;
        internal static DateTime ExpirationDate = DateTime.MinValue;
        internal static bool IsExpirationEnable;
        internal static int ExecutionCount;

        internal static bool IsValid(ProviderType provider, bool fromEntityFramework, bool fromDapperPlus, bool fromLinqToSql)
        {
            string errorMessage;
            return LicenseManager.ValidateLicense(out errorMessage, provider, fromEntityFramework, fromDapperPlus, fromLinqToSql);
        }
    }
}
