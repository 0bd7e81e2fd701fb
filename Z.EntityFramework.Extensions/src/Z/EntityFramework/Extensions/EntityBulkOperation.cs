/*
 * Provides bulk operations that take their connection, transaction and timeout from a DbContext.
 * The generic class runs any settings callback first, then fills only the values still unset from
 * the context. It opens the context's connection when that connection is closed, recording this so
 * that Dispose closes it again. Each bulk action sends DataTable or BulkSourceWrapper sources to
 * the base BulkOperation and passes entity collections, together with the context, to
 * BulkOperationHelper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using Z.BulkOperations;

#pragma warning disable 1591
namespace Z.EntityFramework.Extensions
{
    /// <summary>
    /// Bulk operation bound to an existing connection; IsFromDbContext is set so the base class
    /// does not try to manage that connection itself.
    /// </summary>
    public class EntityBulkOperation : BulkOperation
    {        
        internal EntityBulkOperation(DbConnection connection)
        {
            this.connection = connection;
            IsFromDbContext = true;
        }
    }

    public class EntityBulkOperation<T> : BulkOperation<T>, IDisposable
    where T : class
    {
        #region Public Properties
        public int DataTableBatchSize { get; set; }
        #endregion

        #region Private Properties
        internal System.Data.Entity.DbContext Context;
        /// <summary>
        /// True only when Initialize found the context's connection closed and opened it. Dispose
        /// closes the connection only in that case, leaving a connection opened by the caller as it
        /// was.
        /// </summary>
        internal bool OwnsConnection;
        #endregion

        #region Constructor

        /// <summary>
        /// Every constructor sets IsFromDbContext and Context before Initialize, because
        /// Initialize reads the context to fill the timeout, connection and transaction.
        /// </summary>
        internal EntityBulkOperation(System.Data.Entity.DbContext context)
        {
            IsFromDbContext = true;
            Context = context;
            Initialize(null);
        }

        internal EntityBulkOperation(System.Data.Entity.DbContext context, Action<EntityBulkOperation<T>> setting)
        {
            IsFromDbContext = true;
            Context = context;
            Initialize(setting);
        }

        internal EntityBulkOperation(System.Data.Entity.DbContext context, IEnumerable<T> entities)
        {
            IsFromDbContext = true;
            Context = context; 
            DataSource = entities;
            Initialize(null);
        }

        internal EntityBulkOperation(System.Data.Entity.DbContext context, Action<EntityBulkOperation<T>> setting, IEnumerable<T> entities)
        {
            IsFromDbContext = true;
            Context = context; 
            DataSource = entities;
            Initialize(setting);
        }

        #endregion

        #region Public Methods
        public void Dispose()
        {
            if (OwnsConnection)
            {
                DbContextExtensions.CloseConnection(Context.Database.Connection, Context);
            }
        }

        /// <summary>
        /// The callback runs before defaults are applied, so a BatchTimeout or Connection set there
        /// wins. A BatchTimeout of 0 counts as unset and takes the context's CommandTimeout when
        /// that has a value; for example, 0 becomes 60 if the context's timeout is 60.
        /// </summary>
        internal void Initialize(Action<EntityBulkOperation<T>> setting)
        {
            if (setting != null)
            {
                setting(this);
            }

            if (BatchTimeout == 0)
            {
                if (Context.Database.CommandTimeout.HasValue)
                    BatchTimeout = Context.Database.CommandTimeout.Value;
            }

            // The context's store transaction is picked up only when the connection also came from
            // the context; a Connection supplied by the caller keeps whatever Transaction the
            // callback set.
            if (Connection == null)
            {
                Connection = Context.Database.Connection;

                if (Connection.State == ConnectionState.Closed)
                {
                    OwnsConnection = true;
                    DbContextExtensions.OpenConnection(Connection, Context);
                }

                Transaction = ConnectionHelpers.GetStoreTransaction(Context.Database);
            }
    }
        #endregion

        /// <summary>
        /// DataTable and wrapper sources go through the base implementation. Any other DataSource
        /// must be an IEnumerable&lt;T&gt;, or the cast throws InvalidCastException.
        /// </summary>
        public override void BulkDelete()
        {
            BulkSourceWrapper wrapper = DataSource as BulkSourceWrapper;

            if (wrapper != null || DataSource is DataTable)
            {
                base.BulkDelete();
                return;
            }

            BulkOperationHelper.DeleteEntitiesInternal<T>(Context, this, (IEnumerable<T>)DataSource);
        }
        /// <summary>
        /// Like the other overloads that take entities, this one works on the given collection and
        /// ignores DataSource.
        /// </summary>
        public void BulkDelete(IEnumerable<T> entities)
        {
            BulkOperationHelper.DeleteEntitiesInternal<T>(Context, this, entities);
        }


        public override void BulkInsert()
        {
            BulkSourceWrapper wrapper = DataSource as BulkSourceWrapper;

            if (wrapper != null || DataSource is DataTable)
            {
                base.BulkInsert();
                return;
            }

            BulkOperationHelper.InsertEntitiesInternal<T>(Context, this, (IEnumerable<T>)DataSource, null);
        }

        public void BulkInsert(IEnumerable<T> entities)
        {
            BulkOperationHelper.InsertEntitiesInternal<T>(Context, this, entities, null);
        }


        public override void BulkUpdate()
        {
            BulkSourceWrapper wrapper = DataSource as BulkSourceWrapper;

            if (wrapper != null || DataSource is DataTable)
            {
                base.BulkUpdate();
                return;
            }

            BulkOperationHelper.UpdateEntitiesInternal<T>(Context, this, (IEnumerable<T>)DataSource);
        }

        public void BulkUpdate(IEnumerable<T> entities)
        {
            BulkOperationHelper.UpdateEntitiesInternal<T>(Context, this, entities);
        }


        public override void BulkMerge()
        {
            BulkSourceWrapper wrapper = DataSource as BulkSourceWrapper;

            if (wrapper != null || DataSource is DataTable)
            {
                base.BulkMerge();
                return;
            }

            BulkOperationHelper.MergeEntitiesInternal<T>(Context, this, (IEnumerable<T>)DataSource);
        }

        public void BulkMerge(IEnumerable<T> entities)
        {
            BulkOperationHelper.MergeEntitiesInternal<T>(Context, this, entities);
        }
    }
}
#pragma warning restore 1591
