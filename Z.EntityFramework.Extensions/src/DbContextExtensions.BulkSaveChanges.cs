/*
 * Saves a DbContext's pending changes in bulk, synchronously through BulkSaveChangesCore and
 * asynchronously through BulkSaveChangesAsync overloads that run that core on a thread-pool
 * thread. The core validates first. It then either hands the whole save to EntityBulkExecutor when
 * Entity Framework propagation applies to the provider, or walks the object state manager itself
 * and passes snapshots of added, modified and deleted entries to BulkChangeWriter in a fixed
 * order. A BulkSaveState instance carries the caller's configuration delegate and the context into
 * every BulkChangeWriter call, and its connection and transaction fields decide the commit and
 * close at the end. The two ValidateEntityGraph methods drive Entity Framework's internal update
 * pipeline by reflection to raise its constraint and key errors without sending any command
 * themselves.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Validation;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Z.BulkOperations;
using Z.EntityFramework.Extensions;

public static partial class DbContextExtensions
{
    #region Method
    /// <summary>
    /// Performs the save in three stages: validation, a provider check that may delegate to
    /// EntityBulkExecutor and return early, and a manual pass over the state manager. In the manual
    /// pass the second group of entry lists is built only after the first group of BulkChangeWriter
    /// calls has run, so it reflects whatever those calls left in the state manager.
    /// </summary>
    internal static void BulkSaveChangesCore(this DbContext context, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory, bool useBulkRetrieve)
    {
        // The license check runs first, ahead of the pre-save hook and validation.
        context.VerifyLicense();

        // The state object is shared by every bulk operation created during this save;
        // configureBatch keeps the caller's delegate and dbContext keeps the context, so the bound
        // ConfigureBulkOperation delegate below can reach both.
        var state = new BulkSaveState();
        state.configureBatch = bulkOperationFactory;
        state.dbContext = context;

        // The optional global hook gets the context before validation, so changes it makes to
        // tracked entities are included in the save.
        if (EntityFrameworkManager.PreBulkSaveChanges != null)
        {
            EntityFrameworkManager.PreBulkSaveChanges(context);
        }

        // Entity-level validation runs here, ahead of any provider routing, so both the
        // EntityBulkExecutor path and the manual path reject invalid entities the same way; all
        // errors are collected before the throw, and an empty list lets the save continue.
        if (context.Configuration.ValidateOnSaveEnabled)
        {
            var errors = context.GetValidationErrors()
                .ToList();
            if (errors.Any())
            {
                throw new DbEntityValidationException("Validation failed for one or more entities. See 'EntityValidationErrors' property for more details.", errors);
            }
        }

        // Provider detection matches substrings in the lowercased text of the connection object;
        // InvariantCulture keeps the lowering stable across thread cultures, so a check such as
        // npgsql behaves the same on every machine.
        var connectionString = context.Database.Connection.ToString().ToLower(CultureInfo.InvariantCulture);

        // get real connection type
        var connectionFullName = context.Database.Connection.GetType().FullName;

        // With a custom provider registered, only the three Oracle provider kinds are routed to
        // EntityBulkExecutor; any other custom provider falls through to the manual pass, because
        // the next block requires CustomProvider to be null.
        if (useEntityFrameworkPropagation && EntityFrameworkManager.CustomProvider != null)
        {
            if (EntityFrameworkManager.CustomProvider.provider == ProviderType.Oracle || EntityFrameworkManager.CustomProvider.provider == ProviderType.OracleDevArt || EntityFrameworkManager.CustomProvider.provider == ProviderType.OracleManaged)
            {
                new EntityBulkExecutor(context, bulkOperationFactory).Execute();
                return;
            }
        }

        if (useEntityFrameworkPropagation && EntityFrameworkManager.CustomProvider == null)
        {
            // Example: a context on a plain SqlConnection with propagation on goes to
            // EntityBulkExecutor and returns. MySQL connections qualify only when
            // UseMySqlEntityFrameworkPropagation is set. Wrapped connections, whether Glimpse or a
            // profiler appender type name, qualify only when their inner connection is SQL Server
            // or one of the Oracle providers.
            if (context.Database.Connection is SqlConnection
                || connectionString.Contains("npgsql")
                || connectionString.Contains("sqliteconnection")
                ||
                ((connectionString.Contains("mysql.data") || connectionString.Contains("devart.data.mysql")) && EntityFrameworkManager.UseMySqlEntityFrameworkPropagation)
                || connectionString.Contains("devart.data.oracle.oracleconnection")
                || connectionString.Contains("oracle.dataaccess")
                || connectionString.Contains("oracle.manageddataaccess")
                || connectionString.Contains("effort.provider.effortconnection")
                || (connectionString.Contains("glimpsedbconnection") && ConnectionInspector.GetGlimpseInnerConnection(context.Database.Connection) is SqlConnection)
                || (connectionFullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(context.Database.Connection) is SqlConnection)
                || (connectionFullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(context.Database.Connection).ToString().ToLower(CultureInfo.InvariantCulture).Contains("devart.data.oracle.oracleconnection"))
                || (connectionFullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(context.Database.Connection).ToString().ToLower(CultureInfo.InvariantCulture).Contains("oracle.dataaccess"))
                || (connectionFullName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(context.Database.Connection).ToString().ToLower(CultureInfo.InvariantCulture).Contains("oracle.manageddataaccess")))
            {
                new EntityBulkExecutor(context, bulkOperationFactory).Execute();
                return;
            }
        }

        // The caller's delegate is run once on a throwaway BulkOperation purely to read
        // SkipPropagationAndAcceptChanges; that operation is disposed right away, and a null
        // delegate leaves the flag false.
        var skipPropagationAndAcceptChanges = false;
        if (bulkOperationFactory != null)
        {
            using (var bulkOperation = new BulkOperation())
            {
                bulkOperationFactory(bulkOperation);
                skipPropagationAndAcceptChanges = bulkOperation.SkipPropagationAndAcceptChanges;
            }
        }

        // The state manager is read from a private field of the real ObjectContext type, found
        // through GetRealType.
        var objectContext = ((IObjectContextAdapter)context).ObjectContext;

        // get the object state manager from the object context
        var field = GetRealType(objectContext).GetField("_objectStateManager", BindingFlags.NonPublic | BindingFlags.Instance);
        // Without the state manager the manual pass cannot run, so a missing field fails with an
        // exception.
        if (field == null)
        {
            throw new Exception("Field: _objectStateManager is null.");
        }

        var objectStateManager = (ObjectStateManager)field.GetValue(objectContext);
        // A null state manager ends the call with no writes and no error.
        if (objectStateManager == null)
        {
            return;
        }

        // When automatic detection is on, DetectChanges is invoked by reflection so property edits
        // on tracked entities become Modified entries before the snapshots below are taken; with
        // it off, only states already recorded are saved.
        if (context.Configuration.AutoDetectChangesEnabled)
        {
            objectStateManager.GetType()
                .GetMethod("DetectChanges", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Invoke(objectStateManager, null);
        }

        // validate on save
        if (context.Configuration.ValidateOnSaveEnabled)
        {
            // Graph-level checks run after DetectChanges, so they see the same entries that are
            // about to be written.
            ValidateEntityGraphEf6(context);
        }

        // Both fields are cleared before any write, so a failure before the first bulk operation
        // leaves nothing to commit or roll back.
        state.openedConnection = false;
        state.ownedTransaction = null;
        // The delegate is bound to this state instance; whatever ends up in openedConnection and
        // ownedTransaction during the writes is what the commit, close and rollback steps read.
        Action<BulkOperation> configureBulkOperation = state.ConfigureBulkOperation;

        try
        {
            // First snapshot: added and deleted relationship entries plus deleted entity entries,
            // so relationship fixes and entity-set deletes run before any insert or update.
            var addedRelationshipEntries = EntityBufferHelper.ToList(objectStateManager.GetObjectStateEntries(EntityState.Added).Where(x => x.IsRelationship), 0);
            var deletedRelationshipEntries = EntityBufferHelper.ToList(objectStateManager.GetObjectStateEntries(EntityState.Deleted).Where(x => x.IsRelationship), 0);
            var deletedEntries = EntityBufferHelper.ToList(objectStateManager.GetObjectStateEntries(EntityState.Deleted).Where(x => x.IsRelationship == false), 0);

            BulkChangeWriter.RestoreAssociationKeys(context, addedRelationshipEntries, configureBulkOperation);
            BulkChangeWriter.SyncAssociationRows(context, deletedRelationshipEntries, configureBulkOperation, skipPropagationAndAcceptChanges);
            BulkChangeWriter.DeleteEntitySetRows(context, deletedEntries, configureBulkOperation, skipPropagationAndAcceptChanges);

            // Second snapshot, taken after the first group of writes; deleted entries are listed
            // again here and passed to the delete calls below.
            var addedEntries = EntityBufferHelper.ToList(objectStateManager.GetObjectStateEntries(EntityState.Added).Where(x => x.IsRelationship == false), 0);
            var addedAssociationEntries = EntityBufferHelper.ToList(objectStateManager.GetObjectStateEntries(EntityState.Added).Where(x => x.IsRelationship), 0);
            var modifiedEntries = EntityBufferHelper.ToList(objectStateManager.GetObjectStateEntries(EntityState.Modified).Where(x => x.IsRelationship == false), 0);
            var modifiedRelationshipEntries = EntityBufferHelper.ToList(objectStateManager.GetObjectStateEntries(EntityState.Modified).Where(x => x.IsRelationship), 0);
            var deletedAssociationEntries = EntityBufferHelper.ToList(objectStateManager.GetObjectStateEntries(EntityState.Deleted).Where(x => x.IsRelationship), 0);
            var deletedEntityEntries = EntityBufferHelper.ToList(objectStateManager.GetObjectStateEntries(EntityState.Deleted).Where(x => x.IsRelationship == false), 0);

            // Starts empty and is handed to InsertAddedEntities and then to BulkUpdateEntities, so
            // anything the insert step puts in it is updated right after; the insert must
            // therefore come first.
            var entriesToUpdate = new List<ObjectStateEntry>();
            BulkChangeWriter.InsertAddedEntities(context, addedEntries, entriesToUpdate, configureBulkOperation, skipPropagationAndAcceptChanges);
            BulkChangeWriter.BulkUpdateEntities(context, entriesToUpdate, configureBulkOperation);
            // Order after the inserts is association rows, then modified entities, then
            // association deletes, then entity deletes.
            BulkChangeWriter.MergeAssociationRows(context, addedAssociationEntries, configureBulkOperation, skipPropagationAndAcceptChanges);
            BulkChangeWriter.BulkUpdateWithAccept(context, modifiedEntries, configureBulkOperation, skipPropagationAndAcceptChanges);
            BulkChangeWriter.BulkDeleteAssociations(context, deletedAssociationEntries, configureBulkOperation, skipPropagationAndAcceptChanges);
            BulkChangeWriter.BulkDeleteEntities(context, deletedEntityEntries, configureBulkOperation, skipPropagationAndAcceptChanges);

            // Added and modified relationship entries are accepted here only when the skip flag is
            // off; with the flag on, this method leaves them as they are.
            if (!skipPropagationAndAcceptChanges)
            {
                addedAssociationEntries.ForEach(x => x.AcceptChanges());
                modifiedRelationshipEntries.ForEach(x => x.AcceptChanges());
            }

            // Commit and close depend only on what was recorded in the state during the writes. If
            // Commit throws, control moves to the catch block, which attempts a rollback.
            if (state.ownedTransaction != null)
            {
                state.ownedTransaction.Commit();
            }

            if (state.openedConnection)
            {
                CloseConnection(context.Database.Connection, context);
            }
        }
        catch (Exception ex)
        {
            // Rollback errors are swallowed so the failure that is reported is the original one;
            // it is wrapped with ErrorMessages.UpdateErrorMessage and kept as the inner exception.
            if (state.ownedTransaction != null)
            {
                try
                {
                    state.ownedTransaction.Rollback();
                }
                catch
                {
                }
            }

            throw new Exception(ErrorMessages.UpdateErrorMessage, ex);
        }
    }

    /// <summary>
    /// Runs Entity Framework 6's internal update pipeline by reflection, in order: pull modified
    /// entries, pull unchanged entries, validate constraints, then check the referential-integrity
    /// graph for cycles.
    /// </summary>
    internal static void ValidateEntityGraphEf6(DbContext context)
    {
        var objectContext = ((IObjectContextAdapter)context).ObjectContext;

        // Reads the private _adapter field from the real ObjectContext type.
        var adapter = GetRealType(objectContext).GetField("_adapter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objectContext);

        // The adapter must hold an EntityConnection before UpdateTranslator is built on it; the
        // property is set through the internal IEntityAdapter interface found in the
        // ObjectContext's assembly.
        GetRealType(objectContext)
            .Assembly.GetType("System.Data.Entity.Core.EntityClient.Internal.IEntityAdapter")
            .GetProperty("Connection")
            .SetValue(adapter, ConnectionHelpers.GetEntityConnection(context.Database), null);

        // UpdateTranslator is created with the adapter as its only constructor argument.
        var updateTranslator = Activator.CreateInstance(GetRealType(objectContext).Assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator"), new[] { adapter });

        // run PullModifiedEntriesFromStateManager
        var method = updateTranslator.GetType().GetMethod("PullModifiedEntriesFromStateManager", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        // Reflection wraps thrown errors in TargetInvocationException, so each catch inspects
        // InnerException. An UpdateException is passed to the internal context's
        // WrapUpdateException and the exception it returns is thrown; anything else is rethrown
        // unwrapped.
        try
        {
            method.Invoke(updateTranslator, null);
        }
        catch (Exception ex)
        {
            if (ex.InnerException is System.Data.Entity.Core.UpdateException)
            {
                // UpdateTranslator throws UpdateException, so we call _internalContext.WrapUpdateException with this exception.
                var internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
                var updateExceptionMethod = internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)updateExceptionMethod.Invoke(internalContext, new[] { ex.InnerException });
            }

            throw ex.InnerException;
        }

        // run PullUnchangedEntriesFromStateManager
        updateTranslator.GetType()
            .GetMethod("PullUnchangedEntriesFromStateManager", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
            .Invoke(updateTranslator, null);

        // get _constraintValidator from UpdateTranslator
        var constraintValidator = updateTranslator.GetType()
            .GetField("_constraintValidator", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
            .GetValue(updateTranslator);

        // run ValidateConstraints
        var validateConstraintsMethod = constraintValidator.GetType()
            .GetMethod("ValidateConstraints", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        // Same unwrapping as above, for constraint violations found among the pulled entries.
        try
        {
            validateConstraintsMethod.Invoke(constraintValidator, null);
        }
        catch (Exception ex)
        {
            if (ex.InnerException is System.Data.Entity.Core.UpdateException)
            {
                // UpdateTranslator throws UpdateException, so we call _internalContext.WrapUpdateException with this exception.
                var internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
                var updateExceptionMethod = internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)updateExceptionMethod.Invoke(internalContext, new[] { ex.InnerException });
            }

            throw ex.InnerException;
        }

        // KeyManager is a non-public property. Its parameterless
        // ValidateReferentialIntegrityGraphAcyclic overload is selected by the empty Type array,
        // and its errors get the same unwrapping.
        var keyManager = updateTranslator.GetType()
            .GetProperty("KeyManager", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(updateTranslator, null);

        try
        {
            keyManager.GetType()
                .GetMethod("ValidateReferentialIntegrityGraphAcyclic", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null)
                .Invoke(keyManager, null);
        }
        catch (Exception ex)
        {
            if (ex.InnerException is System.Data.Entity.Core.UpdateException)
            {
                // UpdateTranslator throws UpdateException, so we call _internalContext.WrapUpdateException with this exception.
                var internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
                var updateExceptionMethod = internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)updateExceptionMethod.Invoke(internalContext, new[] { ex.InnerException });
            }

            throw ex.InnerException;
        }
    }

    /// <summary>
    /// Same sequence as ValidateEntityGraphEf6, except that types are resolved from
    /// objectContext.GetType() directly rather than through GetRealType, and the adapter interface
    /// is looked up under the System.Data.EntityClient.Internal namespace.
    /// </summary>
    internal static void ValidateEntityGraphLegacy(DbContext context)
    {
        var objectContext = ((IObjectContextAdapter)context).ObjectContext;

        var adapter = objectContext.GetType().GetField("_adapter", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(objectContext);

        objectContext.GetType().Assembly
            .GetType("System.Data.EntityClient.Internal.IEntityAdapter")
            .GetProperty("Connection")
            .SetValue(adapter, ConnectionHelpers.GetEntityConnection(context.Database), null);

        var updateTranslator = Activator.CreateInstance(objectContext.GetType().Assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator"), new[] { adapter });

        // run PullModifiedEntriesFromStateManager
        var method = updateTranslator.GetType().GetMethod("PullModifiedEntriesFromStateManager", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        // Each reflective call below uses the same unwrapping as in ValidateEntityGraphEf6.
        try
        {
            method.Invoke(updateTranslator, null);
        }
        catch (Exception ex)
        {
            if (ex.InnerException is System.Data.Entity.Core.UpdateException)
            {
                // UpdateTranslator throws UpdateException, so we call _internalContext.WrapUpdateException with this exception.
                var internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
                var updateExceptionMethod = internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)updateExceptionMethod.Invoke(internalContext, new[] { ex.InnerException });
            }

            throw ex.InnerException;
        }

        // run PullUnchangedEntriesFromStateManager
        updateTranslator.GetType()
            .GetMethod("PullUnchangedEntriesFromStateManager", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
            .Invoke(updateTranslator, null);

        // get _constraintValidator from UpdateTranslator
        var constraintValidator = updateTranslator.GetType()
            .GetField("_constraintValidator", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public)
            .GetValue(updateTranslator);

        // run ValidateConstraints
        var validateConstraintsMethod = constraintValidator.GetType()
            .GetMethod("ValidateConstraints", BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
        try
        {
            validateConstraintsMethod.Invoke(constraintValidator, null);
        }
        catch (Exception ex)
        {
            if (ex.InnerException is System.Data.Entity.Core.UpdateException)
            {
                // UpdateTranslator throws UpdateException, so we call _internalContext.WrapUpdateException with this exception.
                var internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
                var updateExceptionMethod = internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)updateExceptionMethod.Invoke(internalContext, new[] { ex.InnerException });
            }

            throw ex.InnerException;
        }

        var keyManager = updateTranslator.GetType()
            .GetProperty("KeyManager", BindingFlags.NonPublic | BindingFlags.Instance)
            .GetValue(updateTranslator, null);

        try
        {
            keyManager.GetType()
                .GetMethod("ValidateReferentialIntegrityGraphAcyclic", BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[] { }, null)
                .Invoke(keyManager, null);
        }
        catch (Exception ex)
        {
            if (ex.InnerException is System.Data.Entity.Core.UpdateException)
            {
                // UpdateTranslator throws UpdateException, so we call _internalContext.WrapUpdateException with this exception.
                var internalContext = typeof(DbContext).GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(context);
                var updateExceptionMethod = internalContext.GetType().GetMethod("WrapUpdateException", BindingFlags.Public | BindingFlags.Instance);
                throw (Exception)updateExceptionMethod.Invoke(internalContext, new[] { ex.InnerException });
            }

            throw ex.InnerException;
        }
    }

    #endregion

    #region Async

    /// <summary>Asynchronously saves all bulk changes made in this context to the underlying database.</summary>
    /// <exception cref="DbEntityValidationException">Thrown when context.Configuration.ValidateOnSaveEnabled is true and an entity is invalid.</exception>
    public static async Task BulkSaveChangesAsync(this DbContext context)
    {
        // Passes a null delegate, which leaves SkipPropagationAndAcceptChanges false and runs the
        // default save.
        await context.BulkSaveChangesAsync(default(Action<BulkOperation>)).ConfigureAwait(false);
    }

    /// <summary>Asynchronously saves all bulk changes made in this context to the underlying database.</summary>
    /// <exception cref="DbEntityValidationException">Thrown when context.Configuration.ValidateOnSaveEnabled is true and an entity is invalid.</exception>
    public static async Task BulkSaveChangesAsync(this DbContext context, CancellationToken cancellationToken)
    {
        // Same as above, with the token forwarded.
        await context.BulkSaveChangesAsync(default(Action<BulkOperation>), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Not async, so a null context throws immediately on the calling thread; otherwise it forwards
    /// to the parameterless overload, which runs with propagation on.
    /// </summary>
    public static Task BulkSaveChangesAsync(this DbContext context, bool useEntityFrameworkPropagation)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        return context.BulkSaveChangesAsync();
    }

    /// <summary>
    /// Throws synchronously on a null context, then forwards to the token overload, which runs with
    /// propagation on.
    /// </summary>
    public static Task BulkSaveChangesAsync(this DbContext context, bool useEntityFrameworkPropagation, CancellationToken cancellationToken)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        return context.BulkSaveChangesAsync(cancellationToken);
    }

    /// <summary>Asynchronously saves all bulk changes made in this context to the underlying database.</summary>
    /// <exception cref="DbEntityValidationException">Thrown when context.Configuration.ValidateOnSaveEnabled is true and an entity is invalid.</exception>
    public static async Task BulkSaveChangesAsync(this DbContext context, Action<BulkOperation> bulkOperationFactory)
    {
        // In this async method a null context surfaces as a faulted task rather than a synchronous
        // throw.
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // Runs the synchronous save on a thread-pool thread, with Entity Framework propagation on.
        await Task.Run(() => BulkSaveChangesCore(context, true, bulkOperationFactory, false)).ConfigureAwait(false);
    }

    /// <summary>Asynchronously saves all bulk changes made in this context to the underlying database.</summary>
    /// <exception cref="DbEntityValidationException">Thrown when context.Configuration.ValidateOnSaveEnabled is true and an entity is invalid.</exception>
    public static async Task BulkSaveChangesAsync(this DbContext context, Action<BulkOperation> bulkOperationFactory, CancellationToken cancellationToken)
    {
        // As above, the null-context exception comes back through the returned task.
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        // The token only keeps the save from starting once it is cancelled.
        await Task.Run(() => BulkSaveChangesCore(context, true, bulkOperationFactory, false), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Throws synchronously on a null context, then forwards to the delegate overload, which runs
    /// with propagation on and passes the delegate through.
    /// </summary>
    public static Task BulkSaveChangesAsync(this DbContext context, bool useEntityFrameworkPropagation, Action<BulkOperation> bulkOperationFactory)
    {
        if (context is null)
        {
            throw new ArgumentNullException(nameof(context));
        }

        return context.BulkSaveChangesAsync(bulkOperationFactory);
    }

    #endregion
}
