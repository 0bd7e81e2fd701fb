/*
 * Chooses the ProviderBase for a DbConnection. A SqlConnection maps straight to SqlServerProvider,
 * while an EntityConnection or any connection with a BaseConnection property is unwrapped
 * recursively to its inner connection. The remaining connections are matched by full type name,
 * and anything unmatched throws.
 */
using System;
using System.Data.Common;
using System.Data.SqlClient;
using System.Reflection;

public class ProviderResolver
{
    public static ProviderBase ResolveProvider(DbConnection connection)
    {
        if (connection is SqlConnection) return new SqlServerProvider();

        var entityConnection = connection as System.Data.Entity.Core.EntityClient.EntityConnection;
        if (entityConnection != null)
            return ResolveProvider(entityConnection.StoreConnection);

        // The property is found by reflection, so wrapper connections need no compile-time
        // reference; the recursion stops at a connection without it.
        var property = connection.GetType().GetProperty("BaseConnection");
        if (property != null)
            return ResolveProvider((DbConnection)property.GetValue(connection, null));

        // Comparing type names as strings avoids referencing the Effort or SQL CE assemblies.
        switch (connection.GetType().FullName)
        {
            case "Effort.Provider.EffortConnection":
                return new EffortProvider();
            case "System.Data.SqlServerCe.SqlCeConnection":
                return new SqlCeProvider();
        }

        throw new Exception("Oops! connection not supported");
    }
}
