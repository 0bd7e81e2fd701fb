/*
 * Loads rows into PostgreSQL and runs the bulk delete, insert, update and merge statements that
 * Helpers builds. Rows go in through the provider's binary COPY importer, driven entirely through
 * reflection, either straight into the destination table or into a work table under staging column
 * names. Each footer either runs its command as a non-query or, when audit entries, output values
 * or a concurrency check are wanted, reads the returned rows and hands them to BuildAuditEntries
 * and ApplyIndexes. ApplyIndexes maps each result row back to a source row through its
 * DRALAVEL_Index, counted from context.EndOrdinal, and writes output values into
 * context.ColumnIndex. Results are also kept in context.WorkTable and operation.AuditBag.
 */
using System.Linq;
using Z.BulkOperations.Internal;

/// <summary>
/// Besides Helpers it keeps no state of its own; everything per operation comes from the
/// BulkOperationContext or BulkOperation passed to each method.
/// </summary>
internal class PostgresBulkWriter : BulkOperationExecutor {

    /// <summary>
    /// The body is empty, so calling this has no effect.
    /// </summary>
    public void BeforeOperation(Z.BulkOperations.BulkOperation operation)
    {
    }

    /// <summary>
    /// Blocks the calling thread for operation.DelayInterval; nothing else is touched.
    /// </summary>
    public void DelayOperation(BulkOperationContext context, Z.BulkOperations.BulkOperation operation)
    {
        System.Threading.Thread.Sleep(operation.DelayInterval);
    }

    /// <summary>
    /// Turns each result row into one AuditEntry, chosen by the row's $action text, and adds it to
    /// operation.AuditBag in row order. Values are read from columns named after the mapped column
    /// plus a suffix: for a column Name, the new value comes from Name_zzzinserted and the old one
    /// from Name_zzzdeleted, so the result set must carry those columns for every mapped column
    /// used.
    /// </summary>
    public void BuildAuditEntries(Z.BulkOperations.BulkOperation operation, System.Data.DataTable table)
    {
        foreach (System.Data.DataRow row in table.Rows)
        {
            Z.BulkOperations.AuditEntry entry = null;
            // The comparison is exact and case-sensitive, so only the texts INSERT, UPDATE and
            // DELETE select an action.
            if (row["$action"].ToString() == "INSERT")
            {
                entry = new Z.BulkOperations.AuditEntry();
                entry.TableName = operation.Config.DestinationTableName;
                // DateTime.Now is local time and is taken once per row, so entries built from one
                // table can carry slightly different dates.
                entry.Date = System.DateTime.Now;
                entry.Action = Z.BulkOperations.AuditActionType.Insert;
                entry.Values = new System.Collections.Generic.List<Z.BulkOperations.AuditEntryItem>();
                // An insert records only new values, taken from the InsertedColumns list.
                foreach (ColumnMapping2 column in operation.Config.InsertedColumns)
                {
                    object newValue = row[column.ColumnName + "_zzzinserted"];
                    entry.Values.Add(new Z.BulkOperations.AuditEntryItem()
                    {
                        ColumnName = column.ColumnName,
                        NewValue = newValue
                    });
                }
            }
            else if (row["$action"].ToString() == "UPDATE")
            {
                entry = new Z.BulkOperations.AuditEntry()
                {
                    TableName = operation.Config.DestinationTableName,
                    Date = System.DateTime.Now,
                    Action = Z.BulkOperations.AuditActionType.Update,
                    Values = new System.Collections.Generic.List<Z.BulkOperations.AuditEntryItem>()
                };
                // An update walks DeletedColumns, not InsertedColumns, and reads both suffixed
                // columns for each, giving old and new value side by side.
                foreach (ColumnMapping2 column in operation.Config.DeletedColumns)
                {
                    object oldValue = row[column.ColumnName + "_zzzdeleted"];
                    object newValue = row[column.ColumnName + "_zzzinserted"];
                    entry.Values.Add(new Z.BulkOperations.AuditEntryItem()
                    {
                        ColumnName = column.ColumnName,
                        OldValue = oldValue,
                        NewValue = newValue
                    });
                }
            }
            else if (row["$action"].ToString() == "DELETE")
            {
                entry = new Z.BulkOperations.AuditEntry()
                {
                    TableName = operation.Config.DestinationTableName,
                    Date = System.DateTime.Now,
                    Action = Z.BulkOperations.AuditActionType.Delete,
                    Values = new System.Collections.Generic.List<Z.BulkOperations.AuditEntryItem>()
                };
                // A delete records only old values; NewValue is left unset.
                foreach (ColumnMapping2 column in operation.Config.DeletedColumns)
                {
                    object oldValue = row[column.ColumnName + "_zzzdeleted"];
                    entry.Values.Add(new Z.BulkOperations.AuditEntryItem()
                    {
                        ColumnName = column.ColumnName,
                        OldValue = oldValue
                    });
                }
            }

            operation.AuditBag.Add(entry);
        }
    }

