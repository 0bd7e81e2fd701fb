/// <summary>
/// Reports a connection that is not SQL Server, with an int.MaxValue parameter cap that in practice
/// never ends a batch early in BuildBatches.
/// </summary>
public class EffortProvider : ProviderBase
{
    private readonly int DeleteStatementLimitParameters = int.MaxValue;

    public override bool IsSqlServer => false;

    public override int MaxParameterCount => DeleteStatementLimitParameters;
}
