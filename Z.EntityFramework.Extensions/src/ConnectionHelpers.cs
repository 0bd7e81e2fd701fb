using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Reflection;


/// <summary>
/// Reaches Entity Framework internals by private member names. If a name is not found, GetField
/// returns null and the following GetValue throws NullReferenceException.
/// </summary>
internal static class ConnectionHelpers
{
    /// <summary>
    /// Wraps the owner context in a ScopeProviderA.
    /// </summary>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The owner context as ScopeProviderA.</returns>
    public static ScopeProviderA WrapOwnerContext(this Database @this)
    {
        // Each wrapper resolves the owner context again through reflection. None of them caches
        // it.
        return new ScopeProviderA(@this.GetOwnerContext());
    }

    /// <summary>
    /// Wraps the owner context in a ScopeProviderB.
    /// </summary>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The owner context as ScopeProviderB.</returns>
    public static ScopeProviderB WrapOwnerContextAlt(this Database @this)
    {
        return new ScopeProviderB(@this.GetOwnerContext());
    }

    /// <summary>
    /// Wraps the owner context in a ScopeProviderD.
    /// </summary>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The owner context as ScopeProviderD.</returns>
    public static ScopeProviderD WrapOwnerContextThird(this Database @this)
    {
        return new ScopeProviderD(@this.GetOwnerContext());
    }

    /// <summary>
    /// Wraps the owner context in a SqlServerScopeProvider.
    /// </summary>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The owner context as SqlServerScopeProvider.</returns>
    public static SqlServerScopeProvider WrapOwnerContextFourth(this Database @this)
    {
        return new SqlServerScopeProvider(@this.GetOwnerContext());
    }

    /// <summary>
    /// Wraps the owner context in a ScopeProviderE.
    /// </summary>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The owner context as ScopeProviderE.</returns>
    public static ScopeProviderE WrapOwnerContextFifth(this Database @this)
    {
        return new ScopeProviderE(@this.GetOwnerContext());
    }

    /// <summary>
    /// Gets the Connection as T0.
    /// </summary>
    /// <typeparam name="T0">Any type to cast to.</typeparam>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The Connection as T0.</returns>
    public static T0 GetConnection<T0>(this Database @this) where T0 : DbConnection
    {
        // A direct cast throws InvalidCastException when the connection is not a T0. It does not
        // return null.
        return (T0)@this.Connection;
    }

    /// <summary>
    /// Gets the owner context as T0.
    /// </summary>
    /// <typeparam name="T0">Any type to cast to.</typeparam>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The owner context as T0</returns>
    public static T0 GetOwner<T0>(this Database @this)
    {
        object internalContext = @this.GetType().GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
        // _owner is looked up on the direct base type of the internal context's runtime type, so
        // the declaring class must sit exactly one level up. The cast throws when the owner is not
        // a T0.
        return (T0)internalContext.GetType().BaseType.GetField("_owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(internalContext);
    }

    /// <summary>
    /// Gets the context.
    /// </summary>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The context.</returns>
    public static DbContext GetOwnerContext(this Database @this)
    {
        // Same lookup as GetOwner, with the result fixed to DbContext.
        object internalContext = @this.GetType().GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
        return (DbContext)internalContext.GetType().BaseType.GetField("_owner", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(internalContext);
    }

    /// <summary>
    /// Gets the transaction.
    /// </summary>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The transaction.</returns>
    public static DbTransaction GetStoreTransaction(this Database @this)
    {
        EntityTransaction transaction = GetEntityTransaction(@this);

        // With no entity transaction this returns null rather than throwing.
        if (transaction != null)
            return transaction.GetStoreTransactionOf();
        else
            return null;
    }

    /// <summary>
    /// Gets the database transaction.
    /// </summary>
    /// <param name="this">The extended EntityTransaction object.</param>
    /// <returns>The database transaction.</returns>
    public static DbTransaction GetStoreTransactionOf(this EntityTransaction @this)
    {
        // Extension methods can be called on a null reference. This guard lets callers pass
        // GetEntityTransaction's result straight in.
        if (@this == null)
            return null;

        // NonPublic | Instance finds only fields declared on the runtime type itself. A private
        // field declared on a base class is not returned here.
        object storeTransaction = @this.GetType().GetField("_storeTransaction", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);

        return (DbTransaction)storeTransaction;
    }

    /// <summary>
    /// Gets the entity connection.
    /// </summary>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The entity connection.</returns>
    public static EntityConnection GetEntityConnection(this Database @this)
    {
        object internalContext = @this.GetType().GetField("_internalContext", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(@this);
        // Invoke with null passes no arguments, so the named public method must be parameterless.
        ObjectContext objectContext = (ObjectContext)internalContext.GetType().GetMethod("GetObjectContextWithoutDatabaseInitialization", BindingFlags.Instance | BindingFlags.Public)
            .Invoke(internalContext, null);

        // Throws InvalidCastException when the object context's connection is not an
        // EntityConnection.
        return (EntityConnection)objectContext.Connection;
    }

    /// <summary>
    /// Gets the entity transaction.
    /// </summary>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The entity transaction.</returns>
    public static EntityTransaction GetEntityTransaction(this Database @this)
    {
        var entityConnection = @this.GetEntityConnection();
        // A null field value casts to null, which GetStoreTransaction treats as having no
        // transaction.
        return (EntityTransaction)entityConnection.GetType().GetField("_currentTransaction", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(entityConnection);
    }

    /// <summary>
    /// Gets the transaction as T0;
    /// </summary>
    /// <typeparam name="T0">Any type to cast to.</typeparam>
    /// <param name="this">The extended Database object.</param>
    /// <returns>The transaction as T0;</returns>
    public static T0 GetStoreTransactionAs<T0>(this Database @this) where T0 : DbTransaction
    {
        // A null store transaction passes the cast and comes back as null. A transaction of
        // another type throws InvalidCastException.
        return (T0)@this.GetStoreTransaction();
    }

    /// <summary>
    /// Gets the database transaction.
    /// </summary>
    /// <typeparam name="T0">Any type to cast to.</typeparam>
    /// <param name="this">The extended EntityTransaction object.</param>
    /// <returns>The database transaction.</returns>
    public static T0 GetStoreTransactionFromEntity<T0>(this EntityTransaction @this) where T0 : DbTransaction
    {
        // Works on a null receiver, since GetStoreTransactionOf returns null for it.
        return (T0)@this.GetStoreTransactionOf();
    }
}