    /// <summary>
    /// Returns a new NamedConnectionOpener built from the operation as the holder for this
    /// execution.
    /// </summary>
    public override ConnectionHolder CreateExecutionScope(BulkOperationContext context)
    {
        return new NamedConnectionOpener(context.Operation);
    }

    /// <summary>
    /// COPYs the rows straight into the destination table, on the metadata connection and the
    /// context's transaction.
    /// </summary>
    public virtual void InsertViaBinaryCopy(BulkOperationContext context)
    {
        WriteBinaryCopy(context, context.Metadata.Connection, context.Transaction);
    }

    /// <summary>
    /// Streams every source row through the provider's binary importer into DestinationTableName.
    /// The column list in the COPY text and the reader are both built from Config.InsertColumns in
    /// the same order, and the loop relies on that: field i of the reader is written with the type
    /// information of InsertColumns[i].
    /// </summary>
    public void WriteBinaryCopy(BulkOperationContext context, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction)
    {
        Z.BulkOperations.BulkOperation operation = context.Operation;
        // Found by name on the runtime connection type; if that type has no BeginBinaryImport,
        // beginImport is null and the Invoke below throws a NullReferenceException.
        System.Reflection.MethodInfo beginImport = connection.GetType().GetMethodCore("BeginBinaryImport");
        Z.BulkOperations.BulkOperation current = operation;
        string tableName = current.Config.DestinationTableName;
        // The COPY column names come from each mapping's Column.TypeName, joined with commas and
        // no quoting.
        string columnNames = string.Join(",", current.Config.InsertColumns.Select(column => column.Column.TypeName));
        // Example: table t with columns a and b gives COPY t (a,b) FROM STDIN BINARY.
        string copyCommand = string.Format("COPY {0} ({1}) FROM STDIN BINARY", tableName, columnNames);
        System.Data.Common.DbConnection target = connection;
        object[] arguments = new string[]
        {
            copyCommand
        };
        // The using block disposes the importer even when a write throws, so the import never
        // outlives this method.
        using (System.IDisposable importer = (System.IDisposable)beginImport.Invoke(target, arguments))
        {
            System.Reflection.MethodInfo startRow = importer.GetType().GetMethodCore("StartRow");
            // firstWrite is the first two-parameter Write that GetMethodsCore yields; secondWrite
            // is the next one, or null when only one exists.
            System.Reflection.MethodInfo firstWrite = importer.GetType().GetMethodsCore().First(method => method.Name == "Write" && method.GetParameters().Length == 2);
            System.Reflection.MethodInfo secondWrite = importer.GetType().GetMethodsCore().Where(method => method.Name == "Write" && method.GetParameters().Length == 2).Skip(1).FirstOrDefault();
            System.Reflection.MethodInfo writeNull = importer.GetType().GetMethodCore("WriteNull");
            // Both overloads are generic and are closed over object so that boxed values of any
            // type can be passed through Invoke.
            System.Reflection.MethodInfo writeTyped = firstWrite.MakeGenericMethod(typeof(object));
            System.Reflection.MethodInfo writeNamed = secondWrite != null ? secondWrite.MakeGenericMethod(typeof(object)) : null;
            System.Data.IDataReader reader = context.ColumnIndex.ToDataReader(current.Config.InsertColumns.Select(column => column.Source));
            while (reader.Read())
            {
                // StartRow must come before the fields of each row, and the fields must then be
                // written once per COPY column, in column order.
                startRow.Invoke(importer, new System.Type[0]);
                for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
                {
                    object rawValue = reader.GetValue(ordinal);
                    // The column's DefaultValue is used as the provider type for the typed Write,
                    // and its Comment as the data type name for the named Write.
                    object providerType = current.Config.InsertColumns[ordinal].Column.DefaultValue;
                    string dataTypeName = current.Config.InsertColumns[ordinal].Column.Comment;
                    // The text Int is replaced by the number 9, so the enum check further down
                    // treats both spellings alike.
                    if (providerType != null && providerType.ToString() == "Int")
                    {
                        providerType = 9;
                    }

                    // DBNull is written with WriteNull and never reaches a Write overload.
                    if (rawValue == System.DBNull.Value)
                    {
                        writeNull.Invoke(importer, new object[0]);
                    }
                    else
                    {
                        object value = reader.GetValue(ordinal);
                        // With no provider type the value goes through the second overload with
                        // the data type name instead.
                        if (providerType == null)
                        {
                            writeNamed.Invoke(importer, new object[]
                            {
                                value,
                                dataTypeName
                            });
                        }
                        else if (providerType.ToString() == "26" && value is System.DateTime)
                        {
                            writeTyped.Invoke(importer, new object[]
                            {
                                ((System.DateTime)value).ToUniversalTime(),
                                providerType
                            });
                        }
                        else
                        {
                            // Enums are unboxed to int for provider type 9; unboxing succeeds only
                            // when the enum's underlying type is int, otherwise an
                            // InvalidCastException is thrown.
                            if (value != null && providerType.ToString() == "9" && value.GetType().IsEnum)
                            {
                                value = (int)value;
                            }

                            writeTyped.Invoke(importer, new object[]
                            {
                                value,
                                providerType
                            });
                        }
                    }
                }
            }

            // Commit is looked up first and Complete only when Commit is absent; when neither
            // exists, no finishing call is made before the importer is disposed.
            System.Reflection.MethodInfo complete = importer.GetType().GetMethodCore("Commit");
            if (complete == null)
            {
                complete = importer.GetType().GetMethodCore("Complete");
            }

            if (complete != null)
            {
                complete.Invoke(importer, new object[0]);
            }
        }
    }

