/// <summary>
/// What a batch of commands needs to know of the database behind a connection.
/// </summary>
public abstract class ProviderBase
{
    public abstract bool IsSqlServer { get; }

    /// <summary>The most parameters one batched command may carry.</summary>
    public abstract int MaxParameterCount { get; }
}
