using System.Data.Entity;

/// <summary>
/// Host that hands out connection scopes bound to the given context.
/// </summary>
internal class ScopeProviderC : BulkOperationHost
{
    /// <summary>Initializes a new instance of the ScopeProviderC class.</summary>
    /// <param name="context">The context.</param>
    public ScopeProviderC(DbContext context)
    {
        Context = context;
    }

    /// <summary>Create a new ConnectionScope instance.</summary>
    /// <returns>Returns a new instance of the ConnectionScope class.</returns>
    public ConnectionScope CreateScope()
    {
        return new ConnectionScope(Context);
    }
}