    /// <summary>
    /// Runs the command through a new data adapter and returns every result set it yields as a
    /// table of one DataSet. The command stays owned by the caller and is not disposed here, and
    /// the attempt argument is not read.
    /// </summary>
    public virtual System.Data.DataSet FetchDataSet(System.Data.Common.DbCommand command, Z.BulkOperations.BulkOperation operation, int attempt = 0)
    {
        System.Data.DataSet dataSet = new System.Data.DataSet();
        if (operation.Logger != null || operation.UseLogDump)
        {
            // Logging brackets the call only when a logger is set or log dumps are on; if Fill
            // throws, the completion entry is never written.
            operation.LogCommandStart(command);
        }

        using (System.Data.Common.DbDataAdapter adapter = DataAdapterFactory.Create())
        {
            adapter.SelectCommand = command;
            adapter.Fill(dataSet);
        }

        if (operation.Logger != null || operation.UseLogDump)
        {
            // The completion entry records the table count, e.g. 3 tables.
            operation.LogCommandCompleted(command, dataSet.Tables.Count + " tables");
        }

        return dataSet;
    }

    /// <summary>
    /// Same as FetchDataSet but fills a single DataTable, and the completion log records the row
    /// count, e.g. 12 rows.
    /// </summary>
    public virtual System.Data.DataTable FetchDataTable(System.Data.Common.DbCommand command, Z.BulkOperations.BulkOperation operation, int attempt = 0)
    {
        System.Data.DataTable table = new System.Data.DataTable();
        if (operation.Logger != null || operation.UseLogDump)
        {
            operation.LogCommandStart(command);
        }

        using (System.Data.Common.DbDataAdapter adapter = DataAdapterFactory.Create())
        {
            adapter.SelectCommand = command;
            adapter.Fill(table);
        }

        if (operation.Logger != null || operation.UseLogDump)
        {
            operation.LogCommandCompleted(command, table.Rows.Count + " rows");
        }

        return table;
    }

