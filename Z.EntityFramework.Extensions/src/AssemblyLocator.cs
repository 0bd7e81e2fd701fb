/*
 * Finds provider and profiler assemblies that are already loaded into the current AppDomain,
 * matching each by its simple name, and keeps every hit in a public static field so later calls
 * skip the scan. Nothing here loads an assembly. If the provider has not been loaded yet, the
 * method returns null. Because the ?? check stores only non-null results, the scan runs again on
 * the next call until the assembly appears. Callers such as the parameter setters use these
 * results as the source of provider types for reflection.
 */
using System.Reflection;
using System.Linq;
using System;

internal class AssemblyLocator
{
    #region Assembly

    /// <summary>
    /// The cache fields are public, so any code can preset or clear them. A value stored here is
    /// returned without checking that it is still the named assembly.
    /// </summary>
    public static Assembly CachedSQLiteAssembly;
    public static Assembly CachedMicrosoftSQLiteAssembly;
    public static Assembly CachedMySqlAssembly;
    public static Assembly CachedDevartMySqlAssembly;
    public static Assembly CachedSqlServerCeAssembly;
    public static Assembly CachedGlimpseAdoAssembly;
    public static Assembly CachedProfilerAppenderAssembly;
    public static Assembly CachedNpgsqlAssembly;
    public static Assembly CachedDevartPostgreSqlAssembly;
    public static Assembly PostgreSqlAssemblyOld;
    public static Assembly CachedOracleDataAccessAssembly;
    public static Assembly CachedOracleManagedDataAccessAssembly;
    public static Assembly CachedDevartOracleAssembly;
    public static Assembly CachedFirebirdAssembly;

    public static Assembly FirebirdAssembly()
    {
        // SingleOrDefault throws InvalidOperationException when two loaded assemblies share the
        // simple name, for example two versions loaded side by side. This holds for every lookup
        // in this class except the two Oracle.* ones.
        return CachedFirebirdAssembly ?? (CachedFirebirdAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "FirebirdSql.Data.FirebirdClient"));
    }

    public static Assembly SQLiteAssembly()
    {
        return CachedSQLiteAssembly ?? (CachedSQLiteAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "System.Data.SQLite"));
    }
    public static Assembly MicrosoftSQLiteAssembly()
    {
        return CachedMicrosoftSQLiteAssembly ?? (CachedMicrosoftSQLiteAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Microsoft.Data.Sqlite"));
    }
    public static Assembly MySqlAssembly()
    {
        return CachedMySqlAssembly ?? (CachedMySqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "MySql.Data"));
    }

    public static Assembly DevartMySqlAssembly()
    {
        return CachedDevartMySqlAssembly ?? (CachedDevartMySqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Devart.Data.MySql"));
    }

    public static Assembly SqlServerCeAssembly()
    {
        return CachedSqlServerCeAssembly ?? (CachedSqlServerCeAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "System.Data.SqlServerCe"));
    }

    public static Assembly GlimpseAdoAssembly()
    {
        return CachedGlimpseAdoAssembly ?? (CachedGlimpseAdoAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Glimpse.Ado"));
    }

    public static Assembly ProfilerAppenderAssembly()
    {
        return CachedProfilerAppenderAssembly ?? (CachedProfilerAppenderAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "HibernatingRhinos.Profiler.Appender"));
    }

    public static Assembly NpgsqlAssembly()
    {
        return CachedNpgsqlAssembly ?? (CachedNpgsqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Npgsql"));
    }

    public static Assembly DevartPostgreSqlAssembly()
    {
        return CachedDevartPostgreSqlAssembly ?? (CachedDevartPostgreSqlAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Devart.Data.PostgreSql"));
    }

    public static Assembly OracleDataAccessAssembly()
    {
        // Unlike the other lookups, FirstOrDefault does not throw when several assemblies with
        // this name are loaded. It returns the first match in GetAssemblies order.
        return CachedOracleDataAccessAssembly ?? (CachedOracleDataAccessAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(i => i.GetName().Name == "Oracle.DataAccess"));
    }

    public static Assembly OracleManagedDataAccessAssembly()
    {
        return CachedOracleManagedDataAccessAssembly ?? (CachedOracleManagedDataAccessAssembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(i => i.GetName().Name == "Oracle.ManagedDataAccess"));
    }

    public static Assembly DevartOracleAssembly()
    {
        return CachedDevartOracleAssembly ?? (CachedDevartOracleAssembly = AppDomain.CurrentDomain.GetAssemblies().SingleOrDefault(i => i.GetName().Name == "Devart.Data.Oracle"));
    }

    #endregion

}
