using System.Data.Common;
using System.Linq;
using System.Reflection;

/// <summary>
/// Reaches the connection that a wrapper connection (Glimpse, the HibernatingRhinos profiler)
/// stands for, and creates a driver's connection, by reflection, so no driver or wrapper library
/// needs to be referenced.
/// </summary>
internal static class ConnectionInspector
{
    /// <summary>
    /// The Glimpse wrapper and the profiler wrapper go through the same member-name lookup, so both
    /// methods return the same result for a given connection.
    /// </summary>
    public static DbConnection GetGlimpseInnerConnection(DbConnection connection)
    {
        return GetWrappedConnection(connection);
    }

    public static DbConnection GetProfilerInnerConnection(DbConnection connection)
    {
        return GetWrappedConnection(connection);
    }

    public static DbConnection CreateMySqlConnection() { return Create(AssemblyLocator.MySqlAssembly(), "MySql.Data.MySqlClient.MySqlConnection"); }

    public static DbConnection CreateDevartMySqlConnection() { return Create(AssemblyLocator.DevartMySqlAssembly(), "Devart.Data.MySql.MySqlConnection"); }

    public static DbConnection CreateNpgsqlConnection() { return Create(AssemblyLocator.NpgsqlAssembly(), "Npgsql.NpgsqlConnection"); }

    public static DbConnection CreateDevartPostgreSqlConnection() { return Create(AssemblyLocator.DevartPostgreSqlAssembly(), "Devart.Data.PostgreSql.PgSqlConnection"); }

    public static DbConnection CreateOracleDataAccessConnection() { return Create(AssemblyLocator.OracleDataAccessAssembly(), "Oracle.DataAccess.Client.OracleConnection"); }

    public static DbConnection CreateOracleManagedDataAccessConnection() { return Create(AssemblyLocator.OracleManagedDataAccessAssembly(), "Oracle.ManagedDataAccess.Client.OracleConnection"); }

    public static DbConnection CreateDevartOracleConnection() { return Create(AssemblyLocator.DevartOracleAssembly(), "Devart.Data.Oracle.OracleConnection"); }

    public static DbConnection CreateSqlServerCeConnection() { return Create(AssemblyLocator.SqlServerCeAssembly(), "System.Data.SqlServerCe.SqlCeConnection"); }

    public static DbConnection CreateFirebirdConnection() { return Create(AssemblyLocator.FirebirdAssembly(), "FirebirdSql.Data.FirebirdClient.FbConnection"); }

    public static DbConnection CreateSQLiteConnection() { return Create(AssemblyLocator.SQLiteAssembly(), "System.Data.SQLite.SQLiteConnection"); }

    /// <summary>
    /// An assembly already cached in ProviderAssemblies takes precedence, and AssemblyLocator is
    /// asked only when that cache is null.
    /// </summary>
    public static DbConnection CreateMicrosoftSqliteConnection() { return Create(ProviderAssemblies.CachedMicrosoftSQLiteAssembly ?? AssemblyLocator.MicrosoftSQLiteAssembly(), "Microsoft.Data.Sqlite.SqliteConnection"); }

    /// <summary>
    /// A new connection of the driver type, from the driver assembly already loaded in the process.
    /// </summary>
    private static DbConnection Create(Assembly assembly, string typeName)
    {
        // A missing assembly fails here with a readable message instead of a
        // NullReferenceException at GetType.
        if (assembly == null)
            throw new System.Exception("The provider assembly for " + typeName + " is not loaded: pass a connection or a connection factory instead of a connection string.");

        // With throwOnError set to true, an unknown type name throws rather than returning null,
        // and CreateInstance needs a public parameterless constructor.
        return (DbConnection)System.Activator.CreateInstance(assembly.GetType(typeName, true));
    }

    private static DbConnection GetWrappedConnection(DbConnection connection)
    {
        // The order of these names sets their priority; members with any other name rank after all
        // of them.
        return GetWrapped(connection, "InnerConnection", "Inner", "WrappedConnection", "_connection", "connection");
    }

    /// <summary>
    /// The first T held by a property or field of the wrapper, preferring the given member names;
    /// the wrapper itself when it wraps nothing.
    /// </summary>
    internal static T GetWrapped<T>(T wrapper, params string[] names) where T : class
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        // A null wrapper throws a NullReferenceException here.
        var type = wrapper.GetType();

        // Indexers are excluded because they cannot be read without index arguments. OrderBy is
        // stable, so members of equal rank keep their reflection order, with properties before
        // fields. For example, "_connection" ranks 3 and every unlisted member ranks 5.
        var members = type.GetProperties(flags).Where(p => typeof(T).IsAssignableFrom(p.PropertyType) && p.GetIndexParameters().Length == 0).Select(p => (MemberInfo)p)
            .Concat(type.GetFields(flags).Where(f => typeof(T).IsAssignableFrom(f.FieldType)))
            .OrderBy(m => names.Contains(m.Name) ? System.Array.IndexOf(names, m.Name) : names.Length);

        foreach (var member in members)
        {
            // Property getters run here, and any exception they throw is not caught.
            var inner = (member is PropertyInfo ? ((PropertyInfo)member).GetValue(wrapper, null) : ((FieldInfo)member).GetValue(wrapper)) as T;
            // A member that holds null or points back to the wrapper is skipped, and the next
            // candidate is tried.
            if (inner != null && !ReferenceEquals(inner, wrapper))
                return inner;
        }

        return wrapper;
    }
}