    /// <summary>
    /// Returns the affected-row count that ExecuteNonQuery reports, logging around it under the
    /// same condition as the fetch methods.
    /// </summary>
    public virtual int RunNonQuery(System.Data.Common.DbCommand command, Z.BulkOperations.BulkOperation operation, int attempt = 0)
    {
        if (operation.Logger != null || operation.UseLogDump)
        {
            operation.LogCommandStart(command);
        }

        int affected = command.ExecuteNonQuery();
        if (operation.Logger != null || operation.UseLogDump)
        {
            operation.LogCommandCompleted(command, affected.ToString());
        }

        return affected;
    }

    /// <summary>
    /// COPYs into the work table, on the metadata connection and the context's transaction.
    /// </summary>
    public virtual void ExecuteBinaryCopyDefault(BulkOperationContext context)
    {
        TryWriteBinaryCopy(context, context.Metadata.Connection, context.Transaction, 0);
    }

    /// <summary>
    /// Same importer loop as WriteBinaryCopy, but it targets context.BaseTableName and writes the
    /// staging columns. It always returns true; a failure surfaces only as an exception, and the
    /// attempt argument is not read.
    /// </summary>
    public bool TryWriteBinaryCopy(BulkOperationContext context, System.Data.Common.DbConnection connection, System.Data.Common.DbTransaction transaction, int attempt = 0)
    {
        Z.BulkOperations.BulkOperation operation = context.Operation;
        Z.BulkOperations.BulkOperation current = operation;
        System.Collections.Generic.List<ColumnMapping2> columnList;
        // The columns of the work table that the builder created: a delete stages only the key
        // columns, every other action the staging columns.
        if (current.ActionType == Z.BulkOperations.BulkOperationActionType.Delete)
        {
            columnList = current.Config.KeyStagingColumns;
        }
        else
        {
            columnList = current.Config.StagingColumns;
        }

        System.Reflection.MethodInfo beginImport = connection.GetType().GetMethodCore("BeginBinaryImport");
        System.Collections.Generic.List<ColumnMapping2> columns = columnList;
        // The target is the base work table, not the destination, under the staging names it was
        // created with.
        string tableName = context.BaseTableName;
        // Column names here are StagingName, unquoted. Example: work table w with staging names c0
        // and c1 gives COPY w (c0,c1) FROM STDIN BINARY.
        string columnNames = string.Join(",", columns.Select(column => column.StagingName));
        string copyCommand = string.Format("COPY {0} ({1}) FROM STDIN BINARY", tableName, columnNames);
        System.Data.Common.DbConnection target = connection;
        object[] arguments = new string[]
        {
            copyCommand
        };
        using (System.IDisposable importer = (System.IDisposable)beginImport.Invoke(target, arguments))
        {
            System.Reflection.MethodInfo startRow = importer.GetType().GetMethodCore("StartRow");
            System.Reflection.MethodInfo firstWrite = importer.GetType().GetMethodsCore().First(method => method.Name == "Write" && method.GetParameters().Length == 2);
            System.Reflection.MethodInfo secondWrite = importer.GetType().GetMethodsCore().Where(method => method.Name == "Write" && method.GetParameters().Length == 2).Skip(1).FirstOrDefault();
            System.Reflection.MethodInfo writeNull = importer.GetType().GetMethodCore("WriteNull");
            System.Reflection.MethodInfo writeTyped = firstWrite.MakeGenericMethod(typeof(object));
            System.Reflection.MethodInfo writeNamed = secondWrite != null ? secondWrite.MakeGenericMethod(typeof(object)) : null;
            // The reader is built from the Source of the same staging list, so reader ordinal i
            // lines up with columns[i] for the type lookups below.
            System.Data.IDataReader reader = context.ColumnIndex.ToDataReader(columns.Select(column => column.Source));
            while (reader.Read())
            {
                startRow.Invoke(importer, new System.Type[0]);
                for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
                {
                    object rawValue = reader.GetValue(ordinal);
                    object providerType = columns[ordinal].Column.DefaultValue;
                    string dataTypeName = columns[ordinal].Column.Comment;
                    if (providerType != null && providerType.ToString() == "Int")
                    {
                        providerType = 9;
                    }

                    if (rawValue == System.DBNull.Value)
                    {
                        writeNull.Invoke(importer, new object[0]);
                    }
                    else
                    {
                        object value = reader.GetValue(ordinal);
                        if (providerType == null)
                        {
                            writeNamed.Invoke(importer, new object[]
                            {
                                value,
                                dataTypeName
                            });
                        }
                        else if (providerType.ToString() == "26" && value is System.DateTime)
                        {
                            writeTyped.Invoke(importer, new object[]
                            {
                                ((System.DateTime)value).ToUniversalTime(),
                                providerType
                            });
                        }
                        else
                        {
                            if (value != null && providerType.ToString() == "9" && value.GetType().IsEnum)
                            {
                                value = (int)value;
                            }

                            writeTyped.Invoke(importer, new object[]
                            {
                                value,
                                providerType
                            });
                        }
                    }
                }
            }

            System.Reflection.MethodInfo complete = importer.GetType().GetMethodCore("Commit");
            if (complete == null)
            {
                complete = importer.GetType().GetMethodCore("Complete");
            }

            if (complete != null)
            {
                complete.Invoke(importer, new object[0]);
            }
        }

        return true;
    }

