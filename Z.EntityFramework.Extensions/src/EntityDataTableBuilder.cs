/*
 * Builds DataTable columns and rows from Entity Framework mapping metadata, so that entities and
 * relationship entries can be handled as tabular data. Columns come first, from AddScalarColumns
 * for an entity type or AddAssociationColumns for an association set. FillRows or
 * AddAssociationRows then write cells by name, so those names must match the columns already
 * added. FillRows reads each scalar accessor from the entity, or the related end's key through the
 * context's ObjectStateManager. AddAssociationRows turns each relationship entry's end keys into
 * key cells and writes null for ends picked by state and multiplicity.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Core.Objects.DataClasses;
using System.Data.Entity.Infrastructure;
using System.Data.SqlClient;
using System.Linq;
using Z.EntityFramework.Extensions.Core;
using Z.EntityFramework.Extensions.Core.Mapping;

using System.Linq.Expressions;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// Holds only static methods and no shared state; each call works only on the DataTable, metadata
/// and entries passed in.
/// </summary>
internal class EntityDataTableBuilder
{
    /// <summary>
    /// Adds one column per scalar accessor of the mapping fragment, in mapping order. Accessors
    /// mapped to an association table get the "DRALAVEL_Association_" prefix plus the store column
    /// name, which is the name FillRows writes to. All other accessors use the accessor path. A
    /// duplicate name makes DataColumnCollection.Add throw.
    /// </summary>
    public static void AddScalarColumns(DataTable dt, SchemaEntityType entityType, bool isDRALAVEL)
    {
        foreach (var accessor in entityType.EntityTypeMapping.MappingFragment.ScalarAccessors)
        {
            if (accessor.IsMappedDirectedToAssociationTable)
            {
                dt.Columns.Add("DRALAVEL_Association_" + accessor.ColumnName, accessor.Type);
            }
            else
            {
                dt.Columns.Add(accessor.AccessorPath, accessor.Type);
            }
        }
    }

    /// <summary>
    /// End 0's accessor paths are added unchanged. An end 1 path that end 0 already took is
    /// prefixed with end 1's mapping name and a dot, the same prefix AddAssociationRows uses for
    /// the second end of a deleted self reference.
    /// </summary>
    public static void AddAssociationColumns(DataTable dt, EntityContainerAssociationSet associationSet)
    {
        foreach (var accessor in associationSet.Ends[0].AssociationEndMapping.ScalarAccessors)
        {
            dt.Columns.Add(accessor.AccessorPath, accessor.Type);
        }


        foreach (var accessor in associationSet.Ends[1].AssociationEndMapping.ScalarAccessors)
        {
            if (dt.Columns.Contains(accessor.AccessorPath))
            {
                dt.Columns.Add(associationSet.Ends[1].AssociationEndMapping.Name + "." + accessor.AccessorPath, accessor.Type);
            }
            else
            {
                dt.Columns.Add(accessor.AccessorPath, accessor.Type);
            }
        }
    }

    /// <summary>
    /// Appends one row per item, in list order. An accessor failure is rethrown unless
    /// ignoreColumnException is set; in that case the cell is left unset and the row is still
    /// added. When cyclingEntities is given, an entity is added once for each external key that
    /// still holds a default value, so it can appear more than once.
    /// </summary>
    public static void FillRows<T>(DbContext context, List<T> list, DataTable dt, SchemaEntityType entityType, List<object> cyclingEntities = null, bool ignoreColumnException = false)
    {
        // The entity itself is stored in the row only when the caller added a "dralavel_entity"
        // column, so the row can be mapped back to its object.
        bool hasEntityColumn = dt.Columns.Contains("dralavel_entity");

        foreach (T entityItem in list)
        {
            DataRow row = dt.NewRow();

            if (hasEntityColumn)
            {
                row["dralavel_entity"] = entityItem;
            }


            foreach (ScalarAccessorMapping accessor in entityType.EntityTypeMapping.MappingFragment.ScalarAccessors)
            {
                try
                {
                    if (accessor.IsMappedDirectedToAssociationTable)
                    {
                        // The value comes from the related end tracked by the ObjectStateManager,
                        // so entityItem must be attached to the context, since GetObjectStateEntry
                        // throws for an untracked object. EntityKey is read by reflection because
                        // IRelatedEnd does not declare it.
                        var relatedEnd = (IRelatedEnd)DbContextDataExtensions.GetObjectContext(context).ObjectStateManager.GetObjectStateEntry(entityItem).RelationshipManager.GetRelatedEnd(accessor.UnderlyingAssociationSetName, accessor.UnderlyingAssociationEndName);
                        var entityKey = (EntityKey)relatedEnd.GetType().GetProperty("EntityKey").GetValue(relatedEnd, null);
                        // Only the first key member is used, so a composite key on the related end
                        // contributes only its first value. A missing reference gives null.
                        object primaryKey = entityKey != null ? entityKey.EntityKeyValues[0].Value : null;

                        // A foreign key that is an external key and holds zero or Guid.Empty is
                        // treated as not yet assigned: it is written as null and the entity is
                        // added to cyclingEntities for later handling.
                        if (primaryKey != null && accessor.IsExternalKey && ((accessor.Type == typeof(int) && (int)primaryKey == 0) || (accessor.Type == typeof(long) && (long)primaryKey == 0) || (accessor.Type == typeof(Guid) && (Guid)primaryKey == Guid.Empty)))
                        {
                            row["DRALAVEL_Association_" + accessor.ColumnName] = DBNull.Value;

                            if (cyclingEntities != null)
                            {
                                cyclingEntities.Add(entityItem);
                            }
                        }
                        else
                        {
                            // Example: a related key of 42 is written as 42, and no related entity
                            // writes DBNull.
                            row["DRALAVEL_Association_" + accessor.ColumnName] = primaryKey ?? DBNull.Value;
                        }
                    }
                    else
                    {
                        // The inner handler swallows failures on external keys, which leaves value
                        // null and the cell DBNull. Failures on other accessors go on to the outer
                        // handler.
                        object value = null;

                        try
                        {

                            // An unreadable accessor that is not an external key throws only when
                            // column errors are not ignored; an unreadable external key stays
                            // null.
                            if (accessor.CanGetValue(entityItem))
                            {
                                value = accessor.GetValue(entityItem);
                            }
                            else if (!accessor.IsExternalKey && !ignoreColumnException)
                            {
                                throw new Exception("Oops! A general error has occurred. Please report the issue including the stack trace to our support team: support@vendor.example");
                            }
                        }
                        catch (Exception ex)
                        {
                            if (!accessor.IsExternalKey)
                            {
                                throw;
                            }
                        }

                        // Same default-key rule as for association columns. Example: Guid.Empty or
                        // an int 0 on an external key writes DBNull and records the entity, while
                        // a value of 7 is written as 7.
                        if ((value != null) && accessor.IsExternalKey && ((accessor.Type == typeof(int) && (int)value == 0) || (accessor.Type == typeof(long) && (long)value == 0) || (accessor.Type == typeof(Guid) && (Guid)value == Guid.Empty)))
                        {
                            row[accessor.AccessorPath] = DBNull.Value;

                            if (cyclingEntities != null)
                            {
                                cyclingEntities.Add(entityItem);
                            }
                        }
                        else
                        {
                            row[accessor.AccessorPath] = value ?? DBNull.Value;
                        }
                    }
                }
                catch (Exception)
                {
                    // This handler covers both branches, including a missing column in row[...],
                    // which throws ArgumentException. With ignoreColumnException set, the cell is
                    // skipped and the next accessor runs.
                    if (!ignoreColumnException)
                    {
                        throw;
                    }
                }
            }

            dt.Rows.Add(row);
        }
    }

    /// <summary>
    /// Each entry's values are EntityKey objects, one per end, read through dynamic. Every key
    /// member becomes a cell named by entity set, a dot and the key name: set "Orders" with key
    /// "Id" gives "Orders.Id". The first entry's state decides, for every entry, whether current
    /// values (Added) or original values are read and which null rules apply.
    /// </summary>
    public static void AddAssociationRows(DataTable dt, EntityContainerAssociationSet associationSet, List<ObjectStateEntry> entries)
    {
        // An empty list adds nothing, and returning here keeps entries[0] from throwing.
        if (entries.Count == 0) return;

        ObjectStateEntry firstEntry = entries[0];
        // Taken from the first entry only, this is the number of ends read from every entry.
        int fieldCount = firstEntry.State == EntityState.Added ? firstEntry.CurrentValues.FieldCount : firstEntry.OriginalValues.FieldCount;

        // Detect self reference table
        bool isSelfReferenceTable = false;

        // Add Row
        foreach (ObjectStateEntry objectStateEntryItem in entries)
        {
            var row = dt.NewRow();

            // Is Self Reference Table
            if (firstEntry.State != EntityState.Added)
            {
                // For an association that is 0..1 on both ends, both end entities are looked up in
                // the ObjectStateManager. If either one is deleted, the flag is set.
                // GetObjectStateEntry throws when an end entity is not tracked.
                if (associationSet.Ends[0].AssociationEnd.Multiplicity== "0..1"
                    && associationSet.Ends[1].AssociationEnd.Multiplicity == "0..1")
                {
                    var firstKey = firstEntry.State == EntityState.Added
                    ? objectStateEntryItem.CurrentValues.GetValue(0)
                    : objectStateEntryItem.OriginalValues.GetValue(0);

                    var secondKey = firstEntry.State == EntityState.Added
                        ? objectStateEntryItem.CurrentValues.GetValue(1)
                        : objectStateEntryItem.OriginalValues.GetValue(1);

                    var firstEntityKey = new EntityKey(((dynamic)secondKey).EntityContainerName + "." + ((dynamic)firstKey).EntitySetName,
                        ((dynamic)firstKey).EntityKeyValues);

                    var secondEntityKey = new EntityKey(((dynamic)secondKey).EntityContainerName + "." + ((dynamic)secondKey).EntitySetName,
                        ((dynamic)secondKey).EntityKeyValues);

                    ObjectStateEntry firstEndEntry = objectStateEntryItem.ObjectStateManager.GetObjectStateEntry(firstEntityKey);
                    ObjectStateEntry secondEndEntry = objectStateEntryItem.ObjectStateManager.GetObjectStateEntry(secondEntityKey);

                    if (firstEndEntry.State == EntityState.Deleted || secondEndEntry.State == EntityState.Deleted) isSelfReferenceTable = true;
                }
            }

            // Row Item
            for (int i = 0; i < fieldCount; i++)
            {
                var endKey = firstEntry.State == EntityState.Added
                        ? objectStateEntryItem.CurrentValues.GetValue(i)
                        : objectStateEntryItem.OriginalValues.GetValue(i);

                // keyMembers holds one EntityKeyMember per key property, so a composite key fills
                // several cells of the row.
                var entitySetName = ((dynamic)endKey).EntitySetName;
                EntityKeyMember[] keyMembers = ((dynamic)endKey).EntityKeyValues;

                foreach (EntityKeyMember keyMember in keyMembers)
                {
                    if (firstEntry.State == EntityState.Added)
                    {
                        row[entitySetName + "." + keyMember.Key] = keyMember.Value;
                    }
                    else if (firstEntry.State == EntityState.Deleted
                        && associationSet.Ends[0].EntitySetName == associationSet.Ends[1].EntitySetName)
                    {
                        // Self reference table case
                        var columnName = entitySetName + "." + keyMember.Key;

                        // In a deleted self reference, where both ends share one entity set, the
                        // first end keeps its key under the plain name. The second end's cell
                        // takes end 1's mapping-name prefix and is nulled, so "Parent.Orders.Id"
                        // becomes DBNull.
                        if (i == 1)
                        {
                            columnName = associationSet.Ends[1].AssociationEndMapping.Name + "." + columnName;
                            row[columnName] = DBNull.Value;
                        }
                        else
                        {
                            row[columnName] = keyMember.Value;
                        }
                    }
                    else if (associationSet.Ends[0].AssociationEnd.Multiplicity == "0..1"
                        && associationSet.Ends[1].AssociationEnd.Multiplicity == "0..1")
                    {
                        // Cells of an end whose entity is deleted become null; all other ends keep
                        // their key value.
                        if (isSelfReferenceTable)
                        {
                            var containerName = ((dynamic)endKey).EntityContainerName;
                            EntityKey entityKey = new EntityKey(containerName + "." + entitySetName, keyMembers);

                            if (objectStateEntryItem.ObjectStateManager.GetObjectStateEntry(entityKey).State == EntityState.Deleted)
                            {
                                row[entitySetName + "." + keyMember.Key] = DBNull.Value;
                            }
                            else
                            {
                                row[entitySetName + "." + keyMember.Key] = keyMember.Value;
                            }
                        }
                        else
                        {
                            // A key cell is nulled when its entity set is end 0's or end 1's and
                            // that end's key has no Identity-generated property. A key with an
                            // Identity Id keeps its value.
                            bool isNotIdentity = associationSet.Ends[0].EntitySet.EntityType.Key.PropertyRefs.All(p => p.Property.StoreGeneratedPattern != "Identity");

                            if (isNotIdentity && associationSet.Ends[0].EntitySet.Name == entitySetName)
                            {
                                row[entitySetName + "." + keyMember.Key] = DBNull.Value;
                            }
                            else
                            {
                                isNotIdentity = associationSet.Ends[1].EntitySet.EntityType.Key.PropertyRefs.All(p => p.Property.StoreGeneratedPattern != "Identity");

                                if (isNotIdentity && associationSet.Ends[1].EntitySet.Name == entitySetName)
                                {
                                    row[entitySetName + "." + keyMember.Key] = DBNull.Value;
                                }
                                else
                                {
                                    row[entitySetName + "." + keyMember.Key] = keyMember.Value;
                                }
                            }
                        }
                    }
                    else
                    {
                        // For other multiplicities, a cell belonging to an end with multiplicity
                        // 0..1 is written as null, and keys of all other ends keep their value.
                        if (associationSet.Ends[0].AssociationEnd.Multiplicity == "0..1" && associationSet.Ends[0].EntitySet.Name == entitySetName)
                        {
                            row[entitySetName + "." + keyMember.Key] = DBNull.Value;
                        }
                        else if (associationSet.Ends[1].AssociationEnd.Multiplicity == "0..1" && associationSet.Ends[1].EntitySet.Name == entitySetName)
                        {
                            row[entitySetName + "." + keyMember.Key] = DBNull.Value;
                        }
                        else
                        {
                            row[entitySetName + "." + keyMember.Key] = keyMember.Value;
                        }
                    }
                }
            }

            dt.Rows.Add(row);
        }
    }

}
