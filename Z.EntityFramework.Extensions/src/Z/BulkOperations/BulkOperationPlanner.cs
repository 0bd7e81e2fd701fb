/*
 * Turns one bulk operation into a list of BulkOperationContext actions for an executor to run.
 * Execute starts with one group holding the whole DataSource and may split it into parallel
 * groups. It then picks a builder by ActionType and wraps the results in Grouped or Parallel
 * contexts when needed. Each builder chooses, from the Operation's settings, between one Bulk or
 * Command context per batch and a per-batch sequence of Output, Query, BulkRows and Custom
 * contexts around a temporary table name. All members read the shared Operation, so it must be
 * assigned before any call, and table naming uses a process-wide static counter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Z.BulkOperations.Internal.InformationSchema;

namespace Z.BulkOperations
{
     internal class BulkOperationPlanner
     {
          /// <summary>
          /// Shared by every planner instance and incremented with Interlocked in
          /// GenerateTemporaryTableName, so concurrent planners never draw the same sequence number
          /// until the int wraps around.
          /// </summary>
          public static int TableSequence;

          /// <summary>
          /// Switches Inline insert planning on or off; when false, CanUseSingleStatement returns
          /// false before checking anything else, even an explicit BulkCopyOptions.
          /// </summary>
          internal bool InlineEnabled;

          /// <summary>
          /// Must be true, together with Operation._useParallel, before CanRunInParallel can allow
          /// Execute to split the data into separate groups.
          /// </summary>
          internal bool ParallelEnabled;

          /// <summary>
          /// When false, every ShouldUseWorkingTableFor method returns true, so that action type
          /// gets one Bulk context per batch instead of the temporary table sequence.
          /// </summary>
          internal bool WorkingTableEnabled;

          /// <summary>
          /// Read by nearly every member without a null check, so it has to be set before Execute
          /// or any builder is called.
          /// </summary>
          internal BulkOperation Operation;

          /// <summary>
          /// Selects the name pattern in GenerateTemporaryTableName; it is only used when
          /// Operation.TemporaryTableName is null or empty.
          /// </summary>
          internal TemporaryTableNameGenerationType TemporaryTableNaming = TemporaryTableNameGenerationType.Sequence;

          public BulkOperationPlanner()
          {
          }

          /// <summary>
          /// These predicates compare only Operation.ActionType, and Execute tries them in a fixed
          /// order to choose the builder.
          /// </summary>
          public bool IsDelete()
          {
               return this.Operation.ActionType == BulkOperationActionType.Delete;
          }

          public bool IsDeleteFromQuery()
          {
               return this.Operation.ActionType == BulkOperationActionType.DeleteFromQuery;
          }

          public bool IsInsert()
          {
               return this.Operation.ActionType == BulkOperationActionType.Insert;
          }

          public bool IsMerge()
          {
               return this.Operation.ActionType == BulkOperationActionType.Merge;
          }

          public bool IsSynchronize()
          {
               return this.Operation.ActionType == BulkOperationActionType.Synchronize;
          }

          public bool IsUpdate()
          {
               return this.Operation.ActionType == BulkOperationActionType.Update;
          }

          public bool IsUpdateFromQuery()
          {
               return this.Operation.ActionType == BulkOperationActionType.UpdateFromQuery;
          }

          /// <summary>
          /// Returns a flat list of actions when there is one group and one Parallel context per
          /// group when there are several. For example, a split into three groups returns three
          /// Parallel contexts, each holding that group's actions.
          /// </summary>
          public List<BulkOperationContext> Execute()
          {
               List<BulkOperationContext> OutputQueryList = new List<BulkOperationContext>();

               // Starts from one group holding one batch, the whole DataSource, so without
               // parallel splitting the loop below runs exactly once.
               var listInListItemList = new List<List<EntityBatch>> { new List<EntityBatch> { this.Operation.Config.DataSource } };

               // Either returns the same single group or one group per chunk; a group count above
               // one later makes each group's actions go into a Parallel context.
               listInListItemList = this.SplitIntoParallelBatches(listInListItemList);

               foreach (var listItemList in listInListItemList)
               {
                    List<BulkOperationContext> queryList = null;

                    //-------------------------
                    // build query 
                    if (this.IsInsert())
                    {
                         queryList = this.BuildInsertActions(listItemList);
                    }
                    else if (this.IsUpdate())
                    {
                         queryList = this.BuildUpdateActions(listItemList);
                    }
                    else if (this.IsDelete())
                    {
                         queryList = this.BuildDeleteActions(listItemList);
                    }
                    else if (this.IsMerge())
                    {
                         queryList = this.BuildMergeActions(listItemList);
                    }
                    else if (this.IsSynchronize())
                    {
                         queryList = this.BuildSynchronizeActions(listItemList);
                    }
                    else if (this.IsDeleteFromQuery())
                    {
                         queryList = this.BuildDeleteFromQueryActions(listItemList);
                    }
                    else if (this.IsUpdateFromQuery())
                    {
                         queryList = this.BuildUpdateFromQueryActions(listItemList);
                    }

                    // An ActionType that matches none of the seven predicates leaves queryList
                    // null, and planning stops with an exception instead of returning an empty
                    // plan.
                    if (queryList == null)
                    {
                         throw new Exception("Actions could not been resolved.");
                    }

                    // When more than one row is planned and a group yields several actions, the
                    // group's action list is replaced by one Parameterized context that owns those
                    // actions as children.
                    if (this.HasMultipleBatches() && queryList.Count > 1)
                    {
                         // Used when the checked product overflows; otherwise it becomes the
                         // product. For example, BatchSize 1000 and _temporaryTableBatchByTable 5
                         // give 5000.
                         int bestLineCount = this.Operation.Config.BatchSize;

                         try
                         {
                              bestLineCount = checked(this.Operation.Config.BatchSize * this.Operation._temporaryTableBatchByTable);
                         }
                         catch (Exception)
                         {

                         }

                         var queryParameterBatch = new BulkOperationContext { Kind = ActionKind.Grouped, ChildContexts = queryList, ColumnIndex = this.Operation.Config.DataSource, BatchSize = bestLineCount };

                         // The wrapper stands in for this group's actions, so each group keeps its
                         // own parameterized context in the result.
                         queryList = new List<BulkOperationContext> { queryParameterBatch };
                    }

                    // With a single group there is nothing to run side by side, so its actions go
                    // straight into the output without a Parallel wrapper.
                    if (listInListItemList.Count == 1)
                    {
                         OutputQueryList.AddRange(queryList);
                         continue;
                    }

                    // Each group's actions, or its one Grouped context, become the children of
                    // their own Parallel context.
                    var query = new BulkOperationContext { Kind = ActionKind.Parallel, ChildContexts = queryList };
                    OutputQueryList.Add(query);
               }

               return OutputQueryList;
          }

          /// <summary>
          /// Makes one Bulk context per batch with no BaseTableName, and generates no temporary
          /// name, so TableSequence is not advanced for this action type.
          /// </summary>
          public List<BulkOperationContext> BuildDeleteFromQueryActions(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Bulk, Operation = this.Operation, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item });
               }

               return queryList;
          }

          /// <summary>
          /// Returns true, which selects the plain Bulk path, when working tables are disabled,
          /// when Smart resolution meets a known small count, or when Resolution is WorkingTable.
          /// </summary>
          public bool ShouldUseWorkingTableForDelete()
          {
               if (!this.WorkingTableEnabled)
               {
                    return true;
               }

               // A count of -1 means the row count is unknown, so this shortcut is skipped. For
               // example, Smart with 10 rows and TemporaryTableMinRecord 20 returns true, while 50
               // rows falls through.
               if (this.Operation.Resolution == ResolutionType.Smart && this.Operation.Config.DataSource.Count != -1 && this.Operation.Config.DataSource.Count < this.Operation.TemporaryTableMinRecord)
               {
                    return true;
               }

               // With Smart resolution and a large or unknown count this is false, which sends the
               // operation down the temporary table path.
               return this.Operation.Resolution == ResolutionType.WorkingTable;
          }

          /// <summary>
          /// The same decision shape is repeated for insert, merge and update through their own
          /// ShouldUseWorkingTableFor methods.
          /// </summary>
          public List<BulkOperationContext> BuildDeleteActions(List<EntityBatch> InputData)
          {
               if (this.ShouldUseWorkingTableForDelete())
               {
                    return this.BuildDeleteWithTempName(InputData);
               }
               return this.BuildDeleteViaTempTable(InputData);
          }

          /// <summary>
          /// Still generates a name per batch and stores it as BaseTableName on the single Bulk
          /// context, so each batch advances TableSequence in Sequence naming.
          /// </summary>
          public List<BulkOperationContext> BuildDeleteWithTempName(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    // With Operation.TemporaryTableName set, every batch gets that same name, plus
                    // the schema prefix if one is configured.
                    string temporaryTableName = this.GenerateTemporaryTableName(this.Operation);

                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Bulk, Operation = this.Operation, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item, BaseTableName = temporaryTableName });
               }

               return queryList;
          }

          /// <summary>
          /// For each batch, adds the contexts in this order: Output only when no
          /// TemporaryTableName was supplied, then Query and BulkRows for the batch, then Custom
          /// unless TemporaryTablePersist is set. For example, two batches with defaults give eight
          /// contexts, using two different generated names.
          /// </summary>
          public List<BulkOperationContext> BuildDeleteViaTempTable(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    string temporaryTableName = this.GenerateTemporaryTableName(this.Operation);

                    // A user-supplied TemporaryTableName suppresses the Output context, leaving
                    // only the contexts that use the table.
                    if (string.IsNullOrWhiteSpace(this.Operation.TemporaryTableName))
                    {
                         queryList.Add(new BulkOperationContext { Kind = ActionKind.Output, Operation = this.Operation, BaseTableName = temporaryTableName });
                    }
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Query, Operation = this.Operation, BaseTableName = temporaryTableName, ColumnIndex = item });
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.BulkRows, Operation = this.Operation, BaseTableName = temporaryTableName, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item });
                    // TemporaryTablePersist removes the final Custom context, so the batch's
                    // sequence ends with BulkRows.
                    if (!this.Operation.TemporaryTablePersist)
                    {
                         queryList.Add(new BulkOperationContext { Kind = ActionKind.Custom, Operation = this.Operation, BaseTableName = temporaryTableName });
                    }
               }

               return queryList;
          }

          /// <summary>
          /// Decides whether an insert may run as Inline actions. An explicit BulkCopyOptions
          /// without the doc flag forces yes. Otherwise it needs Smart resolution, a row count that
          /// is unknown or at least the threshold, an empty OutputColumns, no audit, no identity column, no
          /// retries, and Table not disabled.
          /// </summary>
          public bool CanUseSingleStatement()
          {
               // This gate comes first, so a disabled Inline mode overrides every other setting
               // below.
               if (!this.InlineEnabled)
               {
                    return false;
               }

               // An explicit BulkCopyOptions on an operation not started from a DbContext returns
               // true before Resolution, row count, audit or retry settings are looked at.
               if (!this.Operation.IsFromDbContext && this.Operation.BulkCopyOptions.HasValue)
               {
                    return true;
               }

               // && binds tighter than ||: this is non-Smart, or a known small count, or a
               // non-empty OutputColumns.
               if (this.Operation.Resolution != ResolutionType.Smart || this.Operation.Config.DataSource.Count != -1 && this.Operation.Config.DataSource.Count < this.Operation.TemporaryTableMinRecord || this.Operation.Config.OutputColumns.Count != 0)
               {
                    return false;
               }

               // Audit collection, InsertIfNotExists and retries each rule out Inline.
               if (this.Operation.CollectAudit || this.Operation._insertIfNotExists || this.Operation.RetryCount != 0)
               {
                    return false;
               }

               // Reached only after every earlier exclusion has passed, so the table's disabled
               // flag is the last condition.
               return !this.Operation.Config.Table.IsDisabled;
          }

          /// <summary>
          /// Same rule as ShouldUseWorkingTableForDelete, applied only after CanUseSingleStatement
          /// has declined.
          /// </summary>
          public bool ShouldUseWorkingTableForInsert()
          {
               if (!this.WorkingTableEnabled)
               {
                    return true;
               }

               if (this.Operation.Resolution == ResolutionType.Smart && this.Operation.Config.DataSource.Count != -1 && this.Operation.Config.DataSource.Count < this.Operation.TemporaryTableMinRecord)
               {
                    return true;
               }

               return this.Operation.Resolution == ResolutionType.WorkingTable;
          }

          /// <summary>
          /// Inline is checked before the working table rule, so when CanUseSingleStatement is true
          /// the Resolution and TemporaryTableMinRecord checks in ShouldUseWorkingTableForInsert
          /// never run.
          /// </summary>
          public List<BulkOperationContext> BuildInsertActions(List<EntityBatch> InputData)
          {
               if (this.CanUseSingleStatement())
               {
                    return this.BuildInsertRows(InputData);
               }

               if (this.ShouldUseWorkingTableForInsert())
               {
                    return this.BuildInsertWithTempName(InputData);
               }
               return this.BuildInsertViaTempTable(InputData);
          }

          /// <summary>
          /// Makes one Command context per batch, with no table name, and generates no temporary
          /// name.
          /// </summary>
          public List<BulkOperationContext> BuildInsertRows(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Command, Operation = this.Operation, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item });
               }

               return queryList;
          }

          /// <summary>
          /// Makes the same single Bulk context per batch as the delete, merge and update versions,
          /// differing only in which action type reaches it.
          /// </summary>
          public List<BulkOperationContext> BuildInsertWithTempName(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    string temporaryTableName = this.GenerateTemporaryTableName(this.Operation);

                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Bulk, Operation = this.Operation, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item, BaseTableName = temporaryTableName });
               }

               return queryList;
          }

          /// <summary>
          /// Builds the same per-batch Output, Query, BulkRows and Custom sequence as the delete
          /// path, with the same name and persistence rules.
          /// </summary>
          public List<BulkOperationContext> BuildInsertViaTempTable(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    string temporaryTableName = this.GenerateTemporaryTableName(this.Operation);

                    if (string.IsNullOrWhiteSpace(this.Operation.TemporaryTableName))
                    {
                         queryList.Add(new BulkOperationContext { Kind = ActionKind.Output, Operation = this.Operation, BaseTableName = temporaryTableName });
                    }
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Query, Operation = this.Operation, BaseTableName = temporaryTableName, ColumnIndex = item });
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.BulkRows, Operation = this.Operation, BaseTableName = temporaryTableName, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item });
                    if (!this.Operation.TemporaryTablePersist)
                    {
                         queryList.Add(new BulkOperationContext { Kind = ActionKind.Custom, Operation = this.Operation, BaseTableName = temporaryTableName });
                    }
               }

               return queryList;
          }

          /// <summary>
          /// Same three-way rule as the other ShouldUseWorkingTableFor methods, for Merge.
          /// </summary>
          public bool ShouldUseWorkingTableForMerge()
          {
               if (!this.WorkingTableEnabled)
               {
                    return true;
               }

               if (this.Operation.Resolution == ResolutionType.Smart && this.Operation.Config.DataSource.Count != -1 && this.Operation.Config.DataSource.Count < this.Operation.TemporaryTableMinRecord)
               {
                    return true;
               }

               return this.Operation.Resolution == ResolutionType.WorkingTable;
          }

          /// <summary>
          /// Merge has no Inline option; it goes straight to the working table decision.
          /// </summary>
          public List<BulkOperationContext> BuildMergeActions(List<EntityBatch> InputData)
          {
               if (this.ShouldUseWorkingTableForMerge())
               {
                    return this.BuildMergeWithTempName(InputData);
               }
               return this.BuildMergeViaTempTable(InputData);
          }

          public List<BulkOperationContext> BuildMergeWithTempName(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    string temporaryTableName = this.GenerateTemporaryTableName(this.Operation);

                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Bulk, Operation = this.Operation, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item, BaseTableName = temporaryTableName });
               }

               return queryList;
          }

          public List<BulkOperationContext> BuildMergeViaTempTable(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    string temporaryTableName = this.GenerateTemporaryTableName(this.Operation);

                    if (string.IsNullOrWhiteSpace(this.Operation.TemporaryTableName))
                    {
                         queryList.Add(new BulkOperationContext { Kind = ActionKind.Output, Operation = this.Operation, BaseTableName = temporaryTableName });
                    }
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Query, Operation = this.Operation, BaseTableName = temporaryTableName, ColumnIndex = item });
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.BulkRows, Operation = this.Operation, BaseTableName = temporaryTableName, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item });
                    if (!this.Operation.TemporaryTablePersist)
                    {
                         queryList.Add(new BulkOperationContext { Kind = ActionKind.Custom, Operation = this.Operation, BaseTableName = temporaryTableName });
                    }
               }

               return queryList;
          }

          /// <summary>
          /// Parallel splitting needs the feature enabled and _useParallel set, a row
          /// count above ParallelMinRecord when that is non-zero, and never applies to Synchronize.
          /// </summary>
          public bool CanRunInParallel()
          {
               // Both the planner switch and the operation flag are required; either one false
               // prevents splitting.
               if (!this.ParallelEnabled || !this.Operation._useParallel)
               {
                    return false;
               }

               // The comparison is inclusive, so with ParallelMinRecord 5000 exactly 5000 rows
               // stay in one group and 5001 may split. A zero ParallelMinRecord skips this check.
               if (this.Operation.ParallelMinRecord != 0 && this.Operation.Config.DataSource.Count <= this.Operation.ParallelMinRecord)
               {
                    return false;
               }

               // The left side is a ceiling division giving the number of statements. For example,
               // 2500 rows at 1000 each gives (2500 + 999) / 1000 = 3. It is compared with
               // _parallelMinBatch although the guard checks ParallelBatchByTask. A zero BatchSize would
               // throw here.
               if (this.Operation.ParallelBatchByTask != 0 && (this.Operation.Config.DataSource.Count + this.Operation.Config.BatchSize - 1) / this.Operation.Config.BatchSize <= this.Operation._parallelMinBatch)
               {
                    return false;
               }

               // Synchronize is checked last, so it is never split even when every count threshold
               // passes.
               return !(this.Operation.ActionType == BulkOperationActionType.Synchronize);
          }

          /// <summary>
          /// Returns InputData itself, not a copy, when parallel splitting is not allowed.
          /// </summary>
          public List<List<EntityBatch>> SplitIntoParallelBatches(List<List<EntityBatch>> InputData)
          {
               if (this.CanRunInParallel())
               {
                    return this.SplitByBatchSize(InputData);
               }

               return InputData;
          }

          /// <summary>
          /// Splits oversized entity batches into chunks of at most BatchSize * dpl rows, putting each
          /// chunk in its own group; batches within the limit are kept whole as one group.
          /// </summary>
          public List<List<EntityBatch>> SplitByBatchSize(List<List<EntityBatch>> InputData)
          {
               // Unlike SplitIntoLimitedBatches, each chunk becomes its own group, so the
               // boundaries between input groups are not kept.
               var secondPartListInList = new List<List<EntityBatch>>();

               // Stays at BatchSize when the checked product overflows. For example, BatchSize
               // 1000 and ParallelBatchByTask 4 give 4000, so a 10000-row batch is split and a
               // 3000-row batch is kept whole.
               int bestLineCount = this.Operation.Config.BatchSize;

               try
               {
                    bestLineCount = checked(this.Operation.Config.BatchSize * this.Operation.ParallelBatchByTask);
               }
               catch (Exception)
               {

               }

               foreach (var listItemList in InputData)
               {
                    foreach (var itemList in listItemList)
                    {
                         // Only batches strictly larger than the limit are split; a batch of
                         // exactly bestLineCount rows stays whole.
                         if (itemList.Count > bestLineCount)
                         {
                              //-------------------------
                              // split into multiple queries

                              while (itemList.Position < itemList.Count - 1)
                              {
                                   // The loop ends only through Position, which nothing here
                                   // changes except Take, so each Take call must move Position
                                   // forward for the loop to end.
                                   secondPartListInList.Add(new List<EntityBatch> { itemList.Take(bestLineCount) });
                              }
                         }
                         else
                         {
                              secondPartListInList.Add(new List<EntityBatch> { itemList });
                         }
                    }
               }
               return secondPartListInList;
          }

          /// <summary>
          /// Synchronize never takes the Inline or ShouldUseWorkingTable path. Only the provider
          /// decides between a single Bulk context and the temporary table sequence.
          /// </summary>
          public List<BulkOperationContext> BuildSynchronizeActions(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    string temporaryTableName = this.GenerateTemporaryTableName(this.Operation);

                    // A temporary name is generated before the switch, so MySql batches also
                    // advance TableSequence and carry the name as BaseTableName.
                    switch (this.Operation.Provider)
                    {
                         case ProviderType.MySql:
                         case ProviderType.MySqlDevArt:
                              queryList.Add(new BulkOperationContext { Kind = ActionKind.Bulk, Operation = this.Operation, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item, BaseTableName = temporaryTableName });
                              break;
                         default:
                              // For other providers, the sequence is the same as in the
                              // ViaTempTable builders, including the Output and Custom conditions.
                              if (string.IsNullOrWhiteSpace(this.Operation.TemporaryTableName))
                              {
                                   queryList.Add(new BulkOperationContext { Kind = ActionKind.Output, Operation = this.Operation, BaseTableName = temporaryTableName });
                              }
                              queryList.Add(new BulkOperationContext { Kind = ActionKind.Query, Operation = this.Operation, BaseTableName = temporaryTableName, ColumnIndex = item });
                              queryList.Add(new BulkOperationContext { Kind = ActionKind.BulkRows, Operation = this.Operation, BaseTableName = temporaryTableName, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item });

                              if (!this.Operation.TemporaryTablePersist)
                              {
                                   queryList.Add(new BulkOperationContext { Kind = ActionKind.Custom, Operation = this.Operation, BaseTableName = temporaryTableName });
                              }
                              break;
                    }
               }

               return queryList;
          }

          /// <summary>
          /// Used by Execute to decide on Grouped wrapping and by SplitIntoBatches; Synchronize is
          /// excluded as it is in CanRunInParallel.
          /// </summary>
          public bool HasMultipleBatches()
          {
               return this.Operation._temporaryTableBatchByTable > 1 && !(this.Operation.ActionType == BulkOperationActionType.Synchronize);
          }

          /// <summary>
          /// When HasMultipleBatches is false, returns InputData itself.
          /// </summary>
          public List<List<EntityBatch>> SplitIntoBatches(List<List<EntityBatch>> InputData)
          {
               if (this.HasMultipleBatches())
               {
                    return this.SplitIntoLimitedBatches(InputData);
               }

               return InputData;
          }

          /// <summary>
          /// Builds the table name for one batch. A supplied TemporaryTableName wins; otherwise
          /// TemporaryTableNaming picks a pattern. If no case matches, the name stays empty and may
          /// receive only the schema prefix.
          /// </summary>
          public string GenerateTemporaryTableName(BulkOperation bulkOperation)
          {
               string temporaryTableName = "";
               // Checks IsNullOrEmpty, so a whitespace-only TemporaryTableName is returned as
               // given.
               if (string.IsNullOrEmpty(bulkOperation.TemporaryTableName))
               {
                    switch (this.TemporaryTableNaming)
                    {
                         case TemporaryTableNameGenerationType.Guid:
                              // Guid.ToString() gives the hyphenated 36-character form, and the
                              // hyphens become underscores.
                              temporaryTableName = "QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");
                              break;
                         case TemporaryTableNameGenerationType.HashGuid:
                              // Same as the Guid case but with a leading '#'.
                              temporaryTableName = "#QuaroRix_" + Guid.NewGuid().ToString().Replace("-", "_");
                              break;
                         case TemporaryTableNameGenerationType.Sequence:
                              Random random = new Random();
                              // For positive values the longest result is 9 + 10 + 1 + 10 = 30
                              // characters, so the cut below only shortens names whose counter has
                              // wrapped to a negative number.
                              temporaryTableName = "QUARORIX_" + Interlocked.Increment(ref TableSequence) + "_" + random.Next(0, int.MaxValue);
                              // Truncated to 30 characters, so a long sequence and random suffix
                              // may be cut short. For example, QUARORIX_123456_2147483646 is 26
                              // characters and is kept whole.
                              temporaryTableName = temporaryTableName.Substring(0, Math.Min(temporaryTableName.Length, 30));
                              break;
                    }
               }
               else
               {
                    temporaryTableName = bulkOperation.TemporaryTableName;
               }
               // The schema name is added with a dot after any truncation, so the result can be
               // longer than 30 characters.
               temporaryTableName = string.IsNullOrEmpty(this.Operation.TemporaryTableSchemaName) ? temporaryTableName : this.Operation.TemporaryTableSchemaName + "." + temporaryTableName;
               return temporaryTableName;
          }

          /// <summary>
          /// Keeps one output group per input group and appends the chunks inside it, so the group
          /// count, and therefore any Parallel split, is preserved.
          /// </summary>
          public List<List<EntityBatch>> SplitIntoLimitedBatches(List<List<EntityBatch>> InputData)
          {
               var secondPartListInList = new List<List<EntityBatch>>();

               // This limit applies only when BatchSize * _temporaryTableBatchByTable overflows.
               int bestLineCount = 1000000;
               try
               {
                    // For example, BatchSize 500 and _temporaryTableBatchByTable 4 give 2000, so a
                    // 4500-row batch is cut into chunks of up to 2000.
                    bestLineCount = checked(this.Operation.Config.BatchSize * this.Operation._temporaryTableBatchByTable);
               }
               catch (Exception)
               {

               }

               foreach (var listItemList in InputData)
               {
                    // The group is added before it is filled, so an empty input group still
                    // produces an empty output group.
                    var x = new List<EntityBatch>();
                    secondPartListInList.Add(x);

                    foreach (var itemList in listItemList)
                    {
                         if (itemList.Count > bestLineCount)
                         {
                              //-------------------------
                              // split into multiple queries

                              while (itemList.Position < itemList.Count - 1)
                              {
                                   // As in SplitByBatchSize, the loop depends on Take moving
                                   // itemList.Position forward.
                                   x.Add(itemList.Take(bestLineCount));
                              }

                         }
                         else
                         {
                              x.Add(itemList);
                         }
                    }

               }
               return secondPartListInList;
          }

          /// <summary>
          /// Like BuildDeleteFromQueryActions, this makes one Bulk context per batch with no table
          /// name.
          /// </summary>
          public List<BulkOperationContext> BuildUpdateFromQueryActions(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Bulk, Operation = this.Operation, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item });
               }

               return queryList;
          }

          /// <summary>
          /// Same three-way rule as the delete, insert and merge versions, for Update.
          /// </summary>
          public bool ShouldUseWorkingTableForUpdate()
          {
               if (!this.WorkingTableEnabled)
               {
                    return true;
               }

               if (this.Operation.Resolution == ResolutionType.Smart && this.Operation.Config.DataSource.Count != -1 && this.Operation.Config.DataSource.Count < this.Operation.TemporaryTableMinRecord)
               {
                    return true;
               }

               return this.Operation.Resolution == ResolutionType.WorkingTable;
          }

          /// <summary>
          /// Update has no Inline option; only the working table rule chooses the builder.
          /// </summary>
          public List<BulkOperationContext> BuildUpdateActions(List<EntityBatch> InputData)
          {
               if (this.ShouldUseWorkingTableForUpdate())
               {
                    return this.BuildUpdateWithTempName(InputData);
               }
               return this.BuildUpdateViaTempTable(InputData);
          }

          /// <summary>
          /// Makes one Bulk context per batch and carries the generated name as BaseTableName.
          /// </summary>
          public List<BulkOperationContext> BuildUpdateWithTempName(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    string temporaryTableName = this.GenerateTemporaryTableName(this.Operation);

                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Bulk, Operation = this.Operation, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item, BaseTableName = temporaryTableName });
               }

               return queryList;
          }

          /// <summary>
          /// Builds the same per-batch Output, Query, BulkRows and Custom sequence as the other
          /// ViaTempTable builders.
          /// </summary>
          public List<BulkOperationContext> BuildUpdateViaTempTable(List<EntityBatch> InputData)
          {
               List<BulkOperationContext> queryList = new List<BulkOperationContext>();

               foreach (var item in InputData)
               {
                    string temporaryTableName = this.GenerateTemporaryTableName(this.Operation);

                    if (string.IsNullOrWhiteSpace(this.Operation.TemporaryTableName))
                    {
                         queryList.Add(new BulkOperationContext { Kind = ActionKind.Output, Operation = this.Operation, BaseTableName = temporaryTableName });
                    }
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.Query, Operation = this.Operation, BaseTableName = temporaryTableName, ColumnIndex = item });
                    queryList.Add(new BulkOperationContext { Kind = ActionKind.BulkRows, Operation = this.Operation, BaseTableName = temporaryTableName, BatchSize = this.Operation.Config.BatchSize, ColumnIndex = item });
                    if (!this.Operation.TemporaryTablePersist)
                    {
                         queryList.Add(new BulkOperationContext { Kind = ActionKind.Custom, Operation = this.Operation, BaseTableName = temporaryTableName });
                    }
               }

               return queryList;
          }
     }
}
