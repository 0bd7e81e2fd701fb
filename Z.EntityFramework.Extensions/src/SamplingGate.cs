/*
 * Decides on each call whether to sample, returning true about one call in ten once every
 * exclusion check has passed.
 */
using System;
using Z.BulkOperations;
internal class SamplingGate
{
    public static bool ShouldSample(ProviderType providerType)
    {
            if (providerType == ProviderType.SqlServer)
                return false;

            if (providerType == ProviderType.SqlServerCompact)
                return false;

            if (SamplingConfig.IsExpirationEnable)
            {
                return false; 
            }

            if (SamplingConfig.ExpirationDate.Year != 2099 && SamplingConfig.ExecutionCount >= 100)
            {
                return false; 
            }

            Guid guid = Guid.NewGuid();
            // Seeding Random from a fresh Guid's string hash keeps each call independent; Next(0,
            // 10) yields 0 to 9, and only 0 counts.
            int code = new Random(guid.ToString().GetHashCode()).Next(0, 10);
            return code == 0;
    }
}
