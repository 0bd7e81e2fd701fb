/*
 * Reports SQL Server with a 2098-parameter batch cap and supplies the parameter copy that
 * BuildBatches uses when renaming. CloneParameterWithName copies a SqlParameter's settings through
 * SqlClient's non-public CopyTo onto a new parameter, then gives the copy the new name.
 */
using System.Data.SqlClient;
using System.Reflection;

public class SqlServerProvider : ProviderBase
{
    private readonly int DeleteStatementLimitParameters = 2098;

    public override bool IsSqlServer => true;

    public override int MaxParameterCount => DeleteStatementLimitParameters;

    public static SqlParameter CloneParameterWithName(SqlParameter @this, string newName)
    {
        var parameter = new SqlParameter();

        // Looked up on every call; if no CopyTo with this signature exists, GetMethod returns null
        // and the Invoke below throws.
        var copyToMethod = typeof(SqlParameter).GetMethod("CopyTo", BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { typeof(System.Data.Common.DbParameter) },
            null);

        copyToMethod.Invoke(@this, new object[] { parameter });

        // The name is set after the copy, so CopyTo cannot overwrite it.
        parameter.ParameterName = newName;
        return parameter;
    }
}
