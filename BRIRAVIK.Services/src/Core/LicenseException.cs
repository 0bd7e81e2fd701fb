using System;
using BRIRAVIK.Data;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Thrown when a feature is used without a licence of its type.
    /// </summary>
    public class LicenseException : Exception
    {
        public LicenseType LicenseType { get; }

        public LicenseException(LicenseType licenseType)
            : base("No " + licenseType + " license is available.")
        {
            LicenseType = licenseType;
        }
    }
}
