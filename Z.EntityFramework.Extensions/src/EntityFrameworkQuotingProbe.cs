/*
 * Reads the Devart Oracle EF6 setting Instance.Workarounds.DisableQuoting through a getter
 * compiled once from an expression tree, and reports false whenever that setting cannot be
 * reached.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal class EntityFrameworkQuotingProbe
{
    #region IsDevartOracleQuotingDisabled

    private static Func<bool> _isOracleDisableQuotingEnabled;

    public static bool IsDevartOracleQuotingDisabled()
    {
        // The compiled getter reads the property on every call, so later changes to DisableQuoting
        // are seen; only the reflection and compilation run once.
        if (_isOracleDisableQuotingEnabled == null)
        {
            try
            {
                // If the EF6 assembly is not loaded, SingleOrDefault returns null and GetType
                // throws NullReferenceException, which the catch turns into the false fallback.
                var oracleEntityProviderConfigType =
                    AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Devart.Data.Oracle.Entity.EF6")
                    // ReSharper disable once PossibleNullReferenceException
                    .GetType("Devart.Data.Oracle.Entity.Configuration.OracleEntityProviderConfig");

                var instance = oracleEntityProviderConfigType.GetProperty("Instance", BindingFlags.Static | BindingFlags.Public);
                var instanceProperty = Expression.Property(null, instance);

                var config = instanceProperty.Type.GetProperty("Workarounds");
                var configProperty = Expression.Property(instanceProperty, config);

                var disableQuoting = configProperty.Type.GetProperty("DisableQuoting");
                var disableQuotingProperty = Expression.Property(configProperty, disableQuoting);

                _isOracleDisableQuotingEnabled = Expression.Lambda<Func<bool>>(disableQuotingProperty).Compile();
            }
            catch (Exception)
            {
                // The fallback is cached as well, so a missing provider is not looked up again
                // even if its assembly loads later.
                _isOracleDisableQuotingEnabled = () => false;
            }
        }

        return _isOracleDisableQuotingEnabled();
    }

    #endregion
}
