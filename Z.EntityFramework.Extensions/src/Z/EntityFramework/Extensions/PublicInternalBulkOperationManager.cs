/*
 * Bridges an untyped bulk operation over a list of objects to the typed BulkOperationHelper
 * insert, merge and update routines. Each method casts the list to T and builds a new
 * BulkOperation<T> that copies the connection, transaction, table lock, temp-table flags and
 * include-graph builder from the source operation. It then forwards the context, the isManager
 * flag and the optional type information unchanged.
 */
using System;
using System.Collections.Generic;
using System.Data.Entity;
using System.Linq;
using Z.BulkOperations;


namespace Z.EntityFramework.Extensions
{
    public class PublicInternalBulkOperationManager
    {
public static void BulkInsertCast<T>(BulkOperation<object> @this, DbContext context, System.Collections.Generic.List<object> list, bool isManager, System.Collections.Generic.List<object> entitiesToUpdate = null, Type type = null, string typeName = null)
where T: class
{
  // The list's Capacity, not its Count, is what gets passed to EntityBufferHelper.ToList.
  var typedList = EntityBufferHelper.ToList<T>(System.Linq.Enumerable.Cast<T>(list), list.Capacity);
  BulkOperationHelper.BulkInsertInternal<T>(new BulkOperation<T>()
  {
    Connection = @this.Connection,
    Transaction = @this.Transaction,
    UseTableLock = @this.UseTableLock,
    IsTempTableCreated = @this.IsTempTableCreated,
    IsTempTableRequired = @this.IsTempTableRequired,
    IncludeGraphOperationBuilder = @this.IncludeGraphOperationBuilder
  }, context, typedList, isManager, entitiesToUpdate, type, typeName);
}
/// <summary>
/// Unlike BulkInsertCast, merge takes no entitiesToUpdate list.
/// </summary>
public static void BulkMergeCast<T>(BulkOperation<object> @this, DbContext context, System.Collections.Generic.List<object> list, bool isManager, Type type = null, string typeName = null)
where T: class
{
  var typedList = EntityBufferHelper.ToList<T>(System.Linq.Enumerable.Cast<T>(list), list.Capacity);
  BulkOperationHelper.BulkMergeInternal<T>(new BulkOperation<T>()
  {
    Connection = @this.Connection,
    Transaction = @this.Transaction,
    UseTableLock = @this.UseTableLock,
    IsTempTableCreated = @this.IsTempTableCreated,
    IsTempTableRequired = @this.IsTempTableRequired,
    IncludeGraphOperationBuilder = @this.IncludeGraphOperationBuilder
  }, context, typedList, isManager, type, typeName);
}
public static void BulkUpdateCast<T>(BulkOperation<object> @this, DbContext context, System.Collections.Generic.List<object> list, bool isManager, Type type = null, string typeName = null)
where T: class
{
  var typedList = EntityBufferHelper.ToList<T>(System.Linq.Enumerable.Cast<T>(list), list.Capacity);
  BulkOperationHelper.BulkUpdateInternal<T>(new BulkOperation<T>()
  {
    Connection = @this.Connection,
    Transaction = @this.Transaction,
    UseTableLock = @this.UseTableLock,
    IsTempTableCreated = @this.IsTempTableCreated,
    IsTempTableRequired = @this.IsTempTableRequired,
    IncludeGraphOperationBuilder = @this.IncludeGraphOperationBuilder
  }, context, typedList, isManager, type, typeName);
}
    }
}
