using Xunit;

namespace Z.EntityFramework.Extensions.Tests
{
    public class LicenseTests
    {
        [Fact]
        public void No_license_key_is_accepted()
        {
            string error;
            Z.EntityFramework.Classic.EntityFrameworkManager.AddLicense("YOUR_LICENSE_NAME", "YOUR_LICENSE_KEY");

            Assert.False(Z.EntityFramework.Classic.EntityFrameworkManager.ValidateLicense(out error));
            Assert.Contains("YOUR_LICENSE_NAME", error);
            Assert.False(LicenseManager.ValidateLicense(out error));
            Assert.False(Z.BulkOperations.LicenseManager.ValidateLicense(out error, Z.BulkOperations.ProviderType.PostgreSql));
        }
    }
}
