using System;
using Z.BulkOperations;

namespace Z.Expressions
{
    internal static class ExceptionMessage
    {
        /// <summary>Throws when no valid license has been added.</summary>
        internal static void ThrowLicenseException()
        {
            string errorMessage;
            if (!LicenseManager.ValidateLicense(out errorMessage))
                throw new Exception(errorMessage);
        }
    }
}
