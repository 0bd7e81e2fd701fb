/*
 * Carries out bulk delete, insert, merge and update by working directly on entity objects in the
 * table that the connection's GetTable returns. Each Build*Footer override hands the batch to a
 * *Rows method, which advances context.RowIndex once per source row. It then uses
 * GetAllByPrimaryKeys to fetch matching entities through a compiled Where chain, and calls the
 * table's Delete, Insert or Update, each found by reflection. Values move between rows and
 * entities through the connection's converter. When UseAudit is set, entries go into AuditBag, and
 * OutputColumns are written back through context.ColumnIndex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Threading;
using Z.BulkOperations;
using Z.BulkOperations.Internal.InformationSchema;

/// <summary>
/// Every member reaches the connection, table and converter through reflection or dynamic binding.
/// A missing field, method or property therefore surfaces at run time, for example as a
/// NullReferenceException, a RuntimeBinderException or an InvalidOperationException from Single,
/// rather than at compile time.
/// </summary>
internal class BulkOperationHandler : BulkOperationExecutor
{
    /// <summary>
    /// Open generic Queryable.Where, picked by name and a parameter count of two. Because it is a
    /// static field, it is resolved once when the type is first used. GetAllByPrimaryKeys closes it
    /// over the entity type with MakeGenericMethod on every call.
    /// </summary>
    public static MethodInfo WhereMethod = typeof(Queryable).GetMethods().First(i => i.Name == "Where" && i.GetParameters().Length == 2);

    #region Method

    /// <summary>
    /// Turns a value read from an entity back into the row's form. It follows the connection's
    /// "container" field to that object's "converter" field and calls
    /// ConvertClrObjectReverse(value, type) on it. If the converter has no public method of that
    /// name, the value is returned unchanged. If either field is absent, GetField returns null and
    /// the chained GetValue throws NullReferenceException.
    /// </summary>
    public static object ConvertValueReverse(BulkOperationContext context, object value, Type type)
    {
        var connection = context.Operation.Connection;

        var connectionAdapter = connection.GetType().GetField("container", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
        var converter = connectionAdapter.GetType().GetField("converter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connectionAdapter);
        var methodConvert = converter.GetType().GetMethod("ConvertClrObjectReverse");

        if (methodConvert != null)
        {
            return methodConvert.Invoke(converter, new object[] { value, type });
        }

        return value;
    }

    /// <summary>
    /// Forward direction of ConvertValueReverse, used before values are put into an entity. It
    /// follows the same container and converter path, but ConvertClrObject is invoked with no
    /// fallback, so a converter without that method makes this throw instead of passing the value
    /// through.
    /// </summary>
    public static object ConvertClrValue(BulkOperationContext context, object value, Type type)
    {
        var connection = context.Operation.Connection;

        var connectionAdapter = connection.GetType().GetField("container", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connection);
        var converter = connectionAdapter.GetType().GetField("converter", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(connectionAdapter);
        var method = converter.GetType().GetMethod("ConvertClrObject");

        return method.Invoke(converter, new object[] { value, type });
    }

    /// <summary>
    /// Returns every entity whose primary-key properties equal the key values of the row RowIndex
    /// currently points at, so callers must call MoveNext first. For keys Id=5 and TenantId=2 the
    /// query becomes Where(x =&gt; x.Id == 5).Where(x =&gt; x.TenantId == 2). The filtered query
    /// and the transaction then go to the table's Execute method. With no primary keys configured,
    /// no filter is added and every entity comes back.
    /// </summary>
    public static List<object> GetAllByPrimaryKeys(BulkOperationContext context, object effortTable, Type genericType, object transaction)
    {
        var bulkOperation = context.Operation;

        var whereMethod = WhereMethod.MakeGenericMethod(new[] { genericType });
        var executeMethod = effortTable.GetType().GetMethod("Execute", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

        // x
        var parameter = Expression.Parameter(typeof(object));

        // The table arrives as object, so it is cast to IQueryable<T> to give the first Where its
        // source.
        Expression bodyExpression = Expression.Convert(parameter, typeof(IQueryable<>).MakeGenericType(genericType));

        foreach (ColumnMapping2 primaryKeySetting in bulkOperation.Config.PrimaryKeys)
        {
            object value = context.RowIndex.GetValue(primaryKeySetting.Source);

            // x.{property value} == {column value}
            var parameterExpression = Expression.Parameter(genericType, "x");
            // The property or field is looked up on T by the mapping's DestinationName; a name
            // with no match makes Expression.PropertyOrField throw ArgumentException.
            MemberExpression leftExpression = Expression.PropertyOrField(parameterExpression, primaryKeySetting.DestinationName);
            // The raw row value is used without ConvertClrValue. Expression.Constant requires it
            // to fit the property's type, or to be null for a nullable or reference type,
            // otherwise it throws ArgumentException.
            var rightExpression = Expression.Constant(value, leftExpression.Type);
            var equalExpression = Expression.Equal(leftExpression, rightExpression);
            var exp = Expression.Lambda(equalExpression, parameterExpression);

            // x.Where(x => x.{property value} == {column value})
            bodyExpression = Expression.Call(null, whereMethod, bodyExpression, exp);
        }

        // The lambda is compiled on every call, that is once per source row. Invoking it only
        // composes the deferred query; nothing is read until Execute runs it.
        var queryableEffortTable = (IQueryable)Expression.Lambda<Func<object, object>>(bodyExpression, parameter).Compile()(effortTable);

        // Execute is searched among public and non-public instance methods. ToList copies the
        // results, so callers can delete or update those entities while looping over the list
        // without changing what they iterate.
        return ((IEnumerable)executeMethod.Invoke(effortTable, new[] { queryableEffortTable, transaction })).Cast<object>().ToList();
    }

    public void OnBeforeBulkOperation(BulkOperation bulkOperation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for bulkOperation.DelayInterval; the context argument is not read.
    /// </summary>
    public void PauseBetweenBatches(BulkOperationContext context, BulkOperation bulkOperation)
    {
        Thread.Sleep(bulkOperation.DelayInterval);
    }

    /// <summary>
    /// Turns each row of a result table into an AuditEntry in bulkOperation.AuditBag, with the kind
    /// chosen from the "$action" column. Column values are read by suffix: for a destination column
    /// Price, the new value is in "Price_zzzinserted" and the old one in "Price_zzzdeleted". The
    /// table must therefore carry those columns for every column in the config set each branch
    /// walks.
    /// </summary>
    public void BuildAuditEntries(BulkOperation bulkOperation, DataTable dt)
    {
        foreach (DataRow row in dt.Rows)
        {
            AuditEntry auditEntry = null;

            var action = row["$action"].ToString();

            // Action strings are compared exactly and case-sensitively.
            if (action == "INSERT")
            {
                // Date is local time from DateTime.Now, taken separately for each row.
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Config.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>()
                };

                // Insert entries walk InsertedColumns and set only NewValue.
                foreach (ColumnMapping2 column in bulkOperation.Config.InsertedColumns)
                {
                    var value = row[column.DestinationName + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.DestinationName,
                        NewValue = value,
                    });
                }
            }
            else if (action == "UPDATE")
            {
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Config.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Update,
                    Values = new List<AuditEntryItem>()
                };

                // Update entries pair both suffixes per column, but walk DeletedColumns, so only
                // columns in that set are audited.
                foreach (ColumnMapping2 column in bulkOperation.Config.DeletedColumns)
                {
                    var oldValue = row[column.DestinationName + "_zzzdeleted"];
                    var newValue = row[column.DestinationName + "_zzzinserted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.DestinationName,
                        OldValue = oldValue,
                        NewValue = newValue,
                    });
                }
            }
            else if (action == "DELETE")
            {
                auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Config.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Delete,
                    Values = new List<AuditEntryItem>(),
                };

                // Delete entries also walk DeletedColumns and set only OldValue.
                foreach (ColumnMapping2 column in bulkOperation.Config.DeletedColumns)
                {
                    var value = row[column.DestinationName + "_zzzdeleted"];

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = column.DestinationName,
                        OldValue = value,
                    });
                }
            }

            bulkOperation.AuditBag.Add(auditEntry);
        }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Each execution scope is a new ConfiguredConnectionOpener built from the operation, returned
    /// typed as ConnectionHolder.
    /// </summary>
    public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
    {
        return new ConfiguredConnectionOpener(context.Operation);
    }

    #endregion

    #region Delete

    /// <summary>
    /// For each source row in the batch, deletes every table entity whose primary keys match that
    /// row. When UseAudit is set, the entity's DeletedColumns values are audited before it is
    /// removed. Rows that match nothing are passed over without error.
    /// </summary>
    protected internal void DeleteRows(BulkOperationContext context, DbCommand command)
    {
        var bulkOperation = context.Operation;

        dynamic connection = bulkOperation.Connection;

        dynamic tableDefinition = context.Operation.Config.Table.Definition;

        // connection and tableDefinition are dynamic, so GetTable is bound at run time against the
        // actual connection type.
        dynamic effortTable = connection.GetTable(tableDefinition);

        var expression = ((IQueryable)effortTable).Expression;

        // The table type's first generic argument is taken as the entity type T, used both for the
        // Where chain and to pick the Delete overload.
        Type genericType = ((object)effortTable).GetType().GetGenericArguments()[0];

        // Single demands exactly one public Delete taking T plus one more parameter; finding none
        // or several throws InvalidOperationException.
        var deleteMethod = ((object)effortTable).GetType().GetMethods().Single(i => i.Name == "Delete" && i.GetParameters().Length == 2 && i.GetParameters()[0].ParameterType == genericType);

        object transaction = null;

        // The command's transaction is passed on as is, unless its type has a public
        // InternalTransaction property, in which case that inner object goes to the table instead.
        // With no transaction, null is passed.
        if (command.Transaction != null)
        {
            transaction = command.Transaction;

            PropertyInfo propertyInformation = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);

            if (propertyInformation != null)
            {
                transaction = propertyInformation.GetValue(command.Transaction, null);
            }
        }

        // Runs StartOrdinal - EndOrdinal + 1 times: EndOrdinal 0 and StartOrdinal 9 give 10 rows,
        // and EndOrdinal above StartOrdinal gives none. index itself is never read; the current
        // row comes from RowIndex, which each pass advances by one.
        for (int index = context.EndOrdinal; index <= context.StartOrdinal; index++)
        {
            // MoveNext must come before GetAllByPrimaryKeys, which reads the keys from the current
            // row.
            context.RowIndex.MoveNext();

            dynamic allItems = GetAllByPrimaryKeys(context, effortTable, genericType, transaction);

            if (allItems.Count > 0)
            {
                foreach (var item in allItems)
                {
                    // The entry is added to AuditBag before its values are filled; it is the same
                    // object that is then filled through the reference.
                    if (bulkOperation.UseAudit)
                    {
                        var auditEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Config.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Delete,
                            Values = new List<AuditEntryItem>(),
                        };
                        bulkOperation.AuditBag.Add(auditEntry);

                        foreach (ColumnMapping2 setting in bulkOperation.Config.DeletedColumns)
                        {
                            // Values come from the entity's public property named DestinationName
                            // and are read before deletion, so they record what is removed.
                            var value = item.GetType().GetProperty(setting.DestinationName).GetValue(item, null);

                            auditEntry.Values.Add(new AuditEntryItem
                            {
                                ColumnName = setting.DestinationName,
                                OldValue = value,
                            });
                        }
                    }

                    // allItems is a list copied by ToList, so removing the entity from the table
                    // does not change what this loop iterates.
                    deleteMethod.Invoke(effortTable, new object[] { item, transaction });
                }
            }
        }
    }

    #endregion

    #region Insert

    /// <summary>
    /// Builds one entity per source row from the table's column list and inserts it. Afterwards it
    /// may audit the entity and copy OutputColumns values back through ColumnIndex. No key lookup
    /// is done here, so nothing checks whether an entity with the same key already exists.
    /// </summary>
    protected internal void InsertRows(BulkOperationContext context, DbCommand command)
    {
        var bulkOperation = context.Operation;

        dynamic connection = bulkOperation.Connection;

        dynamic tableDefinition = context.Operation.Config.Table.Definition;

        dynamic effortTable = connection.GetTable(tableDefinition);

        // Only the name and the parameter count are matched; Single throws unless exactly one
        // two-parameter Insert exists.
        var insertMethod = ((object)effortTable).GetType().GetMethods().Single(i => i.Name == "Insert" && i.GetParameters().Length == 2);

        // EntityInitializer turns an object[] laid out in table column order into an entity, which
        // is why values below are filled by column position.
        var entityInitializer = (Func<object[], object>)tableDefinition.EntityInitializer;

        Table table = context.Operation.Config.Table;

        object transaction = null;

        // Only the InternalTransaction of the command's transaction is used. If the transaction
        // type has no such public property, null goes to Insert.
        if (command.Transaction != null)
        {
            PropertyInfo propertyInformation = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);

            if (propertyInformation != null)
            {
                transaction = propertyInformation.GetValue(command.Transaction, null);
            }
        }

        for (int index = context.EndOrdinal; index <= context.StartOrdinal; index++)
        {
            context.RowIndex.MoveNext();

            // A fresh array is made per row, so an unmapped column that is not IsNullable stays
            // null.
            var values = new object[table.Columns.Count];

            for (int i = 0; i < table.Columns.Count; i++)
            {
                var column = table.Columns[i];

                // Mappings are matched to columns by DestinationName; SingleOrDefault throws if
                // two mappings name the same column.
                var mapping = bulkOperation.Config.AllMappings.SingleOrDefault(x => x.DestinationName == column.Name);

                if (mapping != null)
                {
                    object value = context.RowIndex.GetValue(mapping.Source);
                    // The row value is converted to the column's ClrType through the connection's
                    // converter before the entity is built.
                    value = ConvertClrValue(context, value, column.ClrType);
                    values[i] = value;
                }
                else if (column.IsNullable)
                {
                    // Unmapped IsNullable columns get a zero boxed as their ClrType when it is one
                    // of the six integer types tested; for example, long gives 0L rather than an
                    // int 0. Any other ClrType, or none, gets an int 0.
                    if (column.ClrType != null)
                    {
                        if (column.ClrType == typeof(int))
                        {
                            values[i] = 0;
                        }
                        else if (column.ClrType == typeof(uint))
                        {
                            values[i] = 0u;
                        }
                        else if (column.ClrType == typeof(long))
                        {
                            values[i] = 0L;
                        }
                        else if (column.ClrType == typeof(ulong))
                        {
                            values[i] = 0ul;
                        }
                        else if (column.ClrType == typeof(short))
                        {
                            values[i] = (short)0;
                        }
                        else if (column.ClrType == typeof(ushort))
                        {
                            values[i] = (ushort)0;
                        }
                        else
                        {
                            values[i] = 0;
                        }
                    }
                    else
                    {
                        values[i] = 0;
                    }
                }
            }

            var entity = entityInitializer(values);

            // The values audited and output below are read from this same entity after Insert has
            // returned.
            insertMethod.Invoke(effortTable, new object[] { entity, transaction });

            if (bulkOperation.UseAudit)
            {
                var auditEntry = new AuditEntry
                {
                    TableName = bulkOperation.Config.DestinationTableName,
                    Date = DateTime.Now,
                    Action = AuditActionType.Insert,
                    Values = new List<AuditEntryItem>(),
                };
                bulkOperation.AuditBag.Add(auditEntry);

                // Audited insert values come from DeletedColumns, read as public properties of the
                // new entity, and only NewValue is set.
                foreach (ColumnMapping2 setting in bulkOperation.Config.DeletedColumns)
                {
                    var value = entity.GetType().GetProperty(setting.DestinationName).GetValue(entity, null);

                    auditEntry.Values.Add(new AuditEntryItem
                    {
                        ColumnName = setting.DestinationName,
                        NewValue = value,
                    });
                }
            }

            // Each output column is read from the entity and converted back to the column's
            // ClrType with ConvertValueReverse. It is then stored through ColumnIndex.SetValue
            // under the mapping's Source, with no row index passed.
            if (bulkOperation.Config.OutputColumns.Count > 0)
            {
                foreach (ColumnMapping2 setting in bulkOperation.Config.OutputColumns)
                {
                    var property = entity.GetType().GetProperty(setting.DestinationName);
                    var convertedValue = ConvertValueReverse(context, property.GetValue(entity, null), setting.Column.ClrType);

                    context.ColumnIndex.SetValue(setting.Source, convertedValue);
                }
            }
        }
    }

    #endregion

    #region Merge

    /// <summary>
    /// Upsert per source row. When GetAllByPrimaryKeys finds entities, each is updated the same way
    /// as in UpdateRows; when it finds none, a new entity is built and inserted the same way as in
    /// InsertRows. Audit entries are of kind Update or Insert to match, and OutputColumns are
    /// written back in both branches.
    /// </summary>
    protected internal void MergeRows(BulkOperationContext context, DbCommand command)
    {
        var bulkOperation = context.Operation;

        dynamic connection = bulkOperation.Connection;

        dynamic tableDefinition = context.Operation.Config.Table.Definition;

        dynamic effortTable = connection.GetTable(tableDefinition);

        var expression = ((IQueryable)effortTable).Expression;

        Type genericType = ((object)effortTable).GetType().GetGenericArguments()[0];

        var entityInitializer = (Func<object[], object>)tableDefinition.EntityInitializer;

        Table table = context.Operation.Config.Table;

        // Update must take T as its first parameter, while Insert is matched on parameter count
        // alone; Single throws unless each has exactly one match.
        var updateMethod = ((object)effortTable).GetType().GetMethods().Single(i => i.Name == "Update" && i.GetParameters().Length == 2 && i.GetParameters()[0].ParameterType == genericType);

        var insertMethod = ((object)effortTable).GetType().GetMethods().Single(i => i.Name == "Insert" && i.GetParameters().Length == 2);

        object transaction = null;

        if (command.Transaction != null)
        {
            PropertyInfo propertyInformation = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);

            if (propertyInformation != null)
            {
                transaction = propertyInformation.GetValue(command.Transaction, null);
            }
        }

        for (int index = context.EndOrdinal; index <= context.StartOrdinal; index++)
        {
            context.RowIndex.MoveNext();

            // The result of the key lookup picks the branch: Count > 0 updates the matches,
            // otherwise the else branch inserts.
            dynamic allItems = GetAllByPrimaryKeys(context, effortTable, genericType, transaction);

            if (allItems.Count > 0)
            {
                foreach (var item in allItems)
                {
                    AuditEntry auditEntry = null;

                    if (bulkOperation.UseAudit)
                    {
                        auditEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Config.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>(),
                        };
                        bulkOperation.AuditBag.Add(auditEntry);

                        // Old values are captured here, before UpdateColumns overwrite the
                        // entity's properties.
                        foreach (ColumnMapping2 setting in bulkOperation.Config.DeletedColumns)
                        {
                            var oldValue = item.GetType().GetProperty(setting.DestinationName).GetValue(item, null);

                            auditEntry.Values.Add(new AuditEntryItem
                            {
                                ColumnName = setting.DestinationName,
                                OldValue = oldValue,
                            });
                        }
                    }

                    // UpdateColumns values are converted to each column's ClrType and set by
                    // property name, public or not. A missing property makes GetProperty return
                    // null, and the SetValue call then throws.
                    foreach (ColumnMapping2 setting in bulkOperation.Config.UpdateColumns)
                    {
                        object value = context.RowIndex.GetValue(setting.Source);
                        value = ConvertClrValue(context, value, setting.Column.ClrType);

                        item.GetType().GetProperty(setting.DestinationName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(item, value, null);
                    }

                    // Update receives the same object whose properties were just set.
                    updateMethod.Invoke(effortTable, new object[] { item, transaction });

                    if (bulkOperation.UseAudit)
                    {
                        // NewValue is written by position j, which lines up with the OldValue
                        // items because both loops walk DeletedColumns in the same order.
                        // auditEntry is non-null here because this block has the same UseAudit
                        // guard as the one that created it.
                        for (int j = 0; j < bulkOperation.Config.DeletedColumns.Count; j++)
                        {
                            var setting = bulkOperation.Config.DeletedColumns[j];
                            var newValue = item.GetType().GetProperty(setting.DestinationName).GetValue(item, null);

                            auditEntry.Values[j].NewValue = newValue;
                        }
                    }

                    if (bulkOperation.Config.OutputColumns.Count > 0)
                    {
                        foreach (ColumnMapping2 setting in bulkOperation.Config.OutputColumns)
                        {
                            var property = item.GetType().GetProperty(setting.DestinationName);
                            var convertedValue = ConvertValueReverse(context, property.GetValue(item, null), setting.Column.ClrType);

                            context.ColumnIndex.SetValue(setting.Source, convertedValue);
                        }
                    }
                }
            }
            else
            {
                // No match was found, so values are assembled by column position as in InsertRows,
                // including typed zeros for unmapped IsNullable columns.
                var values = new object[table.Columns.Count];

                for (int i = 0; i < table.Columns.Count; i++)
                {
                    var column = table.Columns[i];

                    var mapping = bulkOperation.Config.AllMappings.SingleOrDefault(x => x.DestinationName == column.Name);

                    if (mapping != null)
                    {
                        object value = context.RowIndex.GetValue(mapping.Source);
                        value = ConvertClrValue(context, value, column.ClrType);
                        values[i] = value;
                    }
                    else if (column.IsNullable)
                    {
                        if (column.ClrType != null)
                        {
                            if (column.ClrType == typeof(int))
                            {
                                values[i] = 0;
                            }
                            else if (column.ClrType == typeof(uint))
                            {
                                values[i] = 0u;
                            }
                            else if (column.ClrType == typeof(long))
                            {
                                values[i] = 0L;
                            }
                            else if (column.ClrType == typeof(ulong))
                            {
                                values[i] = 0ul;
                            }
                            else if (column.ClrType == typeof(short))
                            {
                                values[i] = (short)0;
                            }
                            else if (column.ClrType == typeof(ushort))
                            {
                                values[i] = (ushort)0;
                            }
                            else
                            {
                                values[i] = 0;
                            }
                        }
                        else
                        {
                            values[i] = 0;
                        }
                    }
                }

                var entity = entityInitializer(values);

                insertMethod.Invoke(effortTable, new object[] { entity, transaction });

                if (bulkOperation.UseAudit)
                {
                    var insertAuditEntry = new AuditEntry
                    {
                        TableName = bulkOperation.Config.DestinationTableName,
                        Date = DateTime.Now,
                        Action = AuditActionType.Insert,
                        Values = new List<AuditEntryItem>(),
                    };
                    bulkOperation.AuditBag.Add(insertAuditEntry);

                    foreach (ColumnMapping2 setting in bulkOperation.Config.DeletedColumns)
                    {
                        var newValue = entity.GetType().GetProperty(setting.DestinationName).GetValue(entity, null);

                        insertAuditEntry.Values.Add(new AuditEntryItem
                        {
                            ColumnName = setting.DestinationName,
                            NewValue = newValue,
                        });
                    }
                }

                if (bulkOperation.Config.OutputColumns.Count > 0)
                {
                    foreach (ColumnMapping2 setting in bulkOperation.Config.OutputColumns)
                    {
                        var property = entity.GetType().GetProperty(setting.DestinationName);
                        var convertedValue = ConvertValueReverse(context, property.GetValue(entity, null), setting.Column.ClrType);

                        context.ColumnIndex.SetValue(setting.Source, convertedValue);
                    }
                }
            }
        }
    }

    #endregion

    #region Update

    /// <summary>
    /// Updates every entity matching each source row's primary keys with that row's UpdateColumns
    /// values; rows without a match are skipped and nothing is inserted. With UseAudit, each entity
    /// gets one Update entry holding its DeletedColumns values before and after the change.
    /// </summary>
    protected internal void UpdateRows(BulkOperationContext context, DbCommand command)
    {
        var bulkOperation = context.Operation;

        dynamic connection = bulkOperation.Connection;

        dynamic tableDefinition = context.Operation.Config.Table.Definition;

        dynamic effortTable = connection.GetTable(tableDefinition);

        var expression = ((IQueryable)effortTable).Expression;

        Type genericType = ((object)effortTable).GetType().GetGenericArguments()[0];

        var updateMethod = ((object)effortTable).GetType().GetMethods().Single(i => i.Name == "Update" && i.GetParameters().Length == 2 && i.GetParameters()[0].ParameterType == genericType);

        object transaction = null;

        if (command.Transaction != null)
        {
            PropertyInfo propertyInformation = command.Transaction.GetType().GetProperty("InternalTransaction", BindingFlags.Public | BindingFlags.Instance);

            if (propertyInformation != null)
            {
                transaction = propertyInformation.GetValue(command.Transaction, null);
            }
        }

        // Same row-count rule as DeleteRows: StartOrdinal - EndOrdinal + 1 passes, each advancing
        // RowIndex once before the key lookup.
        for (int index = context.EndOrdinal; index <= context.StartOrdinal; index++)
        {
            context.RowIndex.MoveNext();

            dynamic allItems = GetAllByPrimaryKeys(context, effortTable, genericType, transaction);

            if (allItems.Count > 0)
            {
                foreach (var item in allItems)
                {
                    AuditEntry auditEntry = null;

                    if (bulkOperation.UseAudit)
                    {
                        auditEntry = new AuditEntry
                        {
                            TableName = bulkOperation.Config.DestinationTableName,
                            Date = DateTime.Now,
                            Action = AuditActionType.Update,
                            Values = new List<AuditEntryItem>(),
                        };
                        bulkOperation.AuditBag.Add(auditEntry);

                        foreach (ColumnMapping2 setting in bulkOperation.Config.DeletedColumns)
                        {
                            var oldValue = item.GetType().GetProperty(setting.DestinationName).GetValue(item, null);

                            auditEntry.Values.Add(new AuditEntryItem
                            {
                                ColumnName = setting.DestinationName,
                                OldValue = oldValue,
                            });
                        }
                    }

                    // Values are set on the fetched entity and only then passed to Update. If
                    // Update throws, the properties already set stay set on that object.
                    foreach (ColumnMapping2 setting in bulkOperation.Config.UpdateColumns)
                    {
                        object value = context.RowIndex.GetValue(setting.Source);
                        value = ConvertClrValue(context, value, setting.Column.ClrType);

                        item.GetType().GetProperty(setting.DestinationName, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).SetValue(item, value, null);
                    }

                    updateMethod.Invoke(effortTable, new object[] { item, transaction });

                    if (bulkOperation.UseAudit)
                    {
                        // Reading back after Update records whatever the entity holds once Update
                        // has returned.
                        for (int j = 0; j < bulkOperation.Config.DeletedColumns.Count; j++)
                        {
                            var setting = bulkOperation.Config.DeletedColumns[j];
                            var newValue = item.GetType().GetProperty(setting.DestinationName).GetValue(item, null);

                            auditEntry.Values[j].NewValue = newValue;
                        }
                    }

                    if (bulkOperation.Config.OutputColumns.Count > 0)
                    {
                        foreach (ColumnMapping2 setting in bulkOperation.Config.OutputColumns)
                        {
                            var property = item.GetType().GetProperty(setting.DestinationName);
                            var convertedValue = ConvertValueReverse(context, property.GetValue(item, null), setting.Column.ClrType);

                            context.ColumnIndex.SetValue(setting.Source, convertedValue);
                        }
                    }
                }
            }
        }
    }

    #endregion

    /// <summary>
    /// Returns the first index whose ColumnNames contain every primary-key DestinationName. Extra
    /// columns in the index do not prevent a match, and with no primary keys configured the first
    /// index matches. A matching index that is not IsPrimaryKey throws at once instead of the
    /// search moving on. For keys {Id}, indexes [IX(Id, Name) non-primary, PK(Id)] throw on IX,
    /// while [IX(Name), PK(Id)] return PK.
    /// </summary>
    protected internal IndexInfo FindPrimaryKeyIndex(BulkOperationContext context)
    {
        foreach (IndexInfo index in context.Operation.Config.Table.Indexes)
        {
            bool isMatch = true;

            foreach (ColumnMapping2 primaryKey in context.Operation.Config.PrimaryKeys)
            {
                // isMatch is overwritten for each key, and the break stops at the first missing
                // key, so it ends true only when every key is present.
                isMatch = index.ColumnNames.Contains(primaryKey.DestinationName);

                if (!isMatch)
                {
                    break;
                }
            }

            if (isMatch)
            {
                if (!index.IsPrimaryKey)
                {
                    throw new Exception("Only unique index are supported at this moment.");
                }

                return index;
            }
        }

        // Reached when no index covers all the keys, including when Indexes is empty.
        throw new Exception("No index found for the primary keys.");
    }

    /// <summary>
    /// Copies output values from a result table back into the caller's rows. "DRALAVEL_Index" gives the
    /// position of the source row each result row belongs to.
    /// </summary>
    internal void ApplyInsertedValues(BulkOperationContext context, DataTable dt)
    {
        var bulkOperation = context.Operation;

        foreach (DataRow row in dt.Rows)
        {
            // Convert.ToInt32 accepts any numeric type in this column; a DBNull there makes it
            // throw InvalidCastException.
            int rowIndex = Convert.ToInt32(row["DRALAVEL_Index"]);

            foreach (ColumnMapping2 setting in bulkOperation.Config.OutputColumns)
            {
                var value = row[setting.DestinationName + "_zzzinserted"];
                // Values are copied unconverted, DBNull included, into the row at rowIndex. If two
                // result rows share an index, the later one wins.
                context.ColumnIndex.SetValue(rowIndex, setting.Source, value);
            }
        }
    }

    /// <summary>
    /// Each footer override hands the whole batch to the matching *Rows method. The command is
    /// consulted only for its Transaction, and nothing is written to its text or parameters.
    /// </summary>
    public override void BuildDeleteFooter(BulkOperationContext context, DbCommand command)
    {
        DeleteRows(context, command);
    }

    public override void BuildInsertFooter(BulkOperationContext context, DbCommand command)
    {
        InsertRows(context, command);
    }

    public override void BuildMergeFooter(BulkOperationContext context, DbCommand command)
    {
        MergeRows(context, command);
    }

    public override void BuildUpdateFooter(BulkOperationContext context, DbCommand command)
    {
        UpdateRows(context, command);
    }
}
