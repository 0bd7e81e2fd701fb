using System.Reflection;

/// <summary>
/// The driver assemblies found on the connections seen so far, so that the provider code can reach
/// the driver's types without a compile-time reference.
/// </summary>
internal static class ProviderAssemblies
{
    public static Assembly CachedSqlServerCeAssembly;
    public static Assembly CachedMySqlAssembly;
    public static Assembly CachedDevartMySqlAssembly;
    public static Assembly CachedSQLiteAssembly;
    public static Assembly CachedMicrosoftSQLiteAssembly;
    public static Assembly CachedNpgsqlAssembly;
    public static Assembly CachedDevartPostgreSqlAssembly;
    public static Assembly CachedFirebirdAssembly;
    public static Assembly CachedOracleDataAccessAssembly;
    public static Assembly CachedOracleManagedDataAccessAssembly;
    public static Assembly CachedDevartOracleAssembly;
    public static Assembly CachedGlimpseAdoAssembly;
    public static Assembly CachedProfilerAppenderAssembly;
    public static Assembly CachedEffortAssembly;
}
