/*
 * Carries out bulk delete, insert, merge, synchronize and update of Entity Framework entities
 * through a caller-supplied BulkOperation. Each *Entities method buffers the source and looks up
 * the model type of the first entity. It then splits the list into groups: one per type from
 * GetTypeHierarchy when that type uses TPT, otherwise one per mapping fragment of the root entity
 * set. Each group goes to the matching Bulk*Internal method, which resolves the conceptual entity
 * type and may hand off to a graph builder or to stored procedures. Otherwise it opens the
 * connection if closed, builds a reader or DataTable, and fills in column mappings, key
 * directions, table name and timeout that the caller left unset. After the operation it restores
 * DataSource, closes a connection it opened, and clears the mappings and table name it added,
 * since the same bulk object serves every group.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using Z.BulkOperations;
using Z.EntityFramework.Extensions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// All members are static and the class has no fields. Every piece of state shared between the
/// split step and the bulk step lives on the BulkOperation argument, which each call mutates and
/// then partly restores.
/// </summary>
internal class BulkOperationHelper
{
    /// <summary>
    /// Splits a delete by the model's inheritance mapping and issues one bulk delete per group.
    /// Under TPT the type list from GetTypeHierarchy is reversed, so types added later in that
    /// list, the derived ones, are deleted before their base types. Otherwise the root entity set's
    /// mapping fragments decide the groups.
    /// </summary>
    internal static void DeleteEntitiesInternal<T>(DbContext context, BulkOperation<T> bulk, IEnumerable<T> source) where T : class
    {
        // Materialises the source once because it is counted, indexed and filtered several times
        // below. An empty input returns before any model lookup or connection work.
        List<T> list = EntityBufferHelper.ToList(source, 0);

        if (list.Count == 0)
            return;

        // Only the first entity decides which model type is looked up here. GetObjectType maps an
        // EF proxy type back to the entity class, so its Name matches the model. Mixed lists are
        // still split correctly, because each group below filters every entity by its own runtime
        // type.
        Type entityType = ObjectContext.GetObjectType(list[0].GetType());
        var entityTypeDbModel = ModelResourceExtensions.GetEntityType(context, entityType.Name);

        if (entityTypeDbModel.IsTPT)
        {
            // Example: a list holding one Dog and one Animal, with Dog deriving from Animal,
            // yields [Animal, Dog]. After Reverse, the loop handles Dog first and then Animal.
            var subTypes = GetTypeHierarchy(context, list);
            subTypes.Reverse();
            foreach (var type in subTypes)
            {
                // IsAssignableFrom keeps entities of this type or of any subtype, so a Dog also
                // lands in the Animal group. In the example the Dog group is [dog] and the Animal
                // group is [dog, animal], one pass per table level.
                var subList = EntityBufferHelper.ToList(list.Where(x => type.Item1.IsAssignableFrom(ObjectContext.GetObjectType(x.GetType()))), list.Capacity);
                // Only the type name is passed, as tableName, with entityType null.
                // BulkDeleteInternal therefore looks the model up by name and builds its data with
                // the name-based overloads.
                BulkDeleteInternal(bulk, context, subList, true, null, type.Item1.Name);
            }
            return;
        }

        // Mapping fragments hang off the entity set of the root type, so the model type is walked
        // up to the type that has no base.
        while (entityTypeDbModel.BaseType != null)
        {
            entityTypeDbModel = entityTypeDbModel.BaseType;
        }

        // One bulk call per mapping fragment, each holding the entities whose runtime type name
        // equals the fragment name exactly. An entity whose type name matches no fragment falls in
        // no group and is not sent. An empty group returns at once inside BulkDeleteInternal.
        entityTypeDbModel.EntitySet.EntitySetMapping.Fragments.ForEach(mappingFragment =>
        {
            var listFragment = EntityBufferHelper.ToList(list.Where(x => ObjectContext.GetObjectType(x.GetType()).Name == mappingFragment.Name), list.Capacity);
            BulkDeleteInternal(bulk, context, listFragment, true, null, null);
        });
    }

    /// <summary>
    /// Entry point with the bulk argument first; it forwards to DeleteEntitiesInternal and does
    /// nothing else.
    /// </summary>
    internal static void DeleteEntities<T>(BulkOperation<T> bulk, DbContext context, IEnumerable<T> source) where T : class
    {
        DeleteEntitiesInternal(context, bulk, source);
    }

    /// <summary>
    /// Runs one bulk delete for a single group. It resolves the model type and fills in what the
    /// caller left unset on bulk (mappings, keys, table name, timeout). It then calls BulkDelete
    /// and undoes the settings it added, so the same bulk object can serve the next group.
    /// </summary>
    internal static void BulkDeleteInternal<T>(BulkOperation<T> bulk, DbContext context, List<T> list, bool adjustedAndMapped, Type entityType = null, string tableName = null) where T : class
    {
        if (list.Count == 0)
            return;

        // With neither argument given, the first entity's runtime type is used and its Name
        // becomes tableName. With only tableName given, entityType stays null and every lookup
        // below goes by name. Example: from the fragment loop with (null, null) and a list of
        // Order entities, entityType is Order and tableName is "Order".
        if (entityType == null && tableName == null)
            entityType = ObjectContext.GetObjectType(list[0].GetType());

        if (tableName == null)
            tableName = entityType.Name;

        // Set before anything else so the bulk operation sees this group's type. On the name-only
        // path it is set to null.
        bulk.EntityType = entityType;

        // tableName is matched against conceptual entity type names, not store table names. The
        // store table name is taken further down from the mapping fragment.
        var schemaEntityType = DbContextDataExtensions.GetCachedModel(context).ConceptualModel.EntityTypes.Find(
            _ => _.Name == tableName);

        if (schemaEntityType == null)
            throw new Exception("Entity not found in model.");

        // When the model maps deletion to a stored procedure with a non-empty store function name,
        // the whole group goes to FunctionBulkOperations. None of the connection, mapping or
        // timeout setup below runs in that case. Each null check guards the property access that
        // follows it.
        if (schemaEntityType.FunctionMapping != null && schemaEntityType.FunctionMapping.DeleteFunction != null && !string.IsNullOrEmpty(schemaEntityType.FunctionMapping.Delete.StoreFunctionName))
        {
            FunctionBulkOperations.DeleteWithStoredProcedures(bulk, context, list, entityType);
            return;
        }

        bool isClosed = false;

        // The connection is opened only if it was closed, and isClosed records that so it is
        // closed again after the delete. A connection the caller opened is left open.
        if (bulk.Connection.State == ConnectionState.Closed)
        {
            isClosed = true;
            DbContextExtensions.OpenConnection(bulk.Connection, context);
        }

        object dataReader;

        // UseParallel selects a materialised DataTable; otherwise a reader over the list is built.
        // When entityType is null, the overloads taking the type name are used instead.
        if (bulk.UseParallel)
        {
            dataReader = entityType != null
                ? DbContextDataExtensions.ToDataTable<T>(context, list, entityType, true, true)
                : DbContextDataExtensions.ToDataTable<T>(context, list, tableName, true, true);
        }
        else
        {
            dataReader = entityType != null
                ? DbContextDataExtensions.ToDataReader<T>(context, list, entityType, true, true)
                : DbContextDataExtensions.ToDataReader<T>(context, list, tableName, true, true);
        }

        bool addColumnMapping = false;

        // Column detection runs only when the caller set no column mappings and no input or
        // input-output expression. addColumnMapping remembers that the mappings below were added
        // here, so they are cleared after the delete and detected afresh for the next group.
        if (bulk.ColumnMappings.Count == 0 && bulk.ColumnInputExpression == null && bulk.ColumnInputOutputExpression == null)
        {
            //DETECT DESTINATION COLUMN NAME, TYPE
            addColumnMapping = true;
            // Each model mapping becomes a bulk column mapping, and ColumnNameMapProperty maps
            // source to destination names. ToDictionary throws ArgumentException if two mappings
            // share a SourceColumn.
            var columnMappings = EdmxMappingExtensions.GetBulkColumnMappings(context, tableName).ToList();
            columnMappings.ForEach(_ => ColumnMappingExtensions.Add(bulk.ColumnMappings, _.SourceColumn, _.DestinationColumn));
            bulk.ColumnNameMapProperty = columnMappings.ToDictionary(_ => _.SourceColumn, _ => _.DestinationColumn);

            // A concurrency column that already has a mapping is flagged, and an Input direction
            // is widened to InputOutput so the stored value is read back as well as sent.
            if (bulk.AllowConcurrency)
            {
                foreach (var scalarAccessor in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(_ => _.IsConcurrency))
                {
                    var columnMapping = bulk.ColumnMappings.FirstOrDefault(_ => _.DestinationName == scalarAccessor.ColumnName);

                    if (columnMapping != null)
                    {
                        columnMapping.IsConcurrencyColumn = true;
                        if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                        {
                            columnMapping.Direction = ColumnMappingDirectionType.InputOutput;
                        }
                    }
                    else
                    {
                        // A timestamp column without a mapping is added with direction None, so it
                        // is checked and read back but never written.
                        bulk.ColumnMappings.Add(new ColumnMapping<T>(scalarAccessor.AccessorPath, scalarAccessor.ColumnName, ColumnMappingDirectionType.None)
                        {
                            IsConcurrencyColumn = true,
                        }
                        );
                    }
                }
            }

            // Identity columns are matched by accessor path against SourceName. An identity column
            // with no mapping is skipped rather than added.
            foreach (var scalarAccessor in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(_ => _.IsIdentity))
            {
                var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == scalarAccessor.AccessorPath);
                if (columnMapping != null)
                {
                    columnMapping.IsIdentity = true;
                }
            }

            // Detect primary key
            if (bulk.ColumnPrimaryKeyExpression == null)
            {
                // Keys are declared on the root of the hierarchy, so the walk goes up to the type
                // with no base before IsPrimaryKey is read.
                var entityTypeRoot = schemaEntityType;
                while (entityTypeRoot.BaseType != null)
                {
                    entityTypeRoot = entityTypeRoot.BaseType;
                }
                // Keys are marked all or nothing: only when every root key property has a mapping.
                // Example: a composite key (OrderId, LineNo) with only OrderId mapped marks
                // neither. The same check guarantees that the Find below returns a mapping.
                if (entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey).All(_ => bulk.ColumnMappings.Exists(mapping => mapping.SourceName == _.Name)))
                {
                    foreach (var property in entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey))
                    {
                        bulk.ColumnMappings.Find(_ => _.SourceName == property.Name).IsPrimaryKey = true;
                    }
                }
            }
        }
        else
        {
            //DETECT DESTINATION COLUMN TYPE
            var columnMappings = EdmxMappingExtensions.GetBulkColumnMappings(context, tableName);
            // The caller's own mappings or expressions are left as they are; only the
            // source-to-destination name map is refreshed for this type.
            bulk.ColumnNameMapProperty = columnMappings.ToList().ToDictionary(_ => _.SourceColumn, _ => _.DestinationColumn);
        }

        // set destination table name automatically
        bool hasChanged = false;
        if (string.IsNullOrEmpty(bulk.DestinationTableName))
        {
            // hasChanged records that the name was filled in here from the fragment's store entity
            // set. It is reset to an empty string afterwards, so the next group, which may map to
            // another table, resolves its own name.
            hasChanged = true;
            bulk.DestinationTableName = schemaEntityType.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context);
        }

        // set batch timeout
        if (bulk.BatchTimeout == 0)
        {
            // A BatchTimeout of 0 means unset. With a non-zero CommandTimeout the result is the
            // largest of 120, CommandTimeout and the connection's ConnectionTimeout: 30 and 15
            // give 120, while 300 and 15 give 300. A CommandTimeout of 0 sets UseNoTimeout
            // instead, and a null CommandTimeout leaves both untouched.
            if (context.Database.CommandTimeout.HasValue)
            {
                if (context.Database.CommandTimeout.Value != 0)
                {
                    bulk.BatchTimeout = Math.Max(120, context.Database.CommandTimeout.Value);
                    bulk.BatchTimeout = Math.Max(bulk.BatchTimeout, context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    bulk.UseNoTimeout = true;
                }
            }
        }

        // The caller's DataSource is saved and swapped for this group's reader or table for the
        // run, then put back afterwards.
        var oldDataSource = bulk.DataSource;
        bulk.DataSource = dataReader;
        // PostConfigurationDone is set before the callback, and PostConfiguration runs after all
        // automatic settings. A caller's callback therefore sees, and can override, the detected
        // mappings, table name and timeout.
        bulk.PostConfigurationDone = true;
        bulk.AllowFallback = true;
        if (bulk.PostConfiguration != null)
            bulk.PostConfiguration(bulk);

        // Runs the delete with the data and settings built above; everything after this point
        // returns the shared bulk object to its earlier state.
        bulk.BulkDelete();

        bulk.DataSource = oldDataSource;

        // Closes the connection only when this call opened it, matching the check before the data
        // was built.
        if (isClosed)
        {
            DbContextExtensions.CloseConnection(bulk.Connection, context);
        }

        // Clears only mappings this call added. Caller-supplied mappings, which prevented
        // detection at the start, are kept.
        if (addColumnMapping)
            bulk.ColumnMappings.Clear();

        // Resets the table name only when it was filled in here, so a name the caller set survives
        // across groups.
        if (hasChanged)
            bulk.DestinationTableName = "";
    }

    /// <summary>
    /// Uses the same grouping as the delete path, but under TPT the hierarchy keeps its base-first
    /// order, so each base-type row is inserted before its derived-type row. cyclingEntities is
    /// passed unchanged to every BulkInsertInternal call.
    /// </summary>
    internal static void InsertEntitiesInternal<T>(DbContext context, BulkOperation<T> bulk, IEnumerable<T> source, List<object> cyclingEntities = null) where T : class
    {
        List<T> list = EntityBufferHelper.ToList(source, 0);

        if (list.Count == 0)
            return;

        Type entityType = ObjectContext.GetObjectType(list[0].GetType());
        var entityTypeDbModel = ModelResourceExtensions.GetEntityType(context, entityType.Name);

        if (entityTypeDbModel.IsTPT)
        {
            foreach (var type in GetTypeHierarchy(context, list))
            {
                var subList = EntityBufferHelper.ToList(list.Where(x => type.Item1.IsAssignableFrom(ObjectContext.GetObjectType(x.GetType()))), list.Capacity);
                // Here the CLR type itself is passed, so BulkInsertInternal derives tableName from
                // type.Item1.Name and builds its data from the type.
                BulkInsertInternal(bulk, context, subList, true, cyclingEntities, type.Item1, null);
            }
            return;
        }

        while (entityTypeDbModel.BaseType != null)
        {
            entityTypeDbModel = entityTypeDbModel.BaseType;
        }

        entityTypeDbModel.EntitySet.EntitySetMapping.Fragments.ForEach(mappingFragment =>
        {
            var listFragment = EntityBufferHelper.ToList(list.Where(x => ObjectContext.GetObjectType(x.GetType()).Name == mappingFragment.Name), list.Capacity);
            // Fragment groups pass neither type nor name, so BulkInsertInternal takes both from
            // the first entity of each group.
            BulkInsertInternal(bulk, context, listFragment, true, cyclingEntities, null, null);
        });
    }

    /// <summary>
    /// Public entry point with the bulk argument first, forwarding to InsertEntitiesInternal.
    /// </summary>
    public static void InsertEntities<T>(BulkOperation<T> bulk, DbContext context, IEnumerable<T> source, List<object> cyclingEntities = null) where T : class
    {
        InsertEntitiesInternal(context, bulk, source, cyclingEntities);
    }

    /// <summary>
    /// Runs one bulk insert for a single group. Beyond the setup seen in the delete path, it can
    /// re-dispatch graph inserts to a typed call and sets key directions so generated keys can come
    /// back. With UseParallel it also copies output columns from the DataTable into the entities.
    /// </summary>
    internal static void BulkInsertInternal<T>(BulkOperation<T> bulk, DbContext context, List<T> list, bool adjustedAndMapped, List<object> cyclingEntities = null, Type entityType = null, string tableName = null) where T : class
    {
        if (list.Count == 0)
            return;

        if (entityType == null && tableName == null)
            entityType = ObjectContext.GetObjectType(list[0].GetType());

        if (tableName == null)
            tableName = entityType.Name;

        bulk.EntityType = entityType;

        // When a graph builder is set and the group's runtime type differs from T, the group is
        // handed to PublicInternalBulkOperationManager.BulkInsertCast, made generic over
        // entityType with the same arguments, and this call returns. When the types match, the
        // builder is applied to bulk before any model lookup. Example: T is Animal and the group
        // holds Dog, so BulkInsertCast<Dog> receives it.
        if (bulk.IncludeGraphOperationBuilder != null)
        {
            if (entityType != typeof(T))
            {
                var method = typeof(PublicInternalBulkOperationManager).GetMethod("BulkInsertCast", BindingFlags.Static | BindingFlags.Public);
                var genericMethod = method.MakeGenericMethod(entityType);
                genericMethod.Invoke(null, new object[] { bulk, context, list, adjustedAndMapped, cyclingEntities, entityType, tableName });
                return;
            }
            else
            {
                bulk.IncludeGraphOperationBuilder((BulkOperation)bulk);
            }
        }

        var schemaEntityType = DbContextDataExtensions.GetCachedModel(context).ConceptualModel.EntityTypes.Find(
            _ => _.Name == tableName);

        if (schemaEntityType == null)
            throw new Exception("Entity not found in model.");

        // A mapped insert stored procedure with a non-empty store function name takes the whole
        // group, skipping the connection, data and mapping steps below.
        if (schemaEntityType.FunctionMapping != null && schemaEntityType.FunctionMapping.InsertFunction != null && !string.IsNullOrEmpty(schemaEntityType.FunctionMapping.Insert.StoreFunctionName))
        {
            FunctionBulkOperations.InsertWithStoredProcedures(bulk, context, list, entityType);
            return;
        }

        bool isClosed = false;

        // Opened only if closed; isClosed drives the close after the insert.
        if (bulk.Connection.State == ConnectionState.Closed)
        {
            isClosed = true;
            DbContextExtensions.OpenConnection(bulk.Connection, context);
        }

        object dataReader;

        // UseParallel builds a DataTable, otherwise a reader. The ByName variants are used when
        // only tableName is known. The DataTable kept in dataReader is read again after the insert
        // to copy outputs back.
        if (bulk.UseParallel)
        {
            dataReader = entityType != null
                ? DbContextDataExtensions.BuildDataTable<T>(context, list, entityType, cyclingEntities, false, true)
                : DbContextDataExtensions.BuildDataTableByName<T>(context, list, tableName, cyclingEntities, false, true);
        }
        else
        {
            dataReader = entityType != null
                ? DbContextDataExtensions.BuildDataReader<T>(context, list, entityType, cyclingEntities, false, true)
                : DbContextDataExtensions.BuildDataReaderByName<T>(context, list, tableName, cyclingEntities, false, true);
        }

        // addColumnMapping is true only when the mappings below are auto-detected, so only those
        // are cleared at the end.
        bool addColumnMapping = false;

        ColumnMappingDirectionType directionMapping;
        ColumnMappingDirectionType directionMappingKey;

        // only if no setting is set
        if (bulk.ColumnMappings.Count == 0 && bulk.ColumnInputExpression == null && bulk.ColumnInputOutputExpression == null)
        {
            //DETECT DESTINATION COLUMN NAME, TYPE
            addColumnMapping = true;
            // Each model mapping is added, and the name map is built from the same list. A
            // duplicated SourceColumn makes ToDictionary throw.
            var columnMappings = EdmxMappingExtensions.GetBulkColumnMappings(context, tableName).ToList();
            columnMappings.ForEach(_ => ColumnMappingExtensions.Add(bulk.ColumnMappings, _.SourceColumn, _.DestinationColumn));
            bulk.ColumnNameMapProperty = columnMappings.ToDictionary(_ => _.SourceColumn, _ => _.DestinationColumn);
        }
        else
        {
            //DETECT DESTINATION COLUMN TYPE
            var columnMappings = EdmxMappingExtensions.GetBulkColumnMappings(context, tableName);
            bulk.ColumnNameMapProperty = columnMappings.ToList().ToDictionary(_ => _.SourceColumn, _ => _.DestinationColumn);
        }

        // This is the direction pair used for key columns below. By default a non-identity key is
        // sent and read back (InputOutput), and a database-generated identity key is only read
        // back (Output). With AutoMapOutputDirection off they become Input and None, so nothing is
        // read back.
        directionMapping = ColumnMappingDirectionType.InputOutput;
        directionMappingKey = ColumnMappingDirectionType.Output;
        if (!bulk.AutoMapOutputDirection)
        {
            directionMapping = ColumnMappingDirectionType.Input;
            directionMappingKey = ColumnMappingDirectionType.None;
        }

        // identity or primary key only for root class
        // Or special case where there are multiple keys (TPC, TPH or PrimariKey) but with no inheritance
        if (!schemaEntityType.IsTPT || schemaEntityType.BaseType == null)
        {
            // Key handling runs for non-TPT types and for the root of a TPT hierarchy; a derived
            // TPT type skips it. Within that, it also needs TPC, TPH or an identity key property.
            // Because && binds tighter than ||, the Key null check guards only the identity test.
            if (schemaEntityType.IsTPC || schemaEntityType.IsTPH || schemaEntityType.Key != null && schemaEntityType.Key.PropertyRefs.Any(_ => _.Property.StoreGeneratedPattern == "Identity"))
            {
                // Example: key Id with StoreGeneratedPattern Identity, AutoMapOutputDirection on
                // and InsertKeepIdentity off gives Id the Output direction, so the database
                // generates it and the value is read back. With InsertKeepIdentity on, Id gets
                // InputOutput and the entity's own value is sent. A key with no mapping is added
                // with that same direction.
                if (schemaEntityType.Key != null)
                {
                    foreach (var propertyRef in schemaEntityType.Key.PropertyRefs)
                    {
                        var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = bulk.InsertKeepIdentity || propertyRef.Property.StoreGeneratedPattern != "Identity" ? directionMapping : directionMappingKey;
                        }
                        else
                        {
                            ColumnMappingExtensions.Add(bulk.ColumnMappings, propertyRef.Name, propertyRef.Property.Name, bulk.InsertKeepIdentity || propertyRef.Property.StoreGeneratedPattern != "Identity" ? directionMapping : directionMappingKey);
                        }
                    }

                    // Flags identity on this type's own properties, matched by property name
                    // against SourceName.
                    foreach (var scalarAccessor in schemaEntityType.Properties)
                    {
                        if (scalarAccessor.StoreGeneratedPattern == "Identity")
                        {
                            var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == scalarAccessor.Name);
                            if (columnMapping != null)
                            {
                                columnMapping.IsIdentity = true;
                            }
                        }
                    }

                    // Detect primary key
                    if (addColumnMapping && bulk.ColumnPrimaryKeyExpression == null)
                    {
                        // Only auto-detected mappings get primary keys marked, and again only when
                        // every root key property is mapped.
                        var entityTypeRoot = schemaEntityType;
                        while (entityTypeRoot.BaseType != null)
                        {
                            entityTypeRoot = entityTypeRoot.BaseType;
                        }

                        if (entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey).All(_ => bulk.ColumnMappings.Exists(mapping => mapping.SourceName == _.Name)))
                        {
                            foreach (var property in entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey))
                            {
                                bulk.ColumnMappings.Find(_ => _.SourceName == property.Name).IsPrimaryKey = true;
                            }
                        }
                    }
                }
                else
                {
                    // With no key on this type, the key comes from the root of its base chain.
                    // This branch does not consult InsertKeepIdentity, so an identity key always
                    // gets the key direction, Output by default.
                    var entityTypeRoot = schemaEntityType.BaseType;
                    while (entityTypeRoot.BaseType != null)
                    {
                        entityTypeRoot = entityTypeRoot.BaseType;
                    }

                    foreach (var propertyRef in entityTypeRoot.Key.PropertyRefs)
                    {
                        var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = propertyRef.Property.StoreGeneratedPattern != "Identity" ? directionMapping : directionMappingKey;
                        }
                        else
                        {
                            ColumnMappingExtensions.Add(bulk.ColumnMappings, propertyRef.Name, propertyRef.Property.Name, propertyRef.Property.StoreGeneratedPattern != "Identity" ? directionMapping : directionMappingKey);
                        }
                    }

                    // Identity flags here come from the root type's properties rather than from
                    // this type's.
                    foreach (var scalarAccessor in entityTypeRoot.Properties)
                    {
                        if (scalarAccessor.StoreGeneratedPattern == "Identity")
                        {
                            var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == scalarAccessor.Name);
                            if (columnMapping != null)
                            {
                                columnMapping.IsIdentity = true;
                            }
                        }
                    }

                    // Detect primary key
                    if (addColumnMapping && bulk.ColumnPrimaryKeyExpression == null)
                    {
                        if (entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey).All(_ => bulk.ColumnMappings.Exists(mapping => mapping.SourceName == _.Name)))
                        {
                            foreach (var property in entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey))
                            {
                                bulk.ColumnMappings.Find(_ => _.SourceName == property.Name).IsPrimaryKey = true;
                            }
                        }
                    }
                }
            }
        }

        // set destination table name automatically
        bool hasChanged = false;
        if (string.IsNullOrEmpty(bulk.DestinationTableName))
        {
            // The name is taken from the store entity set of this type's mapping fragment, and
            // hasChanged makes sure it is cleared again after the insert.
            hasChanged = true;
            bulk.DestinationTableName = schemaEntityType.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context);
        }

        // set batch timeout
        if (bulk.BatchTimeout == 0)
        {
            // Uses the same rule as the delete path: the largest of 120, CommandTimeout and
            // ConnectionTimeout, or no timeout when CommandTimeout is 0.
            if (context.Database.CommandTimeout.HasValue)
            {
                if (context.Database.CommandTimeout.Value != 0)
                {
                    bulk.BatchTimeout = Math.Max(120, context.Database.CommandTimeout.Value);
                    bulk.BatchTimeout = Math.Max(bulk.BatchTimeout, context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    bulk.UseNoTimeout = true;
                }
            }
        }

        // The caller's DataSource is swapped for this group's data during the insert and restored
        // right after it.
        var oldDataSource = bulk.DataSource;
        bulk.DataSource = dataReader;
        bulk.PostConfigurationDone = true;
        bulk.AllowFallback = true;
        if (bulk.PostConfiguration != null)
            bulk.PostConfiguration(bulk);

        // Runs the insert; outputs flow back into the DataTable or reader according to the
        // directions set above.
        bulk.BulkInsert();

        bulk.DataSource = oldDataSource;

        if (isClosed)
        {
            DbContextExtensions.CloseConnection(bulk.Connection, context);
        }

        // With UseParallel, output values are copied from the DataTable back into the entities.
        // For each Output or InputOutput mapping, row i is written into list[i] through the
        // property named SourceName, public or not. This relies on the table holding one row per
        // entity in list order. Example: generated Ids 10, 11 and 12 in rows 0 to 2 set list[0].Id
        // to 10, list[1].Id to 11 and list[2].Id to 12.
        if (bulk.UseParallel)
        {
            var dataTable = (DataTable)dataReader;
            foreach (var columnMapping in bulk.ColumnMappings)
            {
                if (columnMapping.Direction == ColumnMappingDirectionType.Output || columnMapping.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var info = entityType.GetProperty(columnMapping.SourceName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        info.SetValue(list[i], dataTable.Rows[i][columnMapping.SourceName], null);
                    }
                }
            }
        }

        // Auto-detected mappings are removed so the next group, possibly of another type, detects
        // its own.
        if (addColumnMapping)
            bulk.ColumnMappings.Clear();

        if (hasChanged)
            bulk.DestinationTableName = "";
    }

    /// <summary>
    /// Splits a merge the same way as an insert: base-first types under TPT, otherwise one group
    /// per fragment of the root entity set.
    /// </summary>
    internal static void MergeEntitiesInternal<T>(DbContext context, BulkOperation<T> bulk, IEnumerable<T> source) where T : class
    {
        List<T> list = EntityBufferHelper.ToList(source, 0);

        if (list.Count == 0)
            return;

        Type entityType = ObjectContext.GetObjectType(list[0].GetType());
        var entityTypeDbModel = ModelResourceExtensions.GetEntityType(context, entityType.Name);

        if (entityTypeDbModel.IsTPT)
        {
            foreach (var type in GetTypeHierarchy(context, list))
            {
                var subList = EntityBufferHelper.ToList(list.Where(x => type.Item1.IsAssignableFrom(ObjectContext.GetObjectType(x.GetType()))), list.Capacity);
                // The group's CLR type is passed, so the merge builds its data and table name from
                // that type.
                BulkMergeInternal(bulk, context, subList, true, type.Item1, null);
            }
            return;
        }

        while (entityTypeDbModel.BaseType != null)
        {
            entityTypeDbModel = entityTypeDbModel.BaseType;
        }

        entityTypeDbModel.EntitySet.EntitySetMapping.Fragments.ForEach(mappingFragment =>
        {
            var listFragment = EntityBufferHelper.ToList(list.Where(x => ObjectContext.GetObjectType(x.GetType()).Name == mappingFragment.Name), list.Capacity);
            BulkMergeInternal(bulk, context, listFragment, true, null, null);
        });
    }

    public static void MergeEntities<T>(BulkOperation<T> bulk, DbContext context, IEnumerable<T> source) where T : class
    {
        MergeEntitiesInternal(context, bulk, source);
    }

    /// <summary>
    /// Runs one bulk merge for a single group. Unlike the insert and update paths it has no
    /// stored-procedure path, and it opens the connection before building the data. When the caller
    /// supplied only expressions and no key, it also fills ColumnPrimaryKeyNames from the model.
    /// </summary>
    internal static void BulkMergeInternal<T>(BulkOperation<T> bulk, DbContext context, List<T> list, bool adjustedAndMapped, Type entityType = null, string tableName = null) where T : class
    {
        if (list.Count == 0)
            return;

        if (entityType == null && tableName == null)
            entityType = ObjectContext.GetObjectType(list[0].GetType());

        if (tableName == null)
            tableName = entityType.Name;

        bulk.EntityType = entityType;

        // Same graph dispatch as the insert path, through BulkMergeCast made generic over
        // entityType. The argument array matches this method's parameters, which have no
        // cyclingEntities.
        if (bulk.IncludeGraphOperationBuilder != null)
        {
            if (entityType != typeof(T))
            {
                var method = typeof(PublicInternalBulkOperationManager).GetMethod("BulkMergeCast", BindingFlags.Static | BindingFlags.Public);
                var genericMethod = method.MakeGenericMethod(entityType);
                genericMethod.Invoke(null, new object[] { bulk, context, list, adjustedAndMapped, entityType, tableName });
                return;
            }
            else
            {
                bulk.IncludeGraphOperationBuilder((BulkOperation)bulk);
            }
        }

        var schemaEntityType = DbContextDataExtensions.GetCachedModel(context).ConceptualModel.EntityTypes.Find(
            _ => _.Name == tableName);

        if (schemaEntityType == null)
            throw new Exception("Entity not found in model.");

        bool isClosed = false;

        if (bulk.Connection.State == ConnectionState.Closed)
        {
            // The connection is opened here, before the data is built, and is closed after the
            // merge only if it was opened here.
            isClosed = true;
            DbContextExtensions.OpenConnection(bulk.Connection, context);
        }

        bool hasChanged = false;
        bool addColumnMapping = false;

        object dataReader;

        // UseParallel selects a DataTable, which is kept for the read-back after the merge;
        // otherwise a reader is built.
        if (bulk.UseParallel)
        {
            dataReader = entityType != null
                ? DbContextDataExtensions.ToDataTable<T>(context, list, entityType, false, true)
                : DbContextDataExtensions.ToDataTable<T>(context, list, tableName, false, true);
        }
        else
        {
            dataReader = entityType != null
                ? DbContextDataExtensions.ToDataReader<T>(context, list, entityType, false, true)
                : DbContextDataExtensions.ToDataReader<T>(context, list, tableName, false, true);
        }

        // Declared outside the branches because both fill it. GetBulkColumnMappings yields
        // SqlBulkCopyColumnMapping items whose SourceColumn and DestinationColumn feed the name
        // map.
        List<SqlBulkCopyColumnMapping> columnMappings;
        if (bulk.ColumnMappings.Count == 0 && bulk.ColumnInputExpression == null && bulk.ColumnInputOutputExpression == null)
        {
            //DETECT DESTINATION COLUMN NAME, TYPE
            addColumnMapping = true;
            columnMappings = EdmxMappingExtensions.GetBulkColumnMappings(context, tableName).ToList();
            columnMappings.ForEach(_ => ColumnMappingExtensions.Add(bulk.ColumnMappings, _.SourceColumn, _.DestinationColumn));
            bulk.ColumnNameMapProperty = columnMappings.ToDictionary(_ => _.SourceColumn, _ => _.DestinationColumn);

            // Concurrency columns are flagged and widened to InputOutput, or added with direction
            // None when unmapped, exactly as in the delete path.
            if (bulk.AllowConcurrency)
            {
                foreach (var scalarAccessor in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(_ => _.IsConcurrency))
                {
                    var columnMapping = bulk.ColumnMappings.FirstOrDefault(_ => _.DestinationName == scalarAccessor.ColumnName);

                    if (columnMapping != null)
                    {
                        columnMapping.IsConcurrencyColumn = true;
                        if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                        {
                            columnMapping.Direction = ColumnMappingDirectionType.InputOutput;
                        }
                    }
                    else
                    {
                        bulk.ColumnMappings.Add(new ColumnMapping<T>(scalarAccessor.AccessorPath, scalarAccessor.ColumnName, ColumnMappingDirectionType.None)
                        {
                            IsConcurrencyColumn = true,
                        }
                        );
                    }
                }
            }

            // Identity columns are flagged by accessor path; unmapped identity columns are not
            // added.
            foreach (var scalarAccessor in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(_ => _.IsIdentity))
            {
                var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == scalarAccessor.AccessorPath);
                if (columnMapping != null)
                {
                    columnMapping.IsIdentity = true;
                }
            }

            // Detect primary key
            if (addColumnMapping && bulk.ColumnPrimaryKeyExpression == null)
            {
                // The root type's keys are marked only when all of them are mapped, so a partly
                // mapped composite key marks none.
                var entityTypeRoot = schemaEntityType;
                while (entityTypeRoot.BaseType != null)
                {
                    entityTypeRoot = entityTypeRoot.BaseType;
                }
                if (entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey).All(_ => bulk.ColumnMappings.Exists(mapping => mapping.SourceName == _.Name)))
                {
                    foreach (var property in entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey))
                    {
                        bulk.ColumnMappings.Find(_ => _.SourceName == property.Name).IsPrimaryKey = true;
                    }
                }
            }
        }
        else
        {
            //DETECT DESTINATION COLUMN TYPE
            columnMappings = EdmxMappingExtensions.GetBulkColumnMappings(context, tableName).ToList();
            bulk.ColumnNameMapProperty = columnMappings.ToDictionary(_ => _.SourceColumn, _ => _.DestinationColumn);
            // With caller mappings or expressions and no key given by expression or names, the key
            // names come from the root type's IsPrimaryKey properties. This happens only when an
            // input or input-output expression is set; explicit ColumnMappings alone get no
            // automatic key.
            if (bulk.ColumnPrimaryKeyExpression == null && (bulk.ColumnPrimaryKeyNames == null || bulk.ColumnPrimaryKeyNames.Count == 0))
            {
                // Detect automatically primary key
                if (bulk.ColumnInputExpression != null || bulk.ColumnInputOutputExpression != null)
                {
                    var entityTypeRoot = schemaEntityType;
                    while (entityTypeRoot.BaseType != null)
                    {
                        entityTypeRoot = entityTypeRoot.BaseType;
                    }
                    bulk.ColumnPrimaryKeyNames = entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey).Select(_ => _.Name).ToList();
                }
            }
        }

        // For a TPT type with a column input expression, IgnoreNestedErrors is switched on,
        // whichever way the mappings were set. Nothing below resets it, so it stays set on bulk
        // after this call.
        if (bulk.ColumnInputExpression != null && schemaEntityType.IsTPT)
        {
            bulk.IgnoreNestedErrors = true;
        }

        // The same direction pair as in the insert path: InputOutput and Output by default, Input
        // and None when AutoMapOutputDirection is off.
        ColumnMappingDirectionType directionMapping = ColumnMappingDirectionType.InputOutput;
        ColumnMappingDirectionType directionMappingKey = ColumnMappingDirectionType.Output;
        if (!bulk.AutoMapOutputDirection)
        {
            directionMapping = ColumnMappingDirectionType.Input;
            directionMappingKey = ColumnMappingDirectionType.None;
        }

        if (!schemaEntityType.IsTPT || schemaEntityType.BaseType == null)
        {
            if (schemaEntityType.IsTPC || schemaEntityType.IsTPH || schemaEntityType.Key.PropertyRefs.Any(_ => _.Property.StoreGeneratedPattern == "Identity"))
            {
                // Unlike the insert path, a key property without a mapping is not added here. Only
                // existing mappings get a direction, chosen with MergeKeepIdentity and the
                // identity pattern.
                if (schemaEntityType.Key != null)
                {
                    foreach (var propertyRef in schemaEntityType.Key.PropertyRefs)
                    {
                        var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = bulk.MergeKeepIdentity || propertyRef.Property.StoreGeneratedPattern != "Identity" ? directionMapping : directionMappingKey;
                        }
                    }
                }
                else
                {
                    // In the root-key branch, every root key mapping gets directionMapping
                    // whatever its StoreGeneratedPattern, and missing ones are added. Root keys
                    // are therefore always sent in this case.
                    var entityTypeRoot = schemaEntityType.BaseType;
                    while (entityTypeRoot.BaseType != null)
                    {
                        entityTypeRoot = entityTypeRoot.BaseType;
                    }

                    foreach (var propertyRef in entityTypeRoot.Key.PropertyRefs)
                    {
                        var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = directionMapping;
                        }
                        else
                        {
                            ColumnMappingExtensions.Add(bulk.ColumnMappings, propertyRef.Name, propertyRef.Property.Name, directionMapping);
                        }
                    }
                }
            }
        }

        // set destination table name automatically
        if (string.IsNullOrEmpty(bulk.DestinationTableName))
        {
            // Filled in from the mapping fragment when unset; hasChanged clears it after the
            // merge.
            hasChanged = true;
            bulk.DestinationTableName = schemaEntityType.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context);
        }

        // set batch timeout
        if (bulk.BatchTimeout == 0)
        {
            // The timeout is the largest of 120, CommandTimeout and ConnectionTimeout when
            // CommandTimeout is non-zero; a zero CommandTimeout selects UseNoTimeout.
            if (context.Database.CommandTimeout.HasValue)
            {
                if (context.Database.CommandTimeout.Value != 0)
                {
                    bulk.BatchTimeout = Math.Max(120, context.Database.CommandTimeout.Value);
                    bulk.BatchTimeout = Math.Max(bulk.BatchTimeout, context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    bulk.UseNoTimeout = true;
                }
            }
        }

        // Swaps in this group's data and applies the caller's PostConfiguration after all
        // automatic settings.
        var oldDataSource = bulk.DataSource;
        bulk.DataSource = dataReader;
        bulk.PostConfigurationDone = true;
        bulk.AllowFallback = true;
        if (bulk.PostConfiguration != null)
            bulk.PostConfiguration(bulk);

        // Runs the merge; the caller's DataSource is restored immediately after.
        bulk.BulkMerge();

        bulk.DataSource = oldDataSource;

        if (isClosed)
        {
            DbContextExtensions.CloseConnection(bulk.Connection, context);
        }

        // Copies Output and InputOutput columns from the DataTable back to the entities by row
        // index, relying on one row per entity in list order.
        if (bulk.UseParallel)
        {
            var dataTable = (DataTable)dataReader;
            foreach (var columnMapping in bulk.ColumnMappings)
            {
                if (columnMapping.Direction == ColumnMappingDirectionType.Output || columnMapping.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var info = entityType.GetProperty(columnMapping.SourceName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        info.SetValue(list[i], dataTable.Rows[i][columnMapping.SourceName], null);
                    }
                }
            }
        }

        // Only auto-added mappings and an auto-filled table name are undone, leaving caller
        // settings on bulk intact.
        if (addColumnMapping)
            bulk.ColumnMappings.Clear();

        if (hasChanged)
            bulk.DestinationTableName = "";
    }

    /// <summary>
    /// Splits a synchronize exactly as the merge does: base-first TPT types, or one group per root
    /// fragment.
    /// </summary>
    internal static void SynchronizeEntitiesInternal<T>(DbContext context, BulkOperation<T> bulk, IEnumerable<T> source) where T : class
    {
        List<T> list = EntityBufferHelper.ToList(source, 0);

        if (list.Count == 0)
            return;

        Type entityType = ObjectContext.GetObjectType(list[0].GetType());
        var entityTypeDbModel = ModelResourceExtensions.GetEntityType(context, entityType.Name);

        if (entityTypeDbModel.IsTPT)
        {
            foreach (var type in GetTypeHierarchy(context, list))
            {
                var subList = EntityBufferHelper.ToList(list.Where(x => type.Item1.IsAssignableFrom(ObjectContext.GetObjectType(x.GetType()))), list.Capacity);
                // Passes the CLR type of each hierarchy level; entities of subtypes are included
                // in their base type's group.
                BulkSynchronizeInternal(bulk, context, subList, true, type.Item1, null);
            }
            return;
        }

        while (entityTypeDbModel.BaseType != null)
        {
            entityTypeDbModel = entityTypeDbModel.BaseType;
        }

        entityTypeDbModel.EntitySet.EntitySetMapping.Fragments.ForEach(mappingFragment =>
        {
            var listFragment = EntityBufferHelper.ToList(list.Where(x => ObjectContext.GetObjectType(x.GetType()).Name == mappingFragment.Name), list.Capacity);
            BulkSynchronizeInternal(bulk, context, listFragment, true, null, null);
        });
    }

    public static void SynchronizeEntities<T>(BulkOperation<T> bulk, DbContext context, IEnumerable<T> source) where T : class
    {
        SynchronizeEntitiesInternal(context, bulk, source);
    }

    /// <summary>
    /// Runs one bulk synchronize for a single group, with the same setup as the merge path. It has
    /// no graph-builder dispatch, no IgnoreNestedErrors step and no automatic
    /// ColumnPrimaryKeyNames. Key directions use SynchronizeKeepidentity.
    /// </summary>
    internal static void BulkSynchronizeInternal<T>(BulkOperation<T> bulk, DbContext context, List<T> list, bool adjustedAndMapped, Type entityType = null, string tableName = null) where T : class
    {
        if (list.Count == 0)
            return;

        if (entityType == null && tableName == null)
            entityType = ObjectContext.GetObjectType(list[0].GetType());

        if (tableName == null)
            tableName = entityType.Name;

        bulk.EntityType = entityType;

        var schemaEntityType = DbContextDataExtensions.GetCachedModel(context).ConceptualModel.EntityTypes.Find(
            _ => _.Name == tableName);

        if (schemaEntityType == null)
            throw new Exception("Entity not found in model.");

        bool isClosed = false;

        if (bulk.Connection.State == ConnectionState.Closed)
        {
            isClosed = true;
            DbContextExtensions.OpenConnection(bulk.Connection, context);
        }

        object dataReader;

        if (bulk.UseParallel)
        {
            dataReader = entityType != null
                ? DbContextDataExtensions.ToDataTable<T>(context, list, entityType, false, true)
                : DbContextDataExtensions.ToDataTable<T>(context, list, tableName, false, true);
        }
        else
        {
            dataReader = entityType != null
                ? DbContextDataExtensions.ToDataReader<T>(context, list, entityType, false, true)
                : DbContextDataExtensions.ToDataReader<T>(context, list, tableName, false, true);
        }

        bool hasChanged = false;
        bool addColumnMapping = false;

        List<SqlBulkCopyColumnMapping> columnMappings;
        // Detection runs only with no caller mappings or expressions, and addColumnMapping marks
        // the result for clearing afterwards.
        if (bulk.ColumnMappings.Count == 0 && bulk.ColumnInputExpression == null && bulk.ColumnInputOutputExpression == null)
        {
            //DETECT DESTINATION COLUMN NAME, TYPE
            addColumnMapping = true;
            columnMappings = EdmxMappingExtensions.GetBulkColumnMappings(context, tableName).ToList();
            columnMappings.ForEach(_ => ColumnMappingExtensions.Add(bulk.ColumnMappings, _.SourceColumn, _.DestinationColumn));
            bulk.ColumnNameMapProperty = columnMappings.ToDictionary(_ => _.SourceColumn, _ => _.DestinationColumn);

            if (bulk.AllowConcurrency)
            {
                foreach (var scalarAccessor in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(_ => _.IsConcurrency))
                {
                    // A timestamp column that already has a mapping is marked as a concurrency
                    // column and read back; otherwise it is added with direction None.
                    var columnMapping = bulk.ColumnMappings.FirstOrDefault(_ => _.DestinationName == scalarAccessor.ColumnName);
                    if (columnMapping != null)
                    {
                        columnMapping.IsConcurrencyColumn = true;
                        if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                        {
                            columnMapping.Direction = ColumnMappingDirectionType.InputOutput;
                        }
                        // continue skips the add below, so each concurrency column ends with
                        // exactly one mapping.
                        continue;
                    }
                    bulk.ColumnMappings.Add(new ColumnMapping<T>(scalarAccessor.AccessorPath, scalarAccessor.ColumnName, ColumnMappingDirectionType.None)
                    {
                        IsConcurrencyColumn = true,
                    }
                    );
                }
            }

            // Identity flags go only to columns that already have a mapping, matched by accessor
            // path.
            foreach (var scalarAccessor in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(_ => _.IsIdentity))
            {
                var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == scalarAccessor.AccessorPath);
                if (columnMapping != null)
                {
                    columnMapping.IsIdentity = true;
                }
            }

            // Detect primary key
            if (bulk.ColumnPrimaryKeyExpression == null)
            {
                // The primary key is read from the root type and marked only if every key property
                // is mapped.
                var entityTypeRoot = schemaEntityType;
                while (entityTypeRoot.BaseType != null)
                {
                    entityTypeRoot = entityTypeRoot.BaseType;
                }
                if (entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey).All(_ => bulk.ColumnMappings.Exists(mapping => mapping.SourceName == _.Name)))
                {
                    foreach (var property in entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey))
                    {
                        bulk.ColumnMappings.Find(_ => _.SourceName == property.Name).IsPrimaryKey = true;
                    }
                }
            }
        }
        else
        {
            //DETECT DESTINATION COLUMN TYPE
            columnMappings = EdmxMappingExtensions.GetBulkColumnMappings(context, tableName).ToList();
            // With caller settings, only the name map is rebuilt; no key names are derived on this
            // path.
            bulk.ColumnNameMapProperty = columnMappings.ToDictionary(_ => _.SourceColumn, _ => _.DestinationColumn);
        }

        ColumnMappingDirectionType directionMapping = ColumnMappingDirectionType.InputOutput;
        ColumnMappingDirectionType directionMappingKey = ColumnMappingDirectionType.Output;
        if (!bulk.AutoMapOutputDirection)
        {
            directionMapping = ColumnMappingDirectionType.Input;
            directionMappingKey = ColumnMappingDirectionType.None;
        }

        if (!schemaEntityType.IsTPT || schemaEntityType.BaseType == null)
        {
            if (schemaEntityType.IsTPC || schemaEntityType.IsTPH || schemaEntityType.Key.PropertyRefs.Any(_ => _.Property.StoreGeneratedPattern == "Identity"))
            {
                // Existing key mappings get directionMapping when SynchronizeKeepidentity is on or
                // the key is not an identity, otherwise directionMappingKey. Unmapped keys are not
                // added in this branch.
                if (schemaEntityType.Key != null)
                {
                    foreach (var propertyRef in schemaEntityType.Key.PropertyRefs)
                    {
                        var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = bulk.SynchronizeKeepidentity || propertyRef.Property.StoreGeneratedPattern != "Identity" ? directionMapping : directionMappingKey;
                        }
                    }
                }
                else
                {
                    // Without a key on this type, the root key is used, all its mappings get
                    // directionMapping, and missing ones are added.
                    var entityTypeRoot = schemaEntityType.BaseType;
                    while (entityTypeRoot.BaseType != null)
                    {
                        entityTypeRoot = entityTypeRoot.BaseType;
                    }

                    foreach (var propertyRef in entityTypeRoot.Key.PropertyRefs)
                    {
                        var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == propertyRef.Name);
                        if (columnMapping != null)
                        {
                            columnMapping.Direction = directionMapping;
                        }
                        else
                        {
                            ColumnMappingExtensions.Add(bulk.ColumnMappings, propertyRef.Name, propertyRef.Property.Name, directionMapping);
                        }
                    }
                }
            }
        }
        // set destination table name automatically
        if (string.IsNullOrEmpty(bulk.DestinationTableName))
        {
            // When the caller set no table name it comes from the fragment's store entity set, and
            // hasChanged resets it afterwards.
            hasChanged = true;
            bulk.DestinationTableName = schemaEntityType.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context);
        }

        // set batch timeout
        if (bulk.BatchTimeout == 0)
        {
            // Example: CommandTimeout 200 with ConnectionTimeout 15 gives a BatchTimeout of 200;
            // CommandTimeout 0 gives UseNoTimeout.
            if (context.Database.CommandTimeout.HasValue)
            {
                if (context.Database.CommandTimeout.Value != 0)
                {
                    bulk.BatchTimeout = Math.Max(120, context.Database.CommandTimeout.Value);
                    bulk.BatchTimeout = Math.Max(bulk.BatchTimeout, context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    bulk.UseNoTimeout = true;
                }
            }
        }

        // Swaps in this group's data, marks post-configuration done and lets the caller's callback
        // adjust bulk last.
        var oldDataSource = bulk.DataSource;
        bulk.DataSource = dataReader;
        bulk.PostConfigurationDone = true;
        bulk.AllowFallback = true;
        if (bulk.PostConfiguration != null)
            bulk.PostConfiguration(bulk);

        // Runs the synchronize; cleanup follows.
        bulk.BulkSynchronize();

        bulk.DataSource = oldDataSource;

        if (isClosed)
        {
            DbContextExtensions.CloseConnection(bulk.Connection, context);
        }

        // The DataTable read-back matches rows to entities by index, so list and table must keep
        // the same order and count.
        if (bulk.UseParallel)
        {
            var dataTable = (DataTable)dataReader;
            foreach (var columnMapping in bulk.ColumnMappings)
            {
                if (columnMapping.Direction == ColumnMappingDirectionType.Output || columnMapping.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var info = entityType.GetProperty(columnMapping.SourceName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        info.SetValue(list[i], dataTable.Rows[i][columnMapping.SourceName], null);
                    }
                }
            }
        }

        // Auto-added mappings and an auto-filled table name are removed so bulk is ready for the
        // next group.
        if (addColumnMapping)
            bulk.ColumnMappings.Clear();

        if (hasChanged)
            bulk.DestinationTableName = "";
    }

    /// <summary>
    /// Splits an update the same way as an insert: base-first TPT types, or one group per fragment
    /// of the root entity set.
    /// </summary>
    internal static void UpdateEntitiesInternal<T>(DbContext context, BulkOperation<T> bulk, IEnumerable<T> source) where T : class
    {
        List<T> list = EntityBufferHelper.ToList(source, 0);

        if (list.Count == 0)
            return;

        Type entityType = ObjectContext.GetObjectType(list[0].GetType());
        var entityTypeDbModel = ModelResourceExtensions.GetEntityType(context, entityType.Name);

        if (entityTypeDbModel.IsTPT)
        {
            foreach (var type in GetTypeHierarchy(context, list))
            {
                var subList = EntityBufferHelper.ToList(list.Where(x => type.Item1.IsAssignableFrom(ObjectContext.GetObjectType(x.GetType()))), list.Capacity);
                // The CLR type is passed, so the update uses the type's name to find the model
                // entity.
                BulkUpdateInternal(bulk, context, subList, true, type.Item1, null);
            }
            return;
        }

        while (entityTypeDbModel.BaseType != null)
        {
            entityTypeDbModel = entityTypeDbModel.BaseType;
        }

        entityTypeDbModel.EntitySet.EntitySetMapping.Fragments.ForEach(mappingFragment =>
        {
            var listFragment = EntityBufferHelper.ToList(list.Where(x => ObjectContext.GetObjectType(x.GetType()).Name == mappingFragment.Name), list.Capacity);
            BulkUpdateInternal(bulk, context, listFragment, true, null, null);
        });
    }

    public static void UpdateEntities<T>(BulkOperation<T> bulk, DbContext context, IEnumerable<T> source) where T : class
    {
        UpdateEntitiesInternal(context, bulk, source);
    }

    /// <summary>
    /// Runs one bulk update for a single group: graph-builder dispatch, the stored-procedure path,
    /// auto mappings with concurrency, identity and key flags, and an UpdateIfNotNull formula for
    /// columns flagged UseIsNullColumn. Unlike the insert, merge and synchronize paths it sets no
    /// key directions.
    /// </summary>
    internal static void BulkUpdateInternal<T>(BulkOperation<T> bulk, DbContext context, List<T> list, bool adjustedAndMapped, Type entityType = null, string tableName = null) where T : class
    {
        if (list.Count == 0)
            return;

        if (entityType == null && tableName == null)
            entityType = ObjectContext.GetObjectType(list[0].GetType());

        if (tableName == null)
            tableName = entityType.Name;

        bulk.EntityType = entityType;

        // Same graph dispatch as the merge path, through BulkUpdateCast made generic over
        // entityType; matching types apply the builder to bulk instead.
        if (bulk.IncludeGraphOperationBuilder != null)
        {
            if (entityType != typeof(T))
            {
                var method = typeof(PublicInternalBulkOperationManager).GetMethod("BulkUpdateCast", BindingFlags.Static | BindingFlags.Public);
                var genericMethod = method.MakeGenericMethod(entityType);
                genericMethod.Invoke(null, new object[] { bulk, context, list, adjustedAndMapped, entityType, tableName });
                return;
            }
            else
            {
                bulk.IncludeGraphOperationBuilder((BulkOperation)bulk);
            }
        }

        var schemaEntityType = DbContextDataExtensions.GetCachedModel(context).ConceptualModel.EntityTypes.Find(
            _ => _.Name == tableName);

        if (schemaEntityType == null)
            throw new Exception("Entity not found in model.");

        // A mapped update stored procedure with a non-empty store function name takes the whole
        // group and skips everything below.
        if (schemaEntityType.FunctionMapping != null && schemaEntityType.FunctionMapping.UpdateFunction != null && !string.IsNullOrEmpty(schemaEntityType.FunctionMapping.Update.StoreFunctionName))
        {
            FunctionBulkOperations.UpdateWithStoredProcedures(bulk, context, list, entityType);
            return;
        }
        bool isClosed = false;

        // isClosed records whether this call opened the connection, so only such a connection is
        // closed afterwards.
        if (bulk.Connection.State == ConnectionState.Closed)
        {
            isClosed = true;
            DbContextExtensions.OpenConnection(bulk.Connection, context);
        }

        object dataReader;

        // UseParallel builds a DataTable, which is kept for the read-back after the update;
        // otherwise a reader is built.
        if (bulk.UseParallel)
        {
            dataReader = entityType != null
                ? DbContextDataExtensions.ToDataTable<T>(context, list, entityType, false, true)
                : DbContextDataExtensions.ToDataTable<T>(context, list, tableName, false, true);
        }
        else
        {
            dataReader = entityType != null
                ? DbContextDataExtensions.ToDataReader<T>(context, list, entityType, false, true)
                : DbContextDataExtensions.ToDataReader<T>(context, list, tableName, false, true);
        }

        bool addColumnMapping = false;

        // Detection runs only when the caller gave no mappings or expressions; the added mappings
        // are cleared after the update.
        if (bulk.ColumnMappings.Count == 0 && bulk.ColumnInputExpression == null && bulk.ColumnInputOutputExpression == null)
        {
            //DETECT DESTINATION COLUMN NAME, TYPE
            addColumnMapping = true;
            var columnMappings = EdmxMappingExtensions.GetBulkColumnMappings(context, tableName).ToList();
            columnMappings.ForEach(_ => ColumnMappingExtensions.Add(bulk.ColumnMappings, _.SourceColumn, _.DestinationColumn));
            bulk.ColumnNameMapProperty = columnMappings.ToDictionary(_ => _.SourceColumn, _ => _.DestinationColumn);

            // Mapped concurrency columns are flagged and Input widened to InputOutput. Unmapped
            // ones are added with direction None and flagged.
            if (bulk.AllowConcurrency)
            {
                foreach (var scalarAccessor in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(_ => _.IsConcurrency))
                {
                    var columnMapping = bulk.ColumnMappings.FirstOrDefault(_ => _.DestinationName == scalarAccessor.ColumnName);

                    if (columnMapping != null)
                    {
                        columnMapping.IsConcurrencyColumn = true;
                        if (columnMapping.Direction == ColumnMappingDirectionType.Input)
                        {
                            columnMapping.Direction = ColumnMappingDirectionType.InputOutput;
                        }
                    }
                    else
                    {
                        bulk.ColumnMappings.Add(new ColumnMapping<T>(scalarAccessor.AccessorPath, scalarAccessor.ColumnName, ColumnMappingDirectionType.None)
                        {
                            IsConcurrencyColumn = true,
                        }
                        );
                    }
                }
            }

            // Identity flags are set by accessor path on existing mappings only.
            foreach (var scalarAccessor in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(_ => _.IsIdentity))
            {
                var columnMapping = bulk.ColumnMappings.Find(_ => _.SourceName == scalarAccessor.AccessorPath);
                if (columnMapping != null)
                {
                    columnMapping.IsIdentity = true;
                }
            }

            // Detect primary key
            if (bulk.ColumnPrimaryKeyExpression == null)
            {
                // Keys come from the root type and are marked only when every one of them is
                // mapped.
                var entityTypeRoot = schemaEntityType;
                while (entityTypeRoot.BaseType != null)
                {
                    entityTypeRoot = entityTypeRoot.BaseType;
                }
                if (entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey).All(_ => bulk.ColumnMappings.Exists(mapping => mapping.SourceName == _.Name)))
                {
                    foreach (var property in entityTypeRoot.Properties.Where(_ => _.IsPrimaryKey))
                    {
                        bulk.ColumnMappings.Find(_ => _.SourceName == property.Name).IsPrimaryKey = true;
                    }
                }
            }
        }
        else
        {
            //DETECT DESTINATION COLUMN TYPE
            var columnMappings = EdmxMappingExtensions.GetBulkColumnMappings(context, tableName);
            // With caller settings, only the name map is refreshed for this type.
            bulk.ColumnNameMapProperty = columnMappings.ToList().ToDictionary(_ => _.SourceColumn, _ => _.DestinationColumn);
        }

        // A TPT type with a column input expression switches on IgnoreNestedErrors, which stays
        // set on bulk after this call.
        if (bulk.ColumnInputExpression != null && schemaEntityType.IsTPT)
        {
            bulk.IgnoreNestedErrors = true;
        }

        // This runs for both auto and caller-supplied mappings. A column whose accessor has
        // UseIsNullColumn gets the UpdateIfNotNull formula, matched by destination column name;
        // such a column with no mapping is skipped.
        foreach (var scalarAccessor in schemaEntityType.EntityTypeMapping.MappingFragment.ScalarAccessors.Where(_ => _.UseIsNullColumn))
        {
            var columnMapping = bulk.ColumnMappings.Find(_ => _.DestinationName == scalarAccessor.ColumnName);
            if (columnMapping != null)
            {
                columnMapping.FormulaType = ColumnMappingFormulaType.UpdateIfNotNull;
            }
        }

        // set destination table name automatically
        bool hasChanged = false;
        if (string.IsNullOrEmpty(bulk.DestinationTableName))
        {
            // Filled in from the fragment's store entity set when unset, and reset to an empty
            // string after the update.
            hasChanged = true;
            bulk.DestinationTableName = schemaEntityType.EntityTypeMapping.MappingFragment.StoreEntitySet.GetDestinationTableName(context);
        }

        // set batch timeout
        if (bulk.BatchTimeout == 0)
        {
            // The timeout is the largest of 120, CommandTimeout and ConnectionTimeout, or no
            // timeout when CommandTimeout is 0; a null CommandTimeout leaves BatchTimeout at 0.
            if (context.Database.CommandTimeout.HasValue)
            {
                if (context.Database.CommandTimeout.Value != 0)
                {
                    bulk.BatchTimeout = Math.Max(120, context.Database.CommandTimeout.Value);
                    bulk.BatchTimeout = Math.Max(bulk.BatchTimeout, context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    bulk.UseNoTimeout = true;
                }
            }
        }

        // The caller's DataSource is swapped for this group's data and restored after BulkUpdate
        // returns.
        var oldDataSource = bulk.DataSource;
        bulk.DataSource = dataReader;
        bulk.PostConfigurationDone = true;
        bulk.AllowFallback = true;
        if (bulk.PostConfiguration != null)
            bulk.PostConfiguration(bulk);

        // Runs the update with the mappings and formulas prepared above.
        bulk.BulkUpdate();

        bulk.DataSource = oldDataSource;

        if (isClosed)
        {
            DbContextExtensions.CloseConnection(bulk.Connection, context);
        }

        // Only Output and InputOutput mappings are copied back, by row index. With no
        // key-direction step here, they include concurrency columns widened above and any caller
        // mappings with those directions.
        if (bulk.UseParallel)
        {
            var dataTable = (DataTable)dataReader;
            foreach (var columnMapping in bulk.ColumnMappings)
            {
                if (columnMapping.Direction == ColumnMappingDirectionType.Output || columnMapping.Direction == ColumnMappingDirectionType.InputOutput)
                {
                    var info = entityType.GetProperty(columnMapping.SourceName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    for (int i = 0; i < dataTable.Rows.Count; i++)
                    {
                        info.SetValue(list[i], dataTable.Rows[i][columnMapping.SourceName], null);
                    }
                }
            }
        }

        // Clears only the mappings this call added, and resets the table name only if it was
        // filled in here.
        if (addColumnMapping)
            bulk.ColumnMappings.Clear();

        if (hasChanged)
            bulk.DestinationTableName = "";
    }

    /// <summary>
    /// Returns the model-mapped types of the list's entities, each with its conceptual entity type,
    /// in base-first order with each type listed once. Example: Cat and Dog both deriving from
    /// Animal give [Animal, Cat, Dog], or [Animal, Dog, Cat] depending on the order of distinct
    /// types. The delete path reverses this order.
    /// </summary>
    internal static List<Tuple<Type, SchemaEntityType>> GetTypeHierarchy<T>(DbContext context, List<T> list) where T : class
    {
        // Distinct runtime types of the entities, with proxy types mapped back to entity classes,
        // so each concrete type is walked only once.
        var baseList = EntityBufferHelper.ToList(list.Select(_ => ObjectContext.GetObjectType(_.GetType())).Distinct(), list.Capacity);
        var dbModel = DbContextDataExtensions.GetCachedModel(context);
        var listSubType = new List<Tuple<Type, SchemaEntityType>>();
        // Tracks types already emitted, so a base shared by several concrete types appears once
        // and at its first position.
        var hashsetType = new HashSet<Type>();

        foreach (var type in baseList)
        {
            var entityType = type;
            var localListSubType = new List<Tuple<Type, SchemaEntityType>>();

            // Walks up the CLR base chain, keeping only types whose simple Name exists in the
            // conceptual model; System.Object and unmapped bases drop out. Matching is by simple
            // name only.
            while (entityType != null)
            {
                if (DbContextDataExtensions.GetCachedModel(context).ConceptualModel.EntityTypesByName.ContainsKey(entityType.Name))
                {
                    localListSubType.Add(new Tuple<Type, SchemaEntityType>(entityType, dbModel.ConceptualModel.EntityTypesByName[entityType.Name]));
                }
                entityType = entityType.BaseType;
            }
            // The walk collects derived-first, so reversing puts each chain in base-first order,
            // e.g. [Cat, Animal] becomes [Animal, Cat].
            localListSubType.Reverse();

            foreach (var value in localListSubType)
            {
                // Skips types already added by an earlier chain. In the example, Animal from the
                // Dog chain is skipped and only Dog is appended.
                if (!hashsetType.Contains(value.Item1))
                {
                    hashsetType.Add(value.Item1);
                    listSubType.Add(value);
                }
            }
        }

        // Insert, merge, synchronize and update use this order as is, so base rows are handled
        // before derived rows; the delete path reverses it.
        return listSubType;
    }
}