    /// <summary>
    /// Writes returned output values back into the source data. For each result row and each output
    /// column, it reads the column name plus _zzzinserted and stores the value at that row's index
    /// and the mapping's Source. Example: a row with DRALAVEL_Index 7 and an Id_zzzinserted of 42
    /// sets Id's source to 42 at row 7.
    /// </summary>
    internal void ApplyIndexes(BulkOperationContext context, System.Data.DataTable table)
    {
        Z.BulkOperations.BulkOperation operation = context.Operation;
        foreach (System.Data.DataRow row in table.Rows)
        {
            // DRALAVEL_Index is the source row position, so each returned value is written back to the
            // row it came from.
            int rowIndex = System.Convert.ToInt32(row["DRALAVEL_Index"]);
            foreach (ColumnMapping2 column in operation.Config.OutputColumns)
            {
                // Output values are taken only from the _zzzinserted copy, never from _zzzdeleted.
                object value = row[column.ColumnName + "_zzzinserted"];
                context.ColumnIndex.SetValue(rowIndex, column.Source, value);
            }
        }
    }

    /// <summary>
    /// This path skips the work table and COPYs straight into the destination through
    /// InsertViaBinaryCopy.
    /// </summary>
    public override void ExecuteRawCommand(BulkOperationContext context)
    {
        InsertViaBinaryCopy(context);
    }

    /// <summary>
    /// The SQL text comes from Helpers; BuildDeleteBody then binds the parameters through Helpers
    /// and BuildDeleteFooter executes it.
    /// </summary>
    public override void BuildDeleteHeader(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        Helpers.BuildDeleteCommand(context, command);
    }

    public override void BuildDeleteBody(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        Helpers.BindInsertParameters(context, command);
    }

