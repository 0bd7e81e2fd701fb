/*
 * Writes the database side of tracked Entity Framework state entries in bulk, one kind of change
 * per static method: association inserts and merges, entity inserts, updates, deletes and
 * association syncs. Each method returns at once on an empty list. Otherwise it groups the given
 * entries by entity set name and walks a list of sets taken from the cached model's BulkSaveOrder,
 * so the order of writes comes from that model and not from the input list. Entries whose set is
 * not in that list are ignored. Association sets are turned into a DataTable through
 * EntityDataTableBuilder and written through a BulkOperation, while entity sets go through the
 * context's BulkInsert, BulkUpdate and BulkDelete. Several methods also remove the written entries
 * from the caller's shared list and call AcceptChanges on them unless skipAcceptChanges is set.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using Z.BulkOperations;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Infrastructure;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// Holds no state of its own; each method works only on the context, the caller's entry lists and
/// the cached model.
/// </summary>
internal class BulkChangeWriter {
    /// <summary>
    /// Inserts or merges relationship rows for each association set in InsertAssociationSets that
    /// has entries and is flagged IsInsertRequired; a set without that flag is skipped, and its
    /// entries are neither written nor accepted.
    /// </summary>
    internal static void MergeAssociationRows(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges) {
        if (entries.Count > 0) {
            var associationSets = DbContextDataExtensions.GetCachedModel(context).BulkSaveOrder.InsertAssociationSets;
            // GroupBy makes the names unique, so ToDictionary cannot hit a duplicate key; a set is
            // then found by the name its entries report.
            var entriesBySet = entries.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key, x => x);

            foreach (var associationSet in associationSets) {
                if (entriesBySet.ContainsKey(associationSet.Name)) {
                    // The group is copied into a List because it is read twice, once to build the
                    // table rows and once to accept the entries.
                    var setEntries = EntityBufferHelper.ToList<ObjectStateEntry>(entriesBySet[associationSet.Name], 0);

                    if (associationSet.IsInsertRequired) {
                        var table = new DataTable();
                        EntityDataTableBuilder.AddAssociationColumns(table, associationSet);
                        EntityDataTableBuilder.AddAssociationRows(table, associationSet, setEntries);

                        // The caller's callback runs before the settings below, so
                        // DestinationTableName, DataSource, IsAssociationTable and AllowFallback
                        // overwrite any values it gives those properties, while its other settings
                        // stay.
                        using (var bulkOperation = new BulkOperation()) {
                            // OnCustom Operation action
                            if (bulkOperationAction != null)
                                bulkOperationAction(bulkOperation);

                            // Column Mapping
                            foreach (var accessor in associationSet.Ends[0].AssociationEndMapping.ScalarAccessors) bulkOperation.ColumnMappings.Add(accessor.AccessorPath, accessor.ColumnName);
                            // Both ends add their scalar accessors, so each DataTable column named
                            // by an accessor path is matched to a store column of the relationship
                            // table.
                            foreach (var accessor in associationSet.Ends[1].AssociationEndMapping.ScalarAccessors) bulkOperation.ColumnMappings.Add(accessor.AccessorPath, accessor.ColumnName);

                            // Table format
                            bulkOperation.DestinationTableName = associationSet.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context);

                            bulkOperation.DataSource = table;
                            bulkOperation.IsAssociationTable = true;
                            bulkOperation.AllowFallback = true;

                            // BulkInsert
                            if (bulkOperation.IsTempTableRequired) {
                                // A merge is used when the operation reports that it needs a temp
                                // table; the plain insert runs only when no temp table is reported
                                // as created.
                                bulkOperation.BulkMerge();
                            } else if (!bulkOperation.IsTempTableCreated) {
                                bulkOperation.BulkInsert();
                            }
                        }

                        // This runs after the using block has disposed the operation, so entries
                        // are marked Unchanged only once the write returned; an exception leaves
                        // them Added.
                        if (!skipAcceptChanges) {
                            setEntries.ForEach(x => x.AcceptChanges());
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Inserts Added entities set by set in InsertEntitySets order. A set with self-referencing
    /// relationships is inserted in waves, so that principals reach the database before their
    /// dependents. Every other set is inserted in one call, and the entities that call reports are
    /// added to the caller's insertedEntries.
    /// </summary>
    internal static void InsertAddedEntities(DbContext context, List<ObjectStateEntry> entries, List<ObjectStateEntry> insertedEntries, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges) {
        if (entries.Count > 0) {
            var entitySets = DbContextDataExtensions.GetCachedModel(context).BulkSaveOrder.InsertEntitySets;
            var entriesBySet = entries.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key, x => x);

            foreach (var entitySet in entitySets) {
                if (entriesBySet.ContainsKey(entitySet.Name)) {
                    var setEntries = EntityBufferHelper.ToList<ObjectStateEntry>(entriesBySet[entitySet.Name], 0);

                    if (entitySet.SelfReferencingRelationships != null && entitySet.SelfReferencingRelationships.Count > 0) {
                        var remainingEntries = setEntries;
                        // Starting at true makes the loop run at least once; each pass sets it
                        // back to false and only a pass that inserts something sets it again.
                        var hasInserted = true;
                        // Tracks the entity objects already sent to the database, so a principal
                        // inserted in an earlier pass no longer blocks its dependents even when
                        // skipAcceptChanges keeps its entry Added.
                        var insertedEntities = new HashSet<object>();

                        while (hasInserted) {
                            hasInserted = false;

                            var insertableEntries = new List<ObjectStateEntry>();

                            foreach (var entry in remainingEntries) {
                                // Becomes true when any self-referencing relationship of this
                                // entry points to a principal that is still waiting to be
                                // inserted.
                                var hasAddedRelated = false;

                                foreach (var relationship in entitySet.SelfReferencingRelationships) {
                                    var firstEnd = relationship.Ends[0];
                                    var secondEnd = relationship.Ends[1];
                                    // The end with multiplicity "0..1" is taken as the principal;
                                    // if the first end does not have it, the second end is used
                                    // whatever its multiplicity. For Employee.Manager with ends
                                    // "*" and "0..1", the "0..1" end is the principal role.
                                    var principalEnd = firstEnd.Multiplicity == "0..1" ? firstEnd : secondEnd;

                                    try {
                                        // Enumerates the principals this entry points to through
                                        // that role; one that is Added and not in insertedEntities
                                        // means the entry must wait for a later pass.
                                        foreach (var related in entry.RelationshipManager.GetRelatedEnd(relationship.Name, principalEnd.Role)) {
                                            if (DbContextDataExtensions.GetObjectContext(context).ObjectStateManager.GetObjectStateEntry(related).State == EntityState.Added && !insertedEntities.Contains(related)) {
                                                hasAddedRelated = true;
                                            }
                                        }
                                    } catch (Exception) {
                                        // An exception from any lookup ends the check of this
                                        // relationship only; hasAddedRelated keeps the value it
                                        // had, so a relationship that cannot be read does not
                                        // block the entry by itself.
                                        continue;
                                    }
                                }

                                if (!hasAddedRelated) {
                                    insertableEntries.Add(entry);
                                }
                            }

                            if (insertableEntries.Count > 0) {
                                // Each pass issues one bulk insert holding every entry that is
                                // free in that pass.
                                context.BulkInsert<object>(insertableEntries.Select(x => x.Entity), bulkOperationAction);

                                foreach (var insertedEntry in insertableEntries) {
                                    insertedEntities.Add(insertedEntry.Entity);
                                    if (!skipAcceptChanges) {
                                        insertedEntry.AcceptChanges();
                                    }
                                }

                                // Entries already inserted are left out, so only the ones still
                                // Added and not yet inserted stay for the next pass. This is also
                                // what lets principals inserted in this wave unblock their
                                // dependents.
                                remainingEntries = EntityBufferHelper.ToList<ObjectStateEntry>(remainingEntries.Where(x => x.State == EntityState.Added && !insertedEntities.Contains(x.Entity)), 0);
                                // Forces another pass so the remaining entries are checked again.
                                // For Added employees A with no manager, B managed by A and C
                                // managed by B, the passes insert A, then B, then C, and the
                                // fourth pass finds nothing left and stops the loop.
                                hasInserted = true;
                            }
                        }

                        // Entries left over each still wait on another Added entity that was never
                        // inserted. For example, two new employees that name each other as manager
                        // are never freed and end here, while the waves already written stay in
                        // the database.
                        if (remainingEntries.Count > 0) {
                            throw new Exception("A general error occured!");
                        }
                    } else {
                        // Filled by BulkInsertCore with the entities that the insert reports as
                        // already existing.
                        var cyclingEntities = new List<object>();
                        // Entities that the insert reports as already existing are collected into
                        // cyclingEntities rather than raising an error.
                        DbContextExtensions.BulkInsertCore<object>(context, setEntries.Select(x => x.Entity), bulkOperationAction, cyclingEntities);

                        if (cyclingEntities.Count > 0) {
                            // Keyed by the entity object itself so that matching entries can be
                            // found; each entity must appear only once in the list.
                            var keyIndex = cyclingEntities.ToDictionary(x => x);
                            // Only entries whose entity BulkInsertCore reported are appended to
                            // the caller's insertedEntries, which is the only list this method
                            // adds to.
                            insertedEntries.AddRange(setEntries.Where(x => keyIndex.ContainsKey(x.Entity)));
                        }

                        // Every entry of the set is accepted, including those reported in
                        // cyclingEntities.
                        foreach (var entry in setEntries) {
                            if (!skipAcceptChanges) {
                                entry.AcceptChanges();
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Marks entities as Modified without writing anything itself. For each entry of a
    /// RestoreKeyAssociationSets set flagged IsKeyRestoreRequired, it takes the key of each end
    /// from the entry's current values and changes the state of the entity entry that key points
    /// to.
    /// </summary>
    internal static void RestoreAssociationKeys(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> bulkOperationAction) {
        if (entries.Count > 0) {
            var associationSets = DbContextDataExtensions.GetCachedModel(context).BulkSaveOrder.RestoreKeyAssociationSets;
            var entriesBySet = entries.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key, x => x);

            foreach (var associationSet in associationSets) {
                if (entriesBySet.ContainsKey(associationSet.Name)) {
                    var setEntries = EntityBufferHelper.ToList<ObjectStateEntry>(entriesBySet[associationSet.Name], 0);

                    if (associationSet.IsKeyRestoreRequired) {
                        foreach (var entry in setEntries) {
                            // Ordinals 0 and 1 of the relationship entry hold the two end keys;
                            // they are read as dynamic and used through their EntityContainerName,
                            // EntitySetName and EntityKeyValues members.
                            dynamic firstKey = entry.CurrentValues.GetValue(0);
                            dynamic secondKey = entry.CurrentValues.GetValue(1);

                            var firstContainerName = firstKey.EntityContainerName;
                            var firstSetName = firstKey.EntitySetName;
                            EntityKeyMember[] firstKeyValues = firstKey.EntityKeyValues;

                            // An end whose key has no values is skipped, so its entity's state
                            // stays as it is.
                            if (firstKeyValues != null) {
                                // The key is rebuilt from the qualified set name "Container.Set".
                                // For example, container ShopContext and set Orders give
                                // "ShopContext.Orders".
                                EntityKey firstEntityKey = new EntityKey(firstContainerName + "." + firstSetName, firstKeyValues);

                                entry.ObjectStateManager.GetObjectStateEntry(firstEntityKey).ChangeState(EntityState.Modified);
                            }

                            var secondContainerName = secondKey.EntityContainerName;
                            var secondSetName = secondKey.EntitySetName;
                            EntityKeyMember[] secondKeyValues = secondKey.EntityKeyValues;

                            if (secondKeyValues != null) {
                                EntityKey secondEntityKey = new EntityKey(secondContainerName + "." + secondSetName, secondKeyValues);

                                entry.ObjectStateManager.GetObjectStateEntry(secondEntityKey).ChangeState(EntityState.Modified);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Issues one BulkUpdate for each set in UpdateEntitySets that has entries; entries are neither
    /// accepted nor removed from the caller's list.
    /// </summary>
    internal static void BulkUpdateEntities(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> bulkOperationAction) {
        if (entries.Count > 0) {
            var entitySets = DbContextDataExtensions.GetCachedModel(context).BulkSaveOrder.UpdateEntitySets;
            var entriesBySet = entries.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key, x => x);

            foreach (var entitySet in entitySets) {
                if (entriesBySet.ContainsKey(entitySet.Name)) {
                    var setEntries = EntityBufferHelper.ToList<ObjectStateEntry>(entriesBySet[entitySet.Name], 0);

                    context.BulkUpdate<object>(setEntries.Select(x => x.Entity), bulkOperationAction);
                }
            }
        }
    }

    /// <summary>
    /// Deletes relationship rows only for association sets backed by a junction table; entries of
    /// other association sets stay in the caller's list untouched.
    /// </summary>
    internal static void BulkDeleteAssociations(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges) {
        if (entries.Count > 0) {
            var associationSets = DbContextDataExtensions.GetCachedModel(context).BulkSaveOrder.DeleteAssociationSets;
            var entriesBySet = entries.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key, x => x);

            foreach (var associationSet in associationSets) {
                if (entriesBySet.ContainsKey(associationSet.Name)) {
                    var setEntries = EntityBufferHelper.ToList<ObjectStateEntry>(entriesBySet[associationSet.Name], 0);

                    if (associationSet.IsJunctionTable) {
                        DataTable table = new DataTable();
                        EntityDataTableBuilder.AddAssociationColumns(table, associationSet);
                        EntityDataTableBuilder.AddAssociationRows(table, associationSet, setEntries);

                        using (var bulkOperation = new BulkOperation()) {
                            // OnCustom Operation action
                            if (bulkOperationAction != null)
                                bulkOperationAction(bulkOperation);

                            // Column Mapping
                            foreach (var accessor in associationSet.Ends[0].AssociationEndMapping.ScalarAccessors) bulkOperation.ColumnMappings.Add(accessor.AccessorPath, accessor.ColumnName);
                            foreach (var accessor in associationSet.Ends[1].AssociationEndMapping.ScalarAccessors) bulkOperation.ColumnMappings.Add(accessor.AccessorPath, accessor.ColumnName);

                            // Table format
                            bulkOperation.DestinationTableName = associationSet.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context);

                            bulkOperation.DataSource = table;
                            bulkOperation.IsAssociationTable = true;
                            bulkOperation.AllowFallback = true;
                            bulkOperation.BulkDelete();
                        }

                        // Remove
                        setEntries.ForEach(x => entries.Remove(x));

                        if (!skipAcceptChanges) {
                            setEntries.ForEach(x => x.AcceptChanges());
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Deletes entities set by set in DeleteEntitySets order, removes the entries from the caller's
    /// list, and accepts them unless skipAcceptChanges is set.
    /// </summary>
    internal static void BulkDeleteEntities(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges) {
        if (entries.Count > 0) {
            var entitySets = DbContextDataExtensions.GetCachedModel(context).BulkSaveOrder.DeleteEntitySets;
            var entriesBySet = entries.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key, x => x);

            foreach (var entitySet in entitySets) {
                if (entriesBySet.ContainsKey(entitySet.Name)) {
                    var setEntries = EntityBufferHelper.ToList<ObjectStateEntry>(entriesBySet[entitySet.Name], 0);

                    context.BulkDelete<object>(setEntries.Select(x => x.Entity), bulkOperationAction);

                    // Remove
                    setEntries.ForEach(x => entries.Remove(x));

                    // AcceptChanges on an entry in the Deleted state detaches it from the
                    // ObjectStateManager.
                    setEntries.ForEach(x => {
                                           if (!skipAcceptChanges) {
                                               x.AcceptChanges();
                                           }
                                       });
                }
            }
        }
    }

    /// <summary>
    /// Brings relationship changes to the database for each set in SyncAssociationSets. A
    /// junction-table set has its rows deleted and its entries removed from the caller's list. A
    /// foreign-key set has its key columns updated, but its entries stay in the list. Either kind
    /// can also mark the entities at both ends as Modified when IsParentUpdateRequired is set.
    /// </summary>
    internal static void SyncAssociationRows(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges) {
        if (entries.Count > 0) {
            var model = DbContextDataExtensions.GetCachedModel(context);
            var associationSets = model.BulkSaveOrder.SyncAssociationSets;
            var entriesBySet = entries.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key, x => x);

            foreach (var associationSet in associationSets) {
                if (entriesBySet.ContainsKey(associationSet.Name)) {
                    var setEntries = EntityBufferHelper.ToList<ObjectStateEntry>(entriesBySet[associationSet.Name], 0);

                    if (associationSet.IsJunctionTable) {
                        DataTable table = new DataTable();
                        EntityDataTableBuilder.AddAssociationColumns(table, associationSet);
                        EntityDataTableBuilder.AddAssociationRows(table, associationSet, setEntries);

                        using (var bulkOperation = new BulkOperation()) {
                            // OnCustom Operation action
                            if (bulkOperationAction != null)
                                bulkOperationAction(bulkOperation);

                            // Column Mapping
                            foreach (var accessor in associationSet.Ends[0].AssociationEndMapping.ScalarAccessors) bulkOperation.ColumnMappings.Add(accessor.AccessorPath, accessor.ColumnName);
                            foreach (var accessor in associationSet.Ends[1].AssociationEndMapping.ScalarAccessors) bulkOperation.ColumnMappings.Add(accessor.AccessorPath, accessor.ColumnName);

                            // Table format
                            bulkOperation.DestinationTableName = associationSet.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context);

                            bulkOperation.DataSource = table;
                            bulkOperation.IsAssociationTable = true;
                            bulkOperation.AllowFallback = true;
                            bulkOperation.BulkDelete(bulkOperationAction);
                        }

                        // Remove
                        setEntries.ForEach(x => entries.Remove(x));

                        if (!skipAcceptChanges) {
                            setEntries.ForEach(x => x.AcceptChanges());
                        }
                    } else if (associationSet.IsForeignKeyUpdate) {
                        DataTable table = new DataTable();
                        EntityDataTableBuilder.AddAssociationColumns(table, associationSet);
                        EntityDataTableBuilder.AddAssociationRows(table, associationSet, setEntries);

                        using (var bulkOperation = new BulkOperation()) {
                            // OnCustom Operation action
                            if (bulkOperationAction != null)
                                bulkOperationAction(bulkOperation);

                            // Column Mapping
                            foreach (var accessor in associationSet.Ends[0].AssociationEndMapping.ScalarAccessors) bulkOperation.ColumnMappings.Add(accessor.AccessorPath, accessor.ColumnName);

                            foreach (var accessor in associationSet.Ends[1].AssociationEndMapping.ScalarAccessors) {
                                // The second end maps a column prefixed with its end name when the
                                // table has one. For an end named Customer with accessor Id, the
                                // column "Customer.Id" is used if it exists, otherwise the column
                                // "Id".
                                if (table.Columns.Contains(associationSet.Ends[1].AssociationEndMapping.Name + "." + accessor.AccessorPath)) {
                                    bulkOperation.ColumnMappings.Add(associationSet.Ends[1].AssociationEndMapping.Name + "." + accessor.AccessorPath, accessor.ColumnName);
                                } else {
                                    bulkOperation.ColumnMappings.Add(accessor.AccessorPath, accessor.ColumnName);
                                }
                            }

                            // Table format
                            bulkOperation.DestinationTableName = associationSet.AssociationSetMapping.StoreEntitySet.GetDestinationTableName(context);

                            bulkOperation.DataSource = table;
                            bulkOperation.IsAssociationTable = true;
                            bulkOperation.AllowFallback = true;
                            // Updates the foreign-key columns of the table the association maps
                            // to, from the rows built for this set.
                            bulkOperation.BulkUpdate();
                        }

                        if (!skipAcceptChanges) {
                            setEntries.ForEach(x => x.AcceptChanges());
                        }
                    }

                    // Checked after either branch, and also for sets that are neither junction nor
                    // foreign-key sets.
                    if (associationSet.IsParentUpdateRequired) {
                        foreach (var entry in setEntries) {
                            // OriginalValues is read because it holds the end keys the
                            // relationship had before the change.
                            dynamic firstKey = entry.OriginalValues.GetValue(0);
                            dynamic secondKey = entry.OriginalValues.GetValue(1);

                            // First throws if the conceptual container has no entity set with the
                            // key's set name.
                            var firstEntitySet = model.ConceptualModel.EntityContainer.EntitySets.First(x => x.Name == firstKey.EntitySetName);
                            var secondEntitySet = model.ConceptualModel.EntityContainer.EntitySets.First(x => x.Name == secondKey.EntitySetName);

                            // Matches by reference, so only a navigation property built on this
                            // exact association object is found for each end.
                            var firstNavigation = firstEntitySet.EntityType.NavigationProperties.Find(x => (object)x.Association == (object)associationSet.Association);
                            var secondNavigation = secondEntitySet.EntityType.NavigationProperties.Find(x => (object)x.Association == (object)associationSet.Association);

                            // Only an end whose navigation is a foreign key has its entity loaded
                            // by key and marked.
                            if (firstNavigation != null && firstNavigation.IsForeignKey) {
                                var firstEntity = DbContextDataExtensions.GetObjectContext(context).GetObjectByKey(firstKey);
                                DbEntityEntry firstEntry = context.Entry(firstEntity);

                                // Only an Unchanged entity is promoted to Modified; entities
                                // already Added, Deleted or Modified keep their state.
                                if (firstEntry != null && firstEntry.State == EntityState.Unchanged)
                                    firstEntry.State = EntityState.Modified;
                            }

                            if (secondNavigation != null && secondNavigation.IsForeignKey) {
                                var secondEntity = DbContextDataExtensions.GetObjectContext(context).GetObjectByKey(secondKey);
                                DbEntityEntry secondEntry = context.Entry(secondEntity);

                                if (secondEntry != null && secondEntry.State == EntityState.Unchanged)
                                    secondEntry.State = EntityState.Modified;
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Works like BulkDeleteEntities but walks RemovalEntitySets: it deletes each set's entities in
    /// one call, removes the entries from the caller's list, and then accepts them unless
    /// skipAcceptChanges is set.
    /// </summary>
    internal static void DeleteEntitySetRows(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges) {
        if (entries.Count > 0) {
            var entitySets = DbContextDataExtensions.GetCachedModel(context).BulkSaveOrder.RemovalEntitySets;
            var entriesBySet = entries.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key, x => x);

            foreach (var entitySet in entitySets) {
                if (entriesBySet.ContainsKey(entitySet.Name)) {
                    var setEntries = EntityBufferHelper.ToList<ObjectStateEntry>(entriesBySet[entitySet.Name], 0);

                    context.BulkDelete<object>(setEntries.Select(x => x.Entity), bulkOperationAction);
                    setEntries.ForEach(x => entries.Remove(x));

                    if (!skipAcceptChanges) {
                        setEntries.ForEach(x => x.AcceptChanges());
                    }
                }
            }
        }
    }

    /// <summary>
    /// Issues one BulkUpdate for each set in UpdateOnlyEntitySets that has entries, then accepts
    /// those entries unless skipAcceptChanges is set; unlike the delete methods, it leaves them in
    /// the caller's list.
    /// </summary>
    internal static void BulkUpdateWithAccept(DbContext context, List<ObjectStateEntry> entries, Action<BulkOperation> bulkOperationAction, bool skipAcceptChanges) {
        if (entries.Count > 0) {
            var entitySets = DbContextDataExtensions.GetCachedModel(context).BulkSaveOrder.UpdateOnlyEntitySets;
            var entriesBySet = entries.GroupBy(x => x.EntitySet.Name).ToDictionary(x => x.Key, x => x);

            foreach (var entitySet in entitySets) {
                if (entriesBySet.ContainsKey(entitySet.Name)) {
                    var setEntries = EntityBufferHelper.ToList<ObjectStateEntry>(entriesBySet[entitySet.Name], 0);

                    context.BulkUpdate<object>(setEntries.Select(x => x.Entity), bulkOperationAction);

                    // The flag is checked inside the lambda for each entry, so with
                    // skipAcceptChanges set the loop runs without changing any state.
                    setEntries.ForEach(x => {
                                           if (!skipAcceptChanges) {
                                               x.AcceptChanges();
                                           }
                                       });
                }
            }
        }
    }
}
