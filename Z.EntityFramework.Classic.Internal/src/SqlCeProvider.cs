/*
 * Reports a connection that is not SQL Server and caps each batch built by BuildBatches at 2098
 * parameters, the same cap as SqlServerProvider.
 */
using System.Data.SqlClient;

public class SqlCeProvider : ProviderBase
{
    private readonly int DeleteStatementLimitParameters = 2098;

    public override bool IsSqlServer => false;

    public override int MaxParameterCount => DeleteStatementLimitParameters;
}