    /// <summary>
    /// Handles the rows a delete statement returned. The table becomes the work table only when
    /// CheckConcurrency is on, and output values are applied only when the operation's own action
    /// is not Delete.
    /// </summary>
    public override void ApplyDeleteResult(BulkOperationContext context, System.Data.DataTable table)
    {
        if (context.Operation.Config.CheckConcurrency)
        {
            context.WorkTable = table;
        }

        if (context.Operation.CollectAudit)
        {
            BuildAuditEntries(context.Operation, table);
        }

        if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != Z.BulkOperations.BulkOperationActionType.Delete)
        {
            ApplyIndexes(context, table);
        }
    }

    /// <summary>
    /// Rows are read back only for auditing or a concurrency check; otherwise the command runs as a
    /// non-query and its row count is discarded.
    /// </summary>
    public override void BuildDeleteFooter(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        if (context.Operation.CollectAudit || context.Operation.Config.CheckConcurrency)
        {
            System.Data.DataTable table = FetchDataTable(command, context.Operation);
            ApplyDeleteResult(context, table);
        }
        else
        {
            RunNonQuery(command, context.Operation);
        }
    }

    /// <summary>
    /// The SQL text comes from Helpers; BuildInsertBody binds the parameters and BuildInsertFooter
    /// executes it.
    /// </summary>
    public override void BuildInsertHeader(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        Helpers.BuildInsertCommand(context, command);
    }

    public override void BuildInsertBody(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        Helpers.BindUpdateParameters(context, command);
    }

    /// <summary>
    /// Unlike the delete, update and merge paths, this never stores the table in context.WorkTable.
    /// </summary>
    public override void ApplyInsertResult(BulkOperationContext context, System.Data.DataTable table)
    {
        if (context.Operation.CollectAudit)
        {
            BuildAuditEntries(context.Operation, table);
        }

        if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != Z.BulkOperations.BulkOperationActionType.Delete)
        {
            // Added without a type, the column holds strings, so the assigned ints are stored as
            // text and parsed back by Convert.ToInt32 in ApplyIndexes. Example: EndOrdinal 100 and
            // three rows give 100, 101 and 102.
            table.Columns.Add("DRALAVEL_Index");
            for (int position = 0; position < table.Rows.Count; position++)
            {
                // Update and insert results carry no DRALAVEL_Index, so positions are assigned by
                // order: the row at position p maps to source row EndOrdinal + p. This relies on
                // the server returning rows in source order and one row per source row.
                table.Rows[position]["DRALAVEL_Index"] = context.EndOrdinal + position;
            }

            ApplyIndexes(context, table);
        }
    }

    /// <summary>
    /// Rows are read back for auditing or for output values; CheckConcurrency alone does not
    /// trigger a read here.
    /// </summary>
    public override void BuildInsertFooter(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        if (context.Operation.CollectAudit || (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != Z.BulkOperations.BulkOperationActionType.Delete))
        {
            System.Data.DataTable table = FetchDataTable(command, context.Operation);
            ApplyInsertResult(context, table);
        }
        else
        {
            RunNonQuery(command, context.Operation);
        }
    }

    /// <summary>
    /// The SQL text comes from Helpers; BuildMergeBody binds the parameters and BuildMergeFooter
    /// executes it.
    /// </summary>
    public override void BuildMergeHeader(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        Helpers.BuildMergeCommand(context, command);
    }

    public override void BuildMergeBody(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        Helpers.BindDeleteParameters(context, command);
    }

    public override void BuildMergeFooter(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        // As in the other footers, output values are read back for every action except Delete.
        if (context.Operation.CollectAudit || (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != Z.BulkOperations.BulkOperationActionType.Delete))
        {
            // The merge can return several result sets; every one of them is buffered in memory
            // before any is used.
            System.Data.DataSet dataSet = FetchDataSet(command, context.Operation);
            System.Data.DataTable resultTable = dataSet.Tables[0];
            // With three or more tables the second one holds the result rows; with one or two it
            // is the first. The inserted rows are always in the last table.
            if (dataSet.Tables.Count > 2)
            {
                resultTable = dataSet.Tables[1];
            }

            // With a single table there are no separate inserted rows, and the table is used as
            // returned.
            if (dataSet.Tables.Count > 1)
            {
                // A non-empty _mergeMatchedAndFormula selects the hash-set path, which reads the
                // known indexes from the first table rather than from resultTable.
                bool hasSourceTable = !string.IsNullOrEmpty(context.Operation._mergeMatchedAndFormula);
                System.Data.DataTable firstTable = dataSet.Tables[0];
                System.Data.DataTable insertedTable = dataSet.Tables[dataSet.Tables.Count - 1];
                // Here the index column is typed int, unlike the string column added in the insert
                // path.
                insertedTable.Columns.Add("DRALAVEL_Index", typeof(int));
                int matchedPosition = 0;
                int insertedPosition = 0;
                int startIndex = context.EndOrdinal;
                if (hasSourceTable)
                {
                    System.Collections.Generic.HashSet<int> knownIndexes = new System.Collections.Generic.HashSet<int>();
                    for (int rowPosition = 0; rowPosition < firstTable.Rows.Count; rowPosition++)
                    {
                        knownIndexes.Add(System.Convert.ToInt32(firstTable.Rows[rowPosition]["DRALAVEL_Index"]));
                    }

                    // Rows from the first result set already carry their DRALAVEL_Index; every index in
                    // [EndOrdinal, EndOrdinal + first rows + inserted rows) missing from that set
                    // goes, in ascending order, to the next inserted row. Example: EndOrdinal 10,
                    // first indexes {10, 12}, two inserted rows: indexes 11 and 13 are assigned.
                    int endIndex = startIndex + firstTable.Rows.Count + insertedTable.Rows.Count;
                    for (int index = startIndex; index < endIndex; index++)
                    {
                        if (!knownIndexes.Contains(index))
                        {
                            insertedTable.Rows[insertedPosition]["DRALAVEL_Index"] = index;
                            insertedPosition++;
                        }
                    }
                }
                else
                {
                    // Same gap filling without a hash set: the result rows are sorted by DRALAVEL_Index
                    // and walked in step with the index range, so each index not matched by a
                    // result row goes to the next inserted row. This assumes the inserted rows
                    // come back in source order.
                    int endIndex = startIndex + resultTable.Rows.Count + insertedTable.Rows.Count;
                    // Example: EndOrdinal 10, result indexes {12, 10} sorted to {10, 12}, two
                    // inserted rows, so the end is 14: 10 matches, 11 goes to inserted row 0, 12
                    // matches, 13 goes to inserted row 1.
                    System.Data.DataRow[] sortedRows = resultTable.Select("", "DRALAVEL_Index");
                    for (int index = startIndex; index < endIndex; index++)
                    {
                        if (matchedPosition < sortedRows.Length && System.Convert.ToInt32(sortedRows[matchedPosition]["DRALAVEL_Index"]) == index)
                        {
                            matchedPosition++;
                        }
                        else
                        {
                            insertedTable.Rows[insertedPosition]["DRALAVEL_Index"] = index;
                            insertedPosition++;
                        }
                    }
                }

                // The inserted rows are copied into resultTable, so auditing, the work table and
                // ApplyIndexes see matched and inserted rows in one table.
                foreach (System.Data.DataRow row in insertedTable.Rows)
                {
                    resultTable.ImportRow(row);
                }
            }

            // The merged table becomes the work table only when CheckConcurrency is on.
            if (context.Operation.Config.CheckConcurrency)
            {
                context.WorkTable = resultTable;
            }

            if (context.Operation.CollectAudit)
            {
                BuildAuditEntries(context.Operation, resultTable);
            }

            if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != Z.BulkOperations.BulkOperationActionType.Delete)
            {
                ApplyIndexes(context, resultTable);
            }
        }
        else
        {
            RunNonQuery(command, context.Operation);
        }
    }

    /// <summary>
    /// Runs before the merge, once the work table holds the rows: it deletes the destination rows
    /// whose keys the source lacks, so the rows that the merge inserts are kept.
    /// </summary>
    public override void PrepareSynchronize(BulkOperationContext context)
    {
        // The transaction comes from context.Operation.Transaction, not context.Transaction as in
        // the other command builders; the command is disposed when the loop ends.
        using (System.Data.Common.DbCommand command = context.Metadata.Connection.CreateCommand())
        {
            command.Transaction = context.Operation.Transaction;
            command.CommandTimeout = context.Operation.Config.CommandTimeout;
            Helpers.AppendDeleteCommand(context, command);
            Helpers.BindFullRangeParameters(context, command);
            // The same command, with the same parameters, is run again and again until a pass
            // reports no further progress.
            bool hasMore = true;
            while (hasMore)
            {
                hasMore = false;
                if (context.Operation.CollectAudit)
                {
                    System.Data.DataTable table = FetchDataTable(command, context.Operation);
                    if (context.Operation.CollectAudit)
                    {
                        BuildAuditEntries(context.Operation, table);
                    }

                    // With auditing, another pass follows only when the last one returned more
                    // than one row; each pass's rows are audited before the check.
                    hasMore = table.Rows.Count > 1;
                }
                else
                {
                    // Without auditing, another pass follows while the last one affected at least
                    // one row.
                    hasMore = RunNonQuery(command, context.Operation) > 0;
                }
            }
        }
    }

    /// <summary>
    /// Sets the transaction and timeout on the given command and appends the SQL that
    /// Helpers.AppendCreateTempTable produces; the same command object is returned, not a copy.
    /// </summary>
    public override System.Data.Common.DbCommand BuildOutputCommand(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Config.CommandTimeout;
        Helpers.AppendCreateTempTable(context, command);
        return command;
    }

    /// <summary>
    /// Creates a new command on the metadata connection; the caller owns it and must dispose it, as
    /// PrepareTempTable does.
    /// </summary>
    public override System.Data.Common.DbCommand BuildOutputCommand(BulkOperationContext context)
    {
        System.Data.Common.DbCommand command = context.Metadata.Connection.CreateCommand();
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Config.CommandTimeout;
        return BuildOutputCommand(context, command);
    }

    /// <summary>
    /// Builds the command from BuildOutputCommand, runs it once as a non-query, and disposes it.
    /// </summary>
    public override void PrepareTempTable(BulkOperationContext context)
    {
        using (System.Data.Common.DbCommand command = BuildOutputCommand(context))
        {
            RunNonQuery(command, context.Operation);
        }
    }

    /// <summary>
    /// Sets the transaction and timeout and appends the SQL from Helpers.AppendDropTable to the
    /// given command, which is returned as is.
    /// </summary>
    public override System.Data.Common.DbCommand BuildCustomCommand(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Config.CommandTimeout;
        Helpers.AppendDropTable(context, command);
        return command;
    }

    /// <summary>
    /// Creates a new command on the metadata connection; disposing it is up to the caller, as in
    /// ExecuteSynchronizeStep.
    /// </summary>
    public override System.Data.Common.DbCommand BuildCustomCommand(BulkOperationContext context)
    {
        System.Data.Common.DbCommand command = context.Metadata.Connection.CreateCommand();
        command.Transaction = context.Transaction;
        command.CommandTimeout = context.Operation.Config.CommandTimeout;
        return BuildCustomCommand(context, command);
    }

    /// <summary>
    /// Runs the command from BuildCustomCommand once as a non-query and disposes it.
    /// </summary>
    public override void ExecuteSynchronizeStep(BulkOperationContext context)
    {
        using (System.Data.Common.DbCommand command = BuildCustomCommand(context))
        {
            RunNonQuery(command, context.Operation);
        }
    }

    /// <summary>
    /// This step fills the work table through the staging COPY, not the destination table.
    /// </summary>
    public override void ExecuteQueryStep(BulkOperationContext context)
    {
        ExecuteBinaryCopyDefault(context);
    }

    /// <summary>
    /// The SQL text comes from Helpers; BuildUpdateBody binds the parameters and BuildUpdateFooter
    /// executes it.
    /// </summary>
    public override void BuildUpdateHeader(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        Helpers.BuildUpdateCommand(context, command);
    }

    public override void BuildUpdateBody(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        Helpers.BindMergeParameters(context, command);
    }

    /// <summary>
    /// Handles the rows an update returned: it stores them as the work table when CheckConcurrency
    /// is on, audits them, and applies output values unless the action is Delete.
    /// </summary>
    public override void ApplyUpdateResult(BulkOperationContext context, System.Data.DataTable table)
    {
        if (context.Operation.Config.CheckConcurrency)
        {
            context.WorkTable = table;
        }

        if (context.Operation.CollectAudit)
        {
            BuildAuditEntries(context.Operation, table);
        }

        if (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != Z.BulkOperations.BulkOperationActionType.Delete)
        {
            // RETURNING gives each row's own index; rows are numbered by position only without it.
            if (!table.Columns.Contains("DRALAVEL_Index"))
            {
                table.Columns.Add("DRALAVEL_Index");
                for (int position = 0; position < table.Rows.Count; position++)
                {
                    table.Rows[position]["DRALAVEL_Index"] = context.EndOrdinal + position;
                }
            }

            ApplyIndexes(context, table);
        }
    }

    /// <summary>
    /// Rows are read back for auditing or output values; as in the insert footer, CheckConcurrency
    /// alone does not cause a read, so ApplyUpdateResult stores the work table only when one of the
    /// other two triggers it.
    /// </summary>
    public override void BuildUpdateFooter(BulkOperationContext context, System.Data.Common.DbCommand command)
    {
        if (context.Operation.CollectAudit || (context.Operation.Config.OutputColumns.Count > 0 && context.Operation.ActionType != Z.BulkOperations.BulkOperationActionType.Delete))
        {
            System.Data.DataTable table = FetchDataTable(command, context.Operation);
            ApplyUpdateResult(context, table);
        }
        else
        {
            RunNonQuery(command, context.Operation);
        }
    }

    /// <summary>
    /// One builder per writer instance, shared by every header, body and preparation method, which
    /// pass the context to it.
    /// </summary>
    internal BulkCommandBuilder Helpers = new BulkCommandBuilder();
}
