/*
 * Runs the update commands that an UpdateTranslator produces, one inner list after another. Within
 * a list of several commands, consecutive non-stored-procedure DynamicUpdateCommands are queued
 * into a SqlCommandBatch, and each gets a callback that reads its result once the batch executes.
 * Any other command first flushes the pending batch and then runs on its own. Results flow back
 * through the shared identifierValues and generatedValues collections, and CreateCommand reads
 * identifierValues when it builds later commands. SortCommands is a level-by-level topological
 * sort of a Graph.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Common;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Mapping.Update.Internal;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Internal;
using System.Data.Entity.Resources;
using System.Data.Entity.Spatial;
using System.Data.Entity.Utilities;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

public class UpdateBatcher
{
  /// <summary>
  /// This is the synchronous path, and it checks the license before producing any commands.
  /// </summary>
  internal static void ApplyChanges(UpdateTranslator translator, Dictionary<int, object> identifierValues, List<KeyValuePair<PropagatorResult, object>> generatedValues)
  {
    if (!LicenseValidator.IsValid())
      throw new Exception("Invalid License.");
    List<List<UpdateCommand>> updateCommandListList = translator.ProduceBatchCommands();
    // ex1 tracks the command most recently started, so the catch block can report the state
    // entries behind a failing command.
    UpdateCommand ex1 = (UpdateCommand) null;
    try
    {
      foreach (List<UpdateCommand> updateCommandList in updateCommandListList)
      {
        // Each inner list gets its own batch; the first batchable command creates it lazily, and
        // it is reset to null after every flush.
        SqlCommandBatch commandBatch = (SqlCommandBatch) null;
        // A single command gains nothing from batching, so it executes directly and its row count
        // is validated.
        if (updateCommandList.Count == 1)
        {
          ex1 = updateCommandList[0];
          long num = ex1.Execute(identifierValues, generatedValues);
          translator.ValidateRowsAffected(num, ex1);
        }
        else
        {
          foreach (UpdateCommand updateCommand in updateCommandList)
          {
            UpdateCommand ex2 = updateCommand;
            ex1 = ex2;
            // Only a DynamicUpdateCommand can be batched; other command kinds fall through to the
            // flush-and-execute path below.
            DynamicUpdateCommand dynamicUpdateCommand = ex2 as DynamicUpdateCommand;
            if (dynamicUpdateCommand != null)
            {
              // The flag is true only for the command that created the batch, so only that command
              // sets the batch's timeout, connection, transaction and interception command.
              bool flag = false;
              if (commandBatch == null)
              {
                commandBatch = new SqlCommandBatch();
                flag = true;
              }
              // The command is built from identifierValues as it stands now; callbacks of commands
              // still queued in the batch add their values only when the batch executes.
              using (InterceptableDbCommand interceptableDbCommand = (InterceptableDbCommand) dynamicUpdateCommand.CreateCommand((IEnumerable<KeyValuePair<int, object>>) identifierValues))
              {
                // Stored procedures are never queued; they take the else branch and run alone.
                if (interceptableDbCommand.CommandType != CommandType.StoredProcedure)
                {
                  EntityConnection connection = dynamicUpdateCommand.Translator.Connection;
                  // The store transaction is attached when the EntityConnection has one, so
                  // batched SQL runs inside that transaction.
                  interceptableDbCommand.Transaction = connection.CurrentTransaction == null ? (DbTransaction) null : connection.CurrentTransaction.StoreTransaction;
                  interceptableDbCommand.Connection = connection.StoreConnection;
                  if (dynamicUpdateCommand.Translator.CommandTimeout.HasValue)
                  {
                    interceptableDbCommand.CommandTimeout = dynamicUpdateCommand.Translator.CommandTimeout.Value;
                    if (flag)
                      commandBatch.CommandTimeout = new int?(dynamicUpdateCommand.Translator.CommandTimeout.Value);
                  }
                  if (flag)
                  {
                    // The batch takes the connection and transaction of its first command; later
                    // commands in the same batch share them.
                    commandBatch.SetConnection((DbConnection) interceptableDbCommand.Connection, interceptableDbCommand.Transaction);
                    commandBatch.CommandInterception = interceptableDbCommand;
                  }
                  // A command without a reader returns no rows, so SELECT @@ROWCOUNT is appended
                  // to give the callback a count; an UPDATE touching 1 row then yields one row
                  // holding 1.
                  if (!dynamicUpdateCommand.ModificationCommandTree.HasReader)
                    interceptableDbCommand.CommandText = interceptableDbCommand.CommandText + Environment.NewLine + "SELECT @@ROWCOUNT";
                  // The inner SqlCommand is unwrapped and queued; the callback runs later, during
                  // ExecuteCommands, with this command's result set.
                  commandBatch.AddCommandWithCallback(commandBatch.UnwrapSqlCommand((DbCommand) interceptableDbCommand.Command), (Action<DbDataReader>) (reader =>
                  {
                    // At most one row is read, so num is 1 when a row exists and 0 otherwise, and
                    // ValidateRowsAffected checks that count. Each column is matched by name to a
                    // structural member of the entity type.
                    if (dynamicUpdateCommand.ModificationCommandTree.HasReader)
                    {
                      int num = 0;
                      if (reader.Read())
                      {
                        ++num;
                        IBaseList<EdmMember> structuralMembers = TypeHelpers.GetAllStructuralMembers((EdmType) dynamicUpdateCommand.CurrentValues.StructuralType);
                        for (int index = 0; index < reader.FieldCount; ++index)
                        {
                          string name = reader.GetName(index);
                          EdmMember member = structuralMembers[name];
                          object obj = (object) null;
                          // Spatial values are read through the metadata workspace; a null spatial
                          // value goes through GetValue instead.
                          if (Helper.IsSpatialType(member.TypeUsage) && !reader.IsDBNull(index))
                            obj = SpatialHelpers.GetSpatialValue(translator.MetadataWorkspace, reader, member.TypeUsage, index);
                          else
                            obj = reader.GetValue(index);
                          // The member's ordinal selects the matching PropagatorResult in
                          // CurrentValues, and the result is paired with the value that was read.
                          int ordinal = structuralMembers.IndexOf(member);
                          PropagatorResult memberValue = dynamicUpdateCommand.CurrentValues.GetMemberValue(ordinal);
                          generatedValues.Add(new KeyValuePair<PropagatorResult, object>(memberValue, obj));
                          // An Identifier of -1 means the value has no identifier. Any other value
                          // is added to identifierValues for commands built later, and
                          // Dictionary.Add throws if the identifier is already present.
                          int flattenedPropertyIndex = memberValue.Identifier;
                          if (-1 != flattenedPropertyIndex)
                            identifierValues.Add(flattenedPropertyIndex, obj);
                        }
                      }
                      translator.ValidateRowsAffected(num, ex2);
                    }
                    else
                    {
                      // For a NullDataReader the callback returns without validating rows.
                      if (reader is InterceptableDbCommand.NullDataReader)
                        return;
                      // Otherwise the appended SELECT @@ROWCOUNT must produce a row, and its first
                      // column holds the affected-row count.
                      if (!reader.Read())
                        throw new Exception("A general error occured. Please report information to help us to debug this error at: support@vendor.example");
                      int rowsAffected = reader.GetInt32(0);
                      translator.ValidateRowsAffected(rowsAffected, ex2);
                    }
                  }));
                }
                else
                {
                  // The pending batch is flushed before a stored procedure runs, so statements
                  // keep their order and its callbacks have filled identifierValues.
                  if (commandBatch != null)
                  {
                    commandBatch.ExecuteCommands();
                    commandBatch = (SqlCommandBatch) null;
                  }
                  long num = ex2.Execute(identifierValues, generatedValues);
                  translator.ValidateRowsAffected(num, ex2);
                }
                // continue skips the generic path below, and the using block disposes the command
                // wrapper first.
                continue;
              }
            }
            // A non-dynamic command first flushes any pending batch, then executes alone.
            if (commandBatch != null)
            {
              commandBatch.ExecuteCommands();
              commandBatch = (SqlCommandBatch) null;
            }
            long num1 = ex2.Execute(identifierValues, generatedValues);
            translator.ValidateRowsAffected(num1, ex2);
          }
          // Commands still queued at the end of the inner list are flushed here.
          commandBatch?.ExecuteCommands();
        }
      }
    }
    catch (Exception ex2)
    {
      // Exceptions that need context are wrapped in an UpdateException listing the distinct state
      // entries behind ex1; all others are rethrown unchanged.
      if (ex2.RequiresContext())
        throw new UpdateException(Strings.Update_GeneralExecutionException, ex2, (IEnumerable<ObjectStateEntry>) Enumerable.Cast<ObjectStateEntry>((IEnumerable) translator.DetermineStateEntriesFromSource(ex1)).Distinct<ObjectStateEntry>());
      throw;
    }
  }

  /// <summary>
  /// This mirrors ApplyChanges but awaits single commands, non-dynamic commands and batch flushes.
  /// Cancellation is checked before commands are produced, and there is no license check.
  /// </summary>
  internal static async Task ApplyChangesAsync(UpdateTranslator translator, Dictionary<int, object> identifierValues, List<KeyValuePair<PropagatorResult, object>> generatedValues, CancellationToken cancellationToken)
  {
    cancellationToken.ThrowIfCancellationRequested();
    List<List<UpdateCommand>> updateCommandListList = translator.ProduceBatchCommands();
    UpdateCommand ex1 = (UpdateCommand) null;
    try
    {
      foreach (List<UpdateCommand> updateCommandList in updateCommandListList)
      {
        SqlCommandBatch commandBatch = (SqlCommandBatch) null;
        if (updateCommandList.Count == 1)
        {
          ex1 = updateCommandList[0];
          // WithCurrentCulture awaits the task while keeping the current culture for the
          // continuation.
          long num = await ex1.ExecuteAsync(identifierValues, generatedValues, cancellationToken).WithCurrentCulture();
          translator.ValidateRowsAffected(num, ex1);
        }
        else
        {
          foreach (UpdateCommand updateCommand in updateCommandList)
          {
            UpdateCommand ex2 = updateCommand;
            ex1 = ex2;
            DynamicUpdateCommand dynamicUpdateCommand = ex2 as DynamicUpdateCommand;
            if (dynamicUpdateCommand != null)
            {
              bool flag = false;
              if (commandBatch == null)
              {
                commandBatch = new SqlCommandBatch();
                flag = true;
              }
              using (InterceptableDbCommand interceptableDbCommand = (InterceptableDbCommand) dynamicUpdateCommand.CreateCommand((IEnumerable<KeyValuePair<int, object>>) identifierValues))
              {
                if (interceptableDbCommand.CommandType != CommandType.StoredProcedure)
                {
                  EntityConnection connection = dynamicUpdateCommand.Translator.Connection;
                  interceptableDbCommand.Transaction = connection.CurrentTransaction == null ? (DbTransaction) null : connection.CurrentTransaction.StoreTransaction;
                  interceptableDbCommand.Connection = connection.StoreConnection;
                  if (dynamicUpdateCommand.Translator.CommandTimeout.HasValue)
                  {
                    interceptableDbCommand.CommandTimeout = dynamicUpdateCommand.Translator.CommandTimeout.Value;
                    if (flag)
                      commandBatch.CommandTimeout = new int?(dynamicUpdateCommand.Translator.CommandTimeout.Value);
                  }
                  if (flag)
                  {
                    commandBatch.SetConnection((DbConnection) interceptableDbCommand.Connection, interceptableDbCommand.Transaction);
                    commandBatch.CommandInterception = interceptableDbCommand;
                  }
                  if (!dynamicUpdateCommand.ModificationCommandTree.HasReader)
                    interceptableDbCommand.CommandText = interceptableDbCommand.CommandText + Environment.NewLine + "SELECT @@ROWCOUNT";
                  commandBatch.AddCommandWithCallback(commandBatch.UnwrapSqlCommand((DbCommand) interceptableDbCommand.Command), (Action<DbDataReader>) (reader =>
                  {
                    if (dynamicUpdateCommand.ModificationCommandTree.HasReader)
                    {
                      int num = 0;
                      if (reader.Read())
                      {
                        ++num;
                        IBaseList<EdmMember> structuralMembers = TypeHelpers.GetAllStructuralMembers((EdmType) dynamicUpdateCommand.CurrentValues.StructuralType);
                        for (int index = 0; index < reader.FieldCount; ++index)
                        {
                          string name = reader.GetName(index);
                          EdmMember member = structuralMembers[name];
                          object obj = (object) null;
                          if (Helper.IsSpatialType(member.TypeUsage) && !reader.IsDBNull(index))
                            obj = SpatialHelpers.GetSpatialValue(translator.MetadataWorkspace, reader, member.TypeUsage, index);
                          else
                            obj = reader.GetValue(index);
                          int ordinal = structuralMembers.IndexOf(member);
                          PropagatorResult memberValue = dynamicUpdateCommand.CurrentValues.GetMemberValue(ordinal);
                          generatedValues.Add(new KeyValuePair<PropagatorResult, object>(memberValue, obj));
                          int flattenedPropertyIndex = memberValue.Identifier;
                          if (-1 != flattenedPropertyIndex)
                            identifierValues.Add(flattenedPropertyIndex, obj);
                        }
                      }
                      translator.ValidateRowsAffected(num, ex2);
                    }
                    else
                    {
                      if (reader is InterceptableDbCommand.NullDataReader)
                        return;
                      if (!reader.Read())
                        throw new Exception("A general error occured. Please report information to help us to debug this error at: support@vendor.example");
                      int rowsAffected = reader.GetInt32(0);
                      translator.ValidateRowsAffected(rowsAffected, ex2);
                    }
                  }));
                }
                else
                {
                  // In this branch the batch flush and the stored procedure run synchronously, the
                  // same as in ApplyChanges.
                  if (commandBatch != null)
                  {
                    commandBatch.ExecuteCommands();
                    commandBatch = (SqlCommandBatch) null;
                  }
                  long num = ex2.Execute(identifierValues, generatedValues);
                  translator.ValidateRowsAffected(num, ex2);
                }
                continue;
              }
            }
            if (commandBatch != null)
            {
              await commandBatch.ExecuteCommandsAsync(cancellationToken).WithCurrentCulture();
              commandBatch = (SqlCommandBatch) null;
            }
            long num1 = await ex2.ExecuteAsync(identifierValues, generatedValues, cancellationToken).WithCurrentCulture();
            translator.ValidateRowsAffected(num1, ex2);
          }
          // Commands still queued at the end of the inner list are flushed asynchronously.
          if (commandBatch != null)
            await commandBatch.ExecuteCommandsAsync(cancellationToken).WithCurrentCulture();
        }
      }
    }
    catch (Exception ex2)
    {
      if (ex2.RequiresContext())
        throw new UpdateException(Strings.Update_GeneralExecutionException, ex2, (IEnumerable<ObjectStateEntry>) Enumerable.Cast<ObjectStateEntry>((IEnumerable) translator.DetermineStateEntriesFromSource(ex1)).Distinct<ObjectStateEntry>());
      throw;
    }
  }

  /// <summary>
  /// Each pass drains every current root in ascending order into one level, and successors whose
  /// predecessor count reaches zero become roots of the next level. For example, with edges A→B,
  /// A→C and B→C the levels are [A], [B], [C]. The method returns true when every vertex was
  /// placed; otherwise remainder holds the vertices in a cycle or dependent on one.
  /// </summary>
  internal static bool SortCommands<T>(Graph<T> orderer, out List<List<T>> orderedCommands, out IEnumerable<T> remainder)
  {
    // The vertex set, predecessor counts and successor map are modified in place while sorting.
    HashSet<T> objSet = (HashSet<T>) orderer.Vertices;
    Dictionary<T, int> predecessorCounts = orderer.PredecessorCounts;
    Dictionary<T, HashSet<T>> successorMap = orderer.SuccessorMap;
    // The SortedSet fixes the order within a level, so T must be comparable through
    // Comparer<T>.Default.
    SortedSet<T> rootSet = new SortedSet<T>((IComparer<T>) Comparer<T>.Default);
    foreach (T obj in objSet)
    {
      int num;
      // A vertex with no predecessor-count entry is treated as a root, the same as one with a
      // count of 0.
      if (!predecessorCounts.TryGetValue(obj, out num) || num == 0)
        rootSet.Add(obj);
    }
    List<List<T>> ts = new List<List<T>>();
    while (rootSet.Count > 0)
    {
      // objList1 collects the roots of the next level, and objList2 collects the current level.
      List<T> objList1 = new List<T>();
      List<T> objList2 = new List<T>();
      while (rootSet.Count > 0)
      {
        T obj1 = rootSet.Min;
        rootSet.Remove(obj1);
        HashSet<T> objSet1;
        if (successorMap.TryGetValue(obj1, out objSet1))
        {
          foreach (T obj2 in objSet1)
          {
            // The indexer throws if a successor has no predecessor-count entry.
            int num = predecessorCounts[obj2] - 1;
            predecessorCounts[obj2] = num;
            if (num == 0)
              objList1.Add(obj2);
          }
          successorMap.Remove(obj1);
        }
        objList2.Add(obj1);
        // Placed vertices leave objSet, so whatever remains after the loop could not be ordered.
        objSet.Remove(obj1);
        rootSet.Remove(obj1);
      }
      ts.Add(objList2);
      // New roots are added only after the level is complete, so a level holds only vertices whose
      // predecessors all lie in earlier levels.
      if (objList1.Count > 0)
        objList1.ForEach((Action<T>) (x => rootSet.Add(x)));
    }
    if (objSet.Count == 0)
    {
      orderedCommands = ts;
      remainder = Enumerable.Empty<T>();
      return true;
    }
    orderedCommands = ts;
    // The remainder is objSet itself, holding every vertex that never reached a predecessor count
    // of zero.
    remainder = (IEnumerable<T>) objSet;
    return false;
  }
}
