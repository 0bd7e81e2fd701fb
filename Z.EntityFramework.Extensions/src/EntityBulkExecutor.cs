/*
 * Saves a DbContext's pending inserts, updates and deletes as bulk operations rather than one
 * statement per entity. Execute creates the framework's internal update translator through
 * delegates that InitializeDelegates compiles once. GetSortedCommandBatches and TryTopologicalSort
 * turn the translator's commands into ordered batches of groups that share a table and column
 * shape, and the row methods copy each group into a DataTable for one bulk call. Generated values
 * read back go into shared collections that ApplyParameterValues feeds into later commands and
 * Execute finally propagates to the entities. Execute must run first, since it sets the state
 * those methods use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Common.CommandTrees;
using System.Data.Entity.Core.Common.CommandTrees.ExpressionBuilder;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Metadata.Edm;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Spatial;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Z.BulkOperations;
using Z.EntityFramework.Extensions;

internal partial class EntityBulkExecutor
{
    /// <summary>
    /// Per-call settings hook from the constructor. Both _configureOperation and Execute apply it
    /// after the global EntityFrameworkManager.BulkOperationBuilder, so its settings win over the
    /// global ones.
    /// </summary>
    private readonly Action<BulkOperation> _bulkOperationAction;
    private readonly DbContext _context;
    private readonly ObjectContext _objectContext;
    /// <summary>
    /// Assigned by Execute before any group runs. Every bulk operation the row methods create
    /// passes through it to get timeouts, connection and transaction, so those methods need Execute
    /// to have set it first.
    /// </summary>
    private Action<BulkOperation> _configureOperation;
    /// <summary>
    /// Taken from the ObjectContext by Execute; MarkModifiedUnchangedValues reads its Modified
    /// entries through it.
    /// </summary>
    private ObjectStateManager _objectStateManager;
    /// <summary>
    /// The framework's internal update translator, created in Execute from the entity adapter.
    /// GetSortedCommandBatches pulls entries and produces commands through it, and Execute later
    /// propagates generated values and accepts changes on it.
    /// </summary>
    private object _updateTranslator;
    /// <summary>
    /// The DbContext's internal context, read by reflection in Execute; only the concurrency catch
    /// uses it, to call its WrapUpdateException method.
    /// </summary>
    private object _internalContext;
    /// <summary>
    /// Settings template built in Execute from the same global and per-call hooks as real
    /// operations. It is only read for SkipPropagationAndAcceptChanges and
    /// ForceUpdateUnmodifiedValues, never run itself.
    /// </summary>
    private BulkOperation _bulkOperation;
    private object _lock = new object();

    /// <summary>
    /// Becomes true only on the last line of InitializeDelegates, after every delegate below is
    /// assigned, so a constructor that sees true can use all of them.
    /// </summary>
    private static bool _isInitialized;
    /// <summary>
    /// Each static delegate below is compiled once by InitializeDelegates and shared by all
    /// instances. Most take the framework's internal objects typed as object and cast them inside
    /// the compiled expression.
    /// </summary>
    private static Func<IObjectContextAdapter, ObjectStateManager> GetObjectStateManager;
    private static Func<IObjectContextAdapter, object> GetEntityAdapter;
    private static Func<object, object> CreateUpdateTranslator;
    private static Func<StructuralType, object> GetAllStructuralMembers;
    private static Func<object, StructuralType> GetStructuralType;
    private static Action<object, EntityConnection> SetAdapterConnection;
    private static Action<ObjectStateManager> DetectChanges;
    private static Func<object, object> GetModifiedFields;
    private static Func<object, EntitySet> GetTable;
    /// <summary>
    /// Returns the command's operator as a byte. The code treats 0 as update, 1 as delete and 2 as
    /// insert, and BuildCommands stores it as StatusFlags, with 3 kept for function commands.
    /// </summary>
    private static Func<object, byte> GetOperator;
    private static Func<object, object> GetCurrentValues;
    private static Func<object, object> GetOriginalValues;
    private static Func<object, DbModificationCommandTree> GetModificationCommandTree;
    private static Func<EdmProperty, bool> IsKeyMember;
    /// <summary>
    /// Builds a boxed KeyValuePair of a propagator result and the value read from the store; these
    /// pairs fill the list that BackPropagateServerGen takes.
    /// </summary>
    private static Func<object, object, object> CreateGeneratedValue;
    /// <summary>
    /// Reads the member at a given index from a command's Tag; the index is a column's position in
    /// Columns.
    /// </summary>
    private static Func<object, int, object> GetMemberValue;
    private static Func<object> CreateGeneratedValueList;
    /// <summary>
    /// Returns a propagator result's identifier; the row methods treat -1 as none and then record
    /// nothing for later commands.
    /// </summary>
    private static Func<object, int> GetIdentifier;
    private static Action<object, object> BackPropagateServerGen;
    private static Action<object> AcceptChanges;
    /// <summary>
    /// The input identifiers of a dynamic command: pairs of an identifier and the set clause that
    /// takes that identifier's value. ApplyParameterValues rewrites them in place.
    /// </summary>
    private static Func<object, List<KeyValuePair<int, DbSetClause>>> GetInputIdentifiers;
    private static Func<DbModificationCommandTree, Dictionary<DbSetClause, DbSetClause>, DbModificationCommandTree> RebuildCommandTree;
    private static Func<DbExpression, DbExpression, DbSetClause> CreateSetClause;
    private static Action<object, bool> SetAcceptChangesDuringUpdate;
    /// <summary>
    /// Commands whose runtime type is exactly this one are stored with StatusFlags 3 and run one by
    /// one through ExecuteFunctionCommand, not through a bulk call.
    /// </summary>
    private static Type FunctionUpdateCommandType;
    private static Action<object, Dictionary<int, object>, object> ExecuteFunctionCommand;
    private static Action<object> PullModifiedEntries;
    private static Action<object> PullUnchangedEntries;
    private static Action<object> ValidateConstraints;
    private static Action<object> ValidateReferentialIntegrity;
    private static Func<object, IEnumerable<object>> ProduceDynamicCommands;
    private static Func<object, IEnumerable<object>> ProduceFunctionCommands;
    private static Func<object, IEnumerable, IEnumerable, object> CreateCommandOrderer;
    private static Func<object, object> GetVertices;
    private static Func<object, object> GetSuccessorMap;
    private static Func<object, object> GetPredecessorCounts;
    /// <summary>
    /// The generic TryTopologicalSort closed over the internal command type. It is invoked by
    /// reflection, since that type cannot be named in this code.
    /// </summary>
    private static MethodInfo TryTopologicalSortMethod;
    private static Func<object, IEnumerable, Exception> DependencyOrderingError;

    /// <summary>
    /// Reads the ObjectContext behind the DbContext and makes sure the shared delegates exist. The
    /// flag is checked before and again inside the lock, so the lock is skipped once initialization
    /// is done and no second initialization runs when the flag was set while waiting.
    /// </summary>
    public EntityBulkExecutor(DbContext context, Action<BulkOperation> bulkOperationAction)
    {
        _context = context;
        _objectContext = ((IObjectContextAdapter)context).ObjectContext;
        _bulkOperationAction = bulkOperationAction;

        if (!_isInitialized)
        {
            lock (_lock)
            {
                if (!_isInitialized)
                {
                    InitializeDelegates();
                }
            }
        }
    }

    #region Methods

    /// <summary>
    /// Deletes one group of commands with a single BulkDelete. The DataTable gets one column per
    /// predicate column of the first command and one row per command holding its predicate values.
    /// Every command must therefore have the same predicate columns as commands[0]. Grouping by
    /// SchemaName in TryTopologicalSort provides this, since SchemaName contains the predicate
    /// column names.
    /// </summary>
    public void DeleteRows(List<ModificationCommandInfo> commands)
    {
        // Spatial columns by name with their DbGeography or DbGeometry type. A non-empty
        // dictionary also switches on the spatial conversion below.
        var columnsByName = new Dictionary<string, Type>();
        // The first command fixes the column shape for the whole group and also supplies the
        // destination table.
        var deleteCommand = commands[0];

        var temporaryTable = new DataTable();

        // ColumnMap finds each predicate column's EdmProperty by name, so the columns follow the
        // order ExtractPredicate produced. For example, a predicate "Id = 5 AND Version = 3" gives
        // the columns Id and Version.
        foreach (var prop in deleteCommand.Values.Select(x => deleteCommand.ColumnMap[x.Key]))
        {
            // Maps the store type name and primitive type to the CLR type used for the DataTable
            // column.
            var type = DbTypeMapper.GetClrType(prop.TypeName, prop.PrimitiveType);

            if (type == typeof(DbGeography) || type == typeof(DbGeometry))
            {
                columnsByName.Add(prop.Name, type);

                // Set the temporary column as an object, since we will pass a byte array
                type = typeof(object);
            }

            temporaryTable.Columns.Add(prop.Name, type);
        }

        // Spatial conversion runs only when at least one spatial column was found.
        var containsSpatialData = columnsByName.Count > 0;

        // Spatial values need the SQL types converters. A group with spatial columns therefore
        // fails here, before any row is built, when EntityFrameworkManager reports the converters
        // as unavailable.
        if (containsSpatialData && !EntityFrameworkManager.SqlTypesReady)
            throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (sales@vendor.example).");

        // One row per command is added before it is filled, so row j belongs to commands[j].
        foreach (var command in commands)
        {
            var row = temporaryTable.NewRow();
            temporaryTable.Rows.Add(row);

            foreach (var modifiedProperty in command.Values)
            {
                var columnName = modifiedProperty.Key;

                // A null in the predicate, from "IS NULL" or a null constant, arrives as DBNull
                // and is stored as such.
                if (modifiedProperty.Value == DBNull.Value)
                {
                    row[columnName] = DBNull.Value;
                }
                else
                {
                    Type type;
                    if (containsSpatialData && columnsByName.TryGetValue(columnName, out type))
                    {
                        // Spatial data is sent as the SQL type
                        if (type == typeof(DbGeometry))
                        {
                            var value = (DbGeometry)modifiedProperty.Value;
                            // The converter turns the DbGeometry into its SQL type value, and that
                            // value is stored instead of the DbGeometry object.
                            var sqlGeometry = EntityFrameworkManager.GeometryToSqlTypesConverter(value);
                            row[columnName] = sqlGeometry;
                        }
                        else
                        {
                            var value = (DbGeography)modifiedProperty.Value;
                            // Same conversion for geography values, through the geography
                            // converter.
                            var sqlGeography = EntityFrameworkManager.GeographyToSqlTypesConverter(value);
                            row[columnName] = sqlGeography;
                        }
                    }
                    else
                    {
                        // Non-spatial predicate values are stored as ExtractPredicate returned
                        // them.
                        row[columnName] = modifiedProperty.Value;
                    }
                }
            }
        }

        // Created on the context's connection, then passed through _configureOperation, which may
        // replace connection and transaction, opens the connection when closed and sets timeouts.
        using (var bulkOperation = new EntityBulkOperation(_context.Database.Connection))
        {
            _configureOperation(bulkOperation);

            foreach (DataColumn column in temporaryTable.Columns)
            {
                // Every column is added under its own name with the flag set to true. Unlike
                // DeleteRowsReturningOutput, no column is mapped as a concurrency column here.
                ColumnMappingExtensions.Add(bulkOperation.ColumnMappings, column.ColumnName, true);
            }

            bulkOperation.AllowFallback = true;

            // An optional global hook may build a different source from the DataTable; otherwise
            // the table itself is the source.
            if (EntityFrameworkManager.SetDataSourceDeletedAction != null)
            {
                bulkOperation.Source = EntityFrameworkManager.SetDataSourceDeletedAction(temporaryTable);
            }
            else
            {
                bulkOperation.Source = temporaryTable;
            }

            // The destination is the name BuildCommands built, possibly with "dbo." already cut
            // off by Execute.
            bulkOperation._destinationTableName = deleteCommand.Table;
            bulkOperation.BulkDelete();
        }
    }

    /// <summary>
    /// Inserts one group with a single BulkInsert, then reads store-generated values back. The
    /// DataTable gets every column of the entity type in Columns order, so a generated column's
    /// position is also its member index in each command's Tag. Each value read is appended to
    /// generatedValues as a pair with its member. When that member has an identifier, the value is
    /// also stored under it for ApplyParameterValues.
    /// </summary>
    public void InsertRows(List<ModificationCommandInfo> commands, object generatedValues, Dictionary<int, object> generatedValuesByIdentifier)
    {
        // Identity and computed columns by name, with their position in Columns. That position is
        // the member index later passed to GetMemberValue.
        var generatedColumns = new Dictionary<string, int>();
        // Identity columns only, a subset of generatedColumns; membership decides the flag passed
        // in each column mapping.
        var identityColumns = new Dictionary<string, int>();
        var columnsByName = new Dictionary<string, Type>();

        var entityCommand = commands[0];

        var temporaryTable = new DataTable();
        for (var index = 0; index < entityCommand.Columns.Count; index++)
        {
            var column = entityCommand.Columns[index];

            var type = DbTypeMapper.GetClrType(column.TypeName, column.PrimitiveType);

            // A column that is both identity and computed is recorded once in generatedColumns and
            // also in identityColumns.
            if (column.IsStoreGeneratedIdentity || column.IsStoreGeneratedComputed)
            {
                generatedColumns.Add(column.Name, index);

                if (column.IsStoreGeneratedIdentity)
                {
                    identityColumns.Add(column.Name, index);
                }
            }

            if (type == typeof(DbGeography) || type == typeof(DbGeometry))
            {
                columnsByName.Add(column.Name, type);

                // Set the temporary column as an object, since we will pass a byte array
                type = typeof(object);
            }

            // Columns are added for all members, not only those with set clauses, so generated
            // columns exist in the table to be read back.
            temporaryTable.Columns.Add(column.Name, type);
        }

        var containsSpatialData = columnsByName.Count > 0;
        // Same guard as in DeleteRows: spatial columns without available converters stop the
        // insert before rows are built.
        if (containsSpatialData && !EntityFrameworkManager.SqlTypesReady)
            throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (sales@vendor.example).");

        foreach (var command in commands)
        {
            var row = temporaryTable.NewRow();
            temporaryTable.Rows.Add(row);

            // Only the set clauses of each command are copied. Columns without a set clause, such
            // as an identity column, keep the DBNull a new DataRow starts with.
            foreach (var clause in ((DbInsertCommandTree)command.CommandTree).SetClauses)
            {
                var setClause = (DbSetClause)clause;
                // Each set clause targets a property expression, and the property name is the
                // column name.
                var columnName = ((DbPropertyExpression)setClause.Property).Property.Name;

                // A DbNullExpression becomes DBNull. Any other value must be a
                // DbConstantExpression, as the casts below require.
                if (setClause.Value is DbNullExpression)
                {
                    row[columnName] = DBNull.Value;
                }
                else
                {
                    Type type;
                    if (containsSpatialData && columnsByName.TryGetValue(columnName, out type))
                    {
                        // Spatial data is sent as the SQL type
                        if (type == typeof(DbGeometry))
                        {
                            // The constant's DbGeometry value goes through the geometry converter
                            // before it is stored.
                            var value = (DbGeometry)((DbConstantExpression)setClause.Value).Value;
                            var sqlGeometry = EntityFrameworkManager.GeometryToSqlTypesConverter(value);
                            row[columnName] = sqlGeometry;
                        }
                        else
                        {
                            var value = (DbGeography)((DbConstantExpression)setClause.Value).Value;
                            var sqlGeography = EntityFrameworkManager.GeographyToSqlTypesConverter(value);
                            row[columnName] = sqlGeography;
                        }
                    }
                    else
                    {
                        // Non-spatial constants are stored as their plain value.
                        var constant = (DbConstantExpression)setClause.Value;
                        row[columnName] = constant.Value;
                    }
                }
            }
        }

        using (var bulkOperation = new EntityBulkOperation(_context.Database.Connection))
        {
            _configureOperation(bulkOperation);

            foreach (DataColumn column in temporaryTable.Columns)
            {
                // Generated columns are mapped as Output and the rest as Input, with the flag
                // telling whether the column is an identity. The loop after BulkInsert reads the
                // generated columns from these same rows.
                ColumnMappingExtensions.Add(bulkOperation.ColumnMappings, column.ColumnName, identityColumns.ContainsKey(column.ColumnName), generatedColumns.ContainsKey(column.ColumnName) ? ColumnMappingDirectionType.Output : ColumnMappingDirectionType.Input);
            }

            bulkOperation.AllowFallback = true;

            // An optional hook for added rows may build another source from the table, as in
            // DeleteRows.
            if (EntityFrameworkManager.SetDataSourceAddedAction != null)
            {
                bulkOperation.Source = EntityFrameworkManager.SetDataSourceAddedAction(temporaryTable);
            }
            else
            {
                bulkOperation.Source = temporaryTable;
            }

            bulkOperation._destinationTableName = entityCommand.Table;
            bulkOperation.BulkInsert();
        }

        // For each generated column, every row is visited in turn, so the pair list holds the
        // values column by column.
        foreach (var pair in generatedColumns)
        {
            for (var j = 0; j < temporaryTable.Rows.Count; j++)
            {
                var row = temporaryTable.Rows[j];
                // Rows were added in commands order, so row j and commands[j] describe the same
                // entity.
                var command = commands[j];

                // The member of the command's current values at the column's index; the value read
                // is paired with it.
                var memberValue = GetMemberValue(command.Tag, pair.Value);
                var readValue = row[pair.Key];

                Type typeByName;
                // A non-null spatial value that comes back is turned into text with ToString and
                // parsed with FromText into DbGeometry or DbGeography. DBNull stays as it is.
                if (containsSpatialData && readValue != DBNull.Value && columnsByName.TryGetValue(pair.Key, out typeByName))
                {
                    if (typeByName == typeof(DbGeometry))
                    {
                        readValue = DbGeometry.FromText(readValue.ToString());
                    }
                    else
                    {
                        readValue = DbGeography.FromText(readValue.ToString());
                    }
                }

                // The boxed pair goes into the shared list that Execute later hands to
                // BackPropagateServerGen.
                var generatedValue = CreateGeneratedValue(memberValue, readValue);
                ((IList)generatedValues).Add(generatedValue);

                // When the member carries an identifier other than -1, the value is stored under
                // it so that later commands waiting on it receive it in ApplyParameterValues.
                var identifier = GetIdentifier(memberValue);
                if (identifier != -1)
                {
                    generatedValuesByIdentifier.Add(identifier, readValue);
                }
            }
        }
    }

    /// <summary>
    /// Updates one group with a single BulkUpdate. The DataTable holds the set columns under their
    /// own names and every predicate column again under the prefix ZZZPredicate_. A column that is
    /// both set and compared, such as a version column, therefore appears twice: once with its new
    /// value and once with the original value used to find the row. Non-key predicate columns are
    /// mapped as concurrency columns and key columns as primary keys. Computed predicate columns
    /// are read back after the update.
    /// </summary>
    public void UpdateRows(List<ModificationCommandInfo> commands, object generatedValues, Dictionary<int, object> generatedValuesByIdentifier)
    {
        var columnsByName = new Dictionary<string, Type>();
        // Prefix that separates original predicate values from new set values in the same
        // DataTable; for example, predicate column Version becomes ZZZPredicate_Version.
        var predicatePrefix = "ZZZPredicate_";
        // Non-key predicate columns by prefixed name, with their position in Columns. The name
        // selects the concurrency mapping, and the position is the member index used when reading
        // values back.
        var predicateColumns = new Dictionary<string, int>();

        var updateCommand = commands[0];

        var temporaryTable = new DataTable();

        // Set columns come from the first command's set clauses, found by property name in
        // ColumnMap.
        foreach (var column in ((DbUpdateCommandTree)updateCommand.CommandTree).SetClauses.Select(x => updateCommand.ColumnMap[((DbPropertyExpression)((DbSetClause)x).Property).Property.Name]))
        {
            var type = DbTypeMapper.GetClrType(column.TypeName, column.PrimitiveType);

            if (type == typeof(DbGeography) || type == typeof(DbGeometry))
            {
                columnsByName.Add(column.Name, type);

                // Set the temporary column as an object, since we will pass a byte array
                type = typeof(object);
            }

            temporaryTable.Columns.Add(column.Name, type);
        }

        // Predicate columns come from the first command's predicate values, in predicate order.
        foreach (var column in updateCommand.Values.Select(x => updateCommand.ColumnMap[x.Key]))
        {
            var type = DbTypeMapper.GetClrType(column.TypeName, column.PrimitiveType);

            // IsKeyMember separates keys from other predicate columns. Only non-key columns are
            // recorded, so keys fall to the primary key mapping below.
            if (!IsKeyMember(column))
            {
                // IndexOf gives the EdmProperty's position in Columns. Columns follows the
                // structural members of the Tag's type, so this is also the member index.
                predicateColumns.Add(predicatePrefix + column.Name, updateCommand.Columns.IndexOf(column));
            }

            if (type == typeof(DbGeography) || type == typeof(DbGeometry))
            {
                // Spatial predicate columns are registered under the prefixed name, since their
                // row values are written under that name.
                columnsByName.Add(predicatePrefix + column.Name, type);

                // Set the temporary column as an object, since we will pass a byte array
                type = typeof(object);
            }

            temporaryTable.Columns.Add(predicatePrefix + column.Name, type);
        }

        var containsSpatialData = columnsByName.Count > 0;

        if (containsSpatialData && !EntityFrameworkManager.SqlTypesReady)
            throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (sales@vendor.example).");

        foreach (var command in commands)
        {
            var row = temporaryTable.NewRow();
            temporaryTable.Rows.Add(row);

            // New values from the set clauses go to the unprefixed columns; non-null clause values
            // must be DbConstantExpression.
            foreach (var clause in ((DbUpdateCommandTree)command.CommandTree).SetClauses)
            {
                var modifiedProperty = (DbSetClause)clause;
                var columnName = ((DbPropertyExpression)modifiedProperty.Property).Property.Name;

                if (modifiedProperty.Value is DbNullExpression)
                {
                    row[columnName] = DBNull.Value;
                }
                else
                {
                    Type type;
                    if (containsSpatialData && columnsByName.TryGetValue(columnName, out type))
                    {
                        // Spatial data is sent as the SQL type
                        if (type == typeof(DbGeometry))
                        {
                            var value = (DbGeometry)((DbConstantExpression)modifiedProperty.Value).Value;
                            var sqlGeometry = EntityFrameworkManager.GeometryToSqlTypesConverter(value);
                            row[columnName] = sqlGeometry;
                        }
                        else
                        {
                            var value = (DbGeography)((DbConstantExpression)modifiedProperty.Value).Value;
                            var sqlGeography = EntityFrameworkManager.GeographyToSqlTypesConverter(value);
                            row[columnName] = sqlGeography;
                        }
                    }
                    else
                    {
                        var constant = (DbConstantExpression)modifiedProperty.Value;
                        row[columnName] = constant.Value;
                    }
                }
            }

            // Use the originals values
            foreach (var column in command.Values)
            {
                // Original values go to the prefixed columns created above, matched by the same
                // prefix.
                var columnName = predicatePrefix + column.Key;

                // DBNull from an "IS NULL" predicate is stored, and the conversion below is
                // skipped for it.
                if (column.Value == DBNull.Value)
                {
                    row[columnName] = DBNull.Value;
                    continue;
                }

                Type type;
                // The spatial lookup uses the prefixed name, because predicate spatial columns
                // were registered under it.
                if (containsSpatialData && columnsByName.TryGetValue(columnName, out type))
                {
                    // Spatial data is sent as the SQL type
                    if (type == typeof(DbGeometry))
                    {
                        var value = (DbGeometry)column.Value;

                        var sqlGeometry = EntityFrameworkManager.GeometryToSqlTypesConverter(value);

                        row[columnName] = sqlGeometry;
                    }
                    else
                    {
                        var value = (DbGeography)column.Value;

                        var sqlGeography = EntityFrameworkManager.GeographyToSqlTypesConverter(value);

                        row[columnName] = sqlGeography;
                    }
                }
                else
                {
                    row[columnName] = column.Value;
                }
            }
        }

        using (var bulkOperation = new EntityBulkOperation(_context.Database.Connection))
        {
            _configureOperation(bulkOperation);

            foreach (DataColumn column in temporaryTable.Columns)
            {
                // Prefixed columns describe how each row is found; the mapping's destination is
                // the real column name with the prefix cut off.
                if (column.ColumnName.StartsWith(predicatePrefix, StringComparison.InvariantCulture))
                {
                    // Non-key predicate columns, such as a version compared in the predicate,
                    // become concurrency columns. Key columns reach the else branch and become
                    // primary keys.
                    if (predicateColumns.ContainsKey(column.ColumnName))
                    {
                        // DestinationAlias uses the column's ordinal; for example, the fourth
                        // DataTable column gets ZZZPredicate_3, which is unique within this
                        // operation.
                        var columnMapping = new ColumnMapping
                        {
                            IsConcurrencyColumn = true,
                            Direction = ColumnMappingDirectionType.None,
                            SourceName = column.ColumnName,
                            DestinationName = column.ColumnName.Substring(predicatePrefix.Length),
                            DestinationAlias = "ZZZPredicate_" + column.Ordinal
                        };

                        bulkOperation.ColumnMappings.Add(columnMapping);
                    }
                    else
                    {
                        var columnMapping = new ColumnMapping
                        {
                            IsPrimaryKey = true,
                            Direction = ColumnMappingDirectionType.None,
                            SourceName = column.ColumnName,
                            DestinationName = column.ColumnName.Substring(predicatePrefix.Length),
                            DestinationAlias = "ZZZPredicate_" + column.Ordinal
                        };

                        bulkOperation.ColumnMappings.Add(columnMapping);
                    }
                }
                else
                {
                    // Set columns map source to destination under the same name.
                    ColumnMappingExtensions.Add(bulkOperation.ColumnMappings, column.ColumnName, column.ColumnName);
                }
            }

            bulkOperation.AllowFallback = true;

            // Optional hook for modified rows, used like the deleted and added hooks.
            if (EntityFrameworkManager.SetDataSourceModifiedAction != null)
            {
                bulkOperation.Source = EntityFrameworkManager.SetDataSourceModifiedAction(temporaryTable);
            }
            else
            {
                bulkOperation.Source = temporaryTable;
            }

            bulkOperation._destinationTableName = updateCommand.Table;
            bulkOperation.BulkUpdate();
        }

        // Only predicate columns that are store-computed are read back; all others are skipped.
        foreach (var pair in predicateColumns)
        {
            // pair.Value is the position in Columns recorded above, so this checks the EdmProperty
            // of that column.
            if (!updateCommand.Columns[pair.Value].IsStoreGeneratedComputed)
            {
                continue;
            }

            for (var j = 0; j < temporaryTable.Rows.Count; j++)
            {
                var row = temporaryTable.Rows[j];
                var command = commands[j];

                var memberValue = GetMemberValue(command.Tag, pair.Value);
                // Reads the row's prefixed column after BulkUpdate has returned; before the call
                // it held the original value.
                var readValue = row[pair.Key];

                Type typeByName;
                if (containsSpatialData && readValue != DBNull.Value && columnsByName.TryGetValue(pair.Key, out typeByName))
                {
                    if (typeByName == typeof(DbGeometry))
                    {
                        readValue = DbGeometry.FromText(readValue.ToString());
                    }
                    else
                    {
                        readValue = DbGeography.FromText(readValue.ToString());
                    }
                }

                var generatedValue = CreateGeneratedValue(memberValue, readValue);
                ((IList)generatedValues).Add(generatedValue);

                var identifier = GetIdentifier(memberValue);
                // An identifier that is already recorded, for example by an earlier insert, keeps
                // its first value; this update does not replace it.
                if (identifier != -1 && !generatedValuesByIdentifier.ContainsKey(identifier))
                {
                    generatedValuesByIdentifier.Add(identifier, readValue);
                }
            }
        }
    }

    /// <summary>
    /// Prepares the bulk delete of one group as operation contexts instead of running it alone.
    /// Execute gathers the contexts of every group in a batch and runs them together through
    /// SqlBulkExecutor2. Unlike DeleteRows, non-key predicate columns are mapped as concurrency
    /// columns, and no data source hook is applied.
    /// </summary>
    public List<BulkOperationContext> DeleteRowsReturningOutput(List<ModificationCommandInfo> commands, int commandIndex)
    {
        var columnsByName = new Dictionary<string, Type>();
        // Names of non-key predicate columns, which are mapped as concurrency columns; key columns
        // get the flagged mapping instead.
        var concurrencyColumns = new List<string>();

        var deleteCommand = commands[0];

        var temporaryTable = new DataTable();

        foreach (var prop in deleteCommand.Values.Select(x => deleteCommand.ColumnMap[x.Key]))
        {
            var type = DbTypeMapper.GetClrType(prop.TypeName, prop.PrimitiveType);

            if (!IsKeyMember(prop))
            {
                concurrencyColumns.Add(prop.Name);
            }

            if (type == typeof(DbGeography) || type == typeof(DbGeometry))
            {
                columnsByName.Add(prop.Name, type);

                // Set the temporary column as an object, since we will pass a byte array
                type = typeof(object);
            }

            temporaryTable.Columns.Add(prop.Name, type);
        }

        // Extra object column holding each command's Key, the translator's command object. It is
        // never mapped to the database.
        temporaryTable.Columns.Add("zzz_UpdateCommand", typeof(object));

        var containsSpatialData = columnsByName.Count > 0;

        // Spatial guard as in DeleteRows, placed after the command column is added.
        if (containsSpatialData && !EntityFrameworkManager.SqlTypesReady)
            throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (sales@vendor.example).");

        foreach (var command in commands)
        {
            var row = temporaryTable.NewRow();
            temporaryTable.Rows.Add(row);

            foreach (var modifiedProperty in command.Values)
            {
                var columnName = modifiedProperty.Key;

                if (modifiedProperty.Value == DBNull.Value)
                {
                    row[columnName] = DBNull.Value;
                }
                else
                {
                    Type type;
                    if (containsSpatialData && columnsByName.TryGetValue(columnName, out type))
                    {
                        // Spatial data is sent as the SQL type
                        if (type == typeof(DbGeometry))
                        {
                            var value = (DbGeometry)modifiedProperty.Value;
                            var sqlGeometry = EntityFrameworkManager.GeometryToSqlTypesConverter(value);
                            row[columnName] = sqlGeometry;
                        }
                        else
                        {
                            var value = (DbGeography)modifiedProperty.Value;
                            var sqlGeography = EntityFrameworkManager.GeographyToSqlTypesConverter(value);
                            row[columnName] = sqlGeography;
                        }
                    }
                    else
                    {
                        row[columnName] = modifiedProperty.Value;
                    }
                }
            }

            // Keep the update command on each row so the result can be matched while it is read
            row["zzz_UpdateCommand"] = command.Key;
        }

        using (var bulkOperation = new EntityBulkOperation(_context.Database.Connection))
        {
            _configureOperation(bulkOperation);

            foreach (DataColumn column in temporaryTable.Columns)
            {
                // The command column carries no database value, so no mapping is made for it.
                if (column.ColumnName == "zzz_UpdateCommand") continue;

                // Concurrency columns keep their own name as destination and get no alias, unlike
                // the update variant.
                if (concurrencyColumns.Contains(column.ColumnName))
                {
                    var columnMapping = new ColumnMapping
                    {
                        IsConcurrencyColumn = true,
                        Direction = ColumnMappingDirectionType.None,
                        SourceName = column.ColumnName,
                        DestinationName = column.ColumnName
                    };

                    bulkOperation.ColumnMappings.Add(columnMapping);
                }
                else
                {
                    ColumnMappingExtensions.Add(bulkOperation.ColumnMappings, column.ColumnName, true);
                }
            }

            bulkOperation.AllowFallback = true;
            bulkOperation.Source = temporaryTable;
            bulkOperation._destinationTableName = deleteCommand.Table;
            // ResultsOnly is set here, and the contexts in ResultList after BulkDelete are what
            // Execute runs with the other groups.
            bulkOperation.ResultsOnly = true;
            // Parameter names get the group's position in the batch as prefix, for example "2_"
            // for the third group, plus the row index. This keeps parameters of different groups
            // and rows apart when Execute runs them together.
            bulkOperation._commandParameterPrefix = commandIndex + "_";
            bulkOperation._commandParameterAddRowIndex = true;
            bulkOperation.BulkDelete();

            return bulkOperation.ResultList;
        }
    }

    /// <summary>
    /// Insert counterpart of DeleteRowsReturningOutput. It builds the same DataTable and mappings
    /// as InsertRows, prepares the bulk insert's contexts, and returns the read-back of generated
    /// values as an action. Execute calls the action only after the whole batch has run, since the
    /// generated columns of these rows are read then.
    /// </summary>
    public Tuple<List<BulkOperationContext>, Action> InsertRowsReturningOutput(List<ModificationCommandInfo> commands, int commandIndex, object generatedValues, Dictionary<int, object> generatedValuesByIdentifier)
    {
        var generatedColumns = new Dictionary<string, int>();
        var identityColumns = new Dictionary<string, int>();
        var columnsByName = new Dictionary<string, Type>();

        var entityCommand = commands[0];

        var temporaryTable = new DataTable();
        for (var index = 0; index < entityCommand.Columns.Count; index++)
        {
            var column = entityCommand.Columns[index];

            var type = DbTypeMapper.GetClrType(column.TypeName, column.PrimitiveType);

            if (column.IsStoreGeneratedIdentity || column.IsStoreGeneratedComputed)
            {
                // Generated columns and identity flags are collected exactly as in InsertRows, by
                // position in Columns.
                generatedColumns.Add(column.Name, index);

                if (column.IsStoreGeneratedIdentity)
                {
                    identityColumns.Add(column.Name, index);
                }
            }

            if (type == typeof(DbGeography) || type == typeof(DbGeometry))
            {
                columnsByName.Add(column.Name, type);

                // Set the temporary column as an object, since we will pass a byte array
                type = typeof(object);
            }

            temporaryTable.Columns.Add(column.Name, type);
        }

        var containsSpatialData = columnsByName.Count > 0;
        if (containsSpatialData && !EntityFrameworkManager.SqlTypesReady)
            throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (sales@vendor.example).");

        foreach (var command in commands)
        {
            var row = temporaryTable.NewRow();
            temporaryTable.Rows.Add(row);

            foreach (var clause in ((DbInsertCommandTree)command.CommandTree).SetClauses)
            {
                var setClause = (DbSetClause)clause;
                var columnName = ((DbPropertyExpression)setClause.Property).Property.Name;

                if (setClause.Value is DbNullExpression)
                {
                    row[columnName] = DBNull.Value;
                }
                else
                {
                    Type type;
                    if (containsSpatialData && columnsByName.TryGetValue(columnName, out type))
                    {
                        // Spatial data is sent as the SQL type
                        if (type == typeof(DbGeometry))
                        {
                            var value = (DbGeometry)((DbConstantExpression)setClause.Value).Value;
                            var sqlGeometry = EntityFrameworkManager.GeometryToSqlTypesConverter(value);
                            row[columnName] = sqlGeometry;
                        }
                        else
                        {
                            var value = (DbGeography)((DbConstantExpression)setClause.Value).Value;
                            var sqlGeography = EntityFrameworkManager.GeographyToSqlTypesConverter(value);
                            row[columnName] = sqlGeography;
                        }
                    }
                    else
                    {
                        var constant = (DbConstantExpression)setClause.Value;
                        row[columnName] = constant.Value;
                    }
                }
            }
        }

        // Assigned inside the using block so it can be returned with the action after the
        // operation is disposed.
        List<BulkOperationContext> results;

        using (var bulkOperation = new EntityBulkOperation(_context.Database.Connection))
        {
            _configureOperation(bulkOperation);

            foreach (DataColumn column in temporaryTable.Columns)
            {
                ColumnMappingExtensions.Add(bulkOperation.ColumnMappings, column.ColumnName, identityColumns.ContainsKey(column.ColumnName), generatedColumns.ContainsKey(column.ColumnName) ? ColumnMappingDirectionType.Output : ColumnMappingDirectionType.Input);
            }

            bulkOperation.AllowFallback = true;
            // The DataTable is always the source here; the added-rows hook used by InsertRows is
            // not applied.
            bulkOperation.Source = temporaryTable;
            bulkOperation._destinationTableName = entityCommand.Table;
            // Same preparation settings and parameter prefix as in DeleteRowsReturningOutput, with
            // the group's commandIndex.
            bulkOperation.ResultsOnly = true;
            bulkOperation._commandParameterPrefix = commandIndex + "_";
            bulkOperation._commandParameterAddRowIndex = true;
            bulkOperation.BulkInsert();

            results = bulkOperation.ResultList;
        }

        // Runs the same read-back loop as InsertRows over the captured table, commands and shared
        // collections. Execute calls it after the batch's combined run, so row values are read
        // then and not when this method returns.
        Action fillResults = () =>
        {
            foreach (var pair in generatedColumns)
            {
                for (var j = 0; j < temporaryTable.Rows.Count; j++)
                {
                    var row = temporaryTable.Rows[j];
                    var command = commands[j];

                    var memberValue = GetMemberValue(command.Tag, pair.Value);
                    var readValue = row[pair.Key];

                    // Spatial text parsing applies only when the group has spatial columns and the
                    // value read is not DBNull.
                    if (containsSpatialData)
                    {
                        Type typeByName;
                        if (readValue != DBNull.Value && columnsByName.TryGetValue(pair.Key, out typeByName))
                        {
                            if (typeByName == typeof(DbGeometry))
                            {
                                readValue = DbGeometry.FromText(readValue.ToString());
                            }
                            else
                            {
                                readValue = DbGeography.FromText(readValue.ToString());
                            }
                        }
                    }

                    var generatedValue = CreateGeneratedValue(memberValue, readValue);
                    ((IList)generatedValues).Add(generatedValue);

                    var identifier = GetIdentifier(memberValue);
                    if (identifier != -1)
                    {
                        // Identifiers are added as in InsertRows, so later batches can use them
                        // through ApplyParameterValues.
                        generatedValuesByIdentifier.Add(identifier, readValue);
                    }
                }
            }
        };

        // Item1 holds the prepared contexts and Item2 the read-back action.
        return new Tuple<List<BulkOperationContext>, Action>(results, fillResults);
    }

    /// <summary>
    /// Update counterpart of the output variants. It builds the same DataTable as UpdateRows plus
    /// the command column and prepares the bulk update with ResultsOnly. Reading computed predicate
    /// columns back is returned as an action that Execute runs after the batch.
    /// </summary>
    public Tuple<List<BulkOperationContext>, Action> UpdateRowsReturningOutput(List<ModificationCommandInfo> commands, int commandIndex, object generatedValues, Dictionary<int, object> generatedValuesByIdentifier)
    {
        var columnsByName = new Dictionary<string, Type>();
        var predicatePrefix = "ZZZPredicate_";
        var predicateColumns = new Dictionary<string, int>();

        var updateCommand = commands[0];

        var temporaryTable = new DataTable();

        // Set columns come from the first command's set clauses, as in UpdateRows.
        foreach (var column in ((DbUpdateCommandTree)updateCommand.CommandTree).SetClauses.Select(x => updateCommand.ColumnMap[((DbPropertyExpression)((DbSetClause)x).Property).Property.Name]))
        {
            var type = DbTypeMapper.GetClrType(column.TypeName, column.PrimitiveType);

            if (type == typeof(DbGeography) || type == typeof(DbGeometry))
            {
                columnsByName.Add(column.Name, type);

                // Set the temporary column as an object, since we will pass a byte array
                type = typeof(object);
            }

            temporaryTable.Columns.Add(column.Name, type);
        }

        foreach (var column in updateCommand.Values.Select(x => updateCommand.ColumnMap[x.Key]))
        {
            var type = DbTypeMapper.GetClrType(column.TypeName, column.PrimitiveType);

            if (!IsKeyMember(column))
            {
                // Position in Columns, later used both to check IsStoreGeneratedComputed and as
                // the member index.
                predicateColumns.Add(predicatePrefix + column.Name, updateCommand.Columns.IndexOf(column));
            }

            if (type == typeof(DbGeography) || type == typeof(DbGeometry))
            {
                columnsByName.Add(predicatePrefix + column.Name, type);

                // Set the temporary column as an object, since we will pass a byte array
                type = typeof(object);
            }

            temporaryTable.Columns.Add(predicatePrefix + column.Name, type);
        }

        // Command column added after all data columns, so the ordinals of data columns are the
        // same as in UpdateRows.
        temporaryTable.Columns.Add("zzz_UpdateCommand", typeof(object));

        var containsSpatialData = columnsByName.Count > 0;

        if (containsSpatialData && !EntityFrameworkManager.SqlTypesReady)
            throw new Exception("SqlTypeAssembly could not be resolved. Please report us this error to help us to fix this issue (sales@vendor.example).");

        foreach (var command in commands)
        {
            var row = temporaryTable.NewRow();
            temporaryTable.Rows.Add(row);

            foreach (var clause in ((DbUpdateCommandTree)command.CommandTree).SetClauses)
            {
                var modifiedProperty = (DbSetClause)clause;
                var columnName = ((DbPropertyExpression)modifiedProperty.Property).Property.Name;

                if (modifiedProperty.Value is DbNullExpression)
                {
                    row[columnName] = DBNull.Value;
                }
                else
                {
                    Type type;
                    if (containsSpatialData && columnsByName.TryGetValue(columnName, out type))
                    {
                        // Spatial data is sent as the SQL type
                        if (type == typeof(DbGeometry))
                        {
                            var value = (DbGeometry)((DbConstantExpression)modifiedProperty.Value).Value;
                            var sqlGeometry = EntityFrameworkManager.GeometryToSqlTypesConverter(value);
                            row[columnName] = sqlGeometry;
                        }
                        else
                        {
                            var value = (DbGeography)((DbConstantExpression)modifiedProperty.Value).Value;
                            var sqlGeography = EntityFrameworkManager.GeographyToSqlTypesConverter(value);
                            row[columnName] = sqlGeography;
                        }
                    }
                    else
                    {
                        var constant = (DbConstantExpression)modifiedProperty.Value;
                        row[columnName] = constant.Value;
                    }
                }
            }

            // Use the originals values
            foreach (var column in command.Values)
            {
                var columnName = predicatePrefix + column.Key;

                if (column.Value == DBNull.Value)
                {
                    row[columnName] = DBNull.Value;
                    continue;
                }

                Type type;
                if (containsSpatialData && columnsByName.TryGetValue(columnName, out type))
                {
                    // Spatial data is sent as the SQL type
                    if (type == typeof(DbGeometry))
                    {
                        var value = (DbGeometry)column.Value;

                        var sqlGeometry = EntityFrameworkManager.GeometryToSqlTypesConverter(value);

                        row[columnName] = sqlGeometry;
                    }
                    else
                    {
                        var value = (DbGeography)column.Value;

                        var sqlGeography = EntityFrameworkManager.GeographyToSqlTypesConverter(value);

                        row[columnName] = sqlGeography;
                    }
                }
                else
                {
                    row[columnName] = column.Value;
                }
            }

            // Stores the translator's command object on its row, as DeleteRowsReturningOutput
            // does.
            row["zzz_UpdateCommand"] = command.Key;
        }

        List<BulkOperationContext> results;

        using (var bulkOperation = new EntityBulkOperation(_context.Database.Connection))
        {
            _configureOperation(bulkOperation);

            foreach (DataColumn column in temporaryTable.Columns)
            {
                // The command column is not mapped.
                if (column.ColumnName == "zzz_UpdateCommand") continue;

                if (column.ColumnName.StartsWith(predicatePrefix, StringComparison.InvariantCulture))
                {
                    if (predicateColumns.ContainsKey(column.ColumnName))
                    {
                        // DestinationAlias gets a new GUID with its dashes removed. This keeps
                        // aliases distinct when several update groups run in one combined batch,
                        // where ordinals from different groups could repeat.
                        var columnMapping = new ColumnMapping
                        {
                            IsConcurrencyColumn = true,
                            Direction = ColumnMappingDirectionType.None,
                            SourceName = column.ColumnName,
                            DestinationName = column.ColumnName.Substring(predicatePrefix.Length),
                            DestinationAlias = "ZZZPredicate_" + Guid.NewGuid().ToString().Replace("-", "")
                        };

                        bulkOperation.ColumnMappings.Add(columnMapping);
                    }
                    else
                    {
                        var columnMapping = new ColumnMapping
                        {
                            IsPrimaryKey = true,
                            Direction = ColumnMappingDirectionType.None,
                            SourceName = column.ColumnName,
                            DestinationName = column.ColumnName.Substring(predicatePrefix.Length),
                            DestinationAlias = "ZZZPredicate_" + Guid.NewGuid().ToString().Replace("-", "")
                        };

                        bulkOperation.ColumnMappings.Add(columnMapping);
                    }
                }
                else
                {
                    // Set columns map source to destination under the same name, as in UpdateRows.
                    ColumnMappingExtensions.Add(bulkOperation.ColumnMappings, column.ColumnName, column.ColumnName);
                }
            }

            bulkOperation.AllowFallback = true;
            bulkOperation.Source = temporaryTable;
            bulkOperation._destinationTableName = updateCommand.Table;
            bulkOperation.ResultsOnly = true;
            // The group's position in the batch prefixes its parameter names, as in the other
            // output variants.
            bulkOperation._commandParameterPrefix = commandIndex + "_";
            bulkOperation._commandParameterAddRowIndex = true;
            bulkOperation.BulkUpdate();

            results = bulkOperation.ResultList;
        }

        // Same read-back as UpdateRows, run by Execute after the batch executed.
        Action fillResults = () =>
        {
            foreach (var pair in predicateColumns)
            {
                if (!updateCommand.Columns[pair.Value].IsStoreGeneratedComputed)
                {
                    continue;
                }

                for (var j = 0; j < temporaryTable.Rows.Count; j++)
                {
                    var row = temporaryTable.Rows[j];
                    var command = commands[j];

                    var memberValue = GetMemberValue(command.Tag, pair.Value);
                    var readValue = row[pair.Key];

                    Type typeByName;
                    if (containsSpatialData && readValue != DBNull.Value && columnsByName.TryGetValue(pair.Key, out typeByName))
                    {
                        if (typeByName == typeof(DbGeometry))
                        {
                            readValue = DbGeometry.FromText(readValue.ToString());
                        }
                        else
                        {
                            readValue = DbGeography.FromText(readValue.ToString());
                        }
                    }

                    var generatedValue = CreateGeneratedValue(memberValue, readValue);
                    ((IList)generatedValues).Add(generatedValue);

                    var identifier = GetIdentifier(memberValue);
                    // An identifier that is already recorded keeps its first value.
                    if (identifier != -1 && !generatedValuesByIdentifier.ContainsKey(identifier))
                    {
                        generatedValuesByIdentifier.Add(identifier, readValue);
                    }
                }
            }
        };

        return new Tuple<List<BulkOperationContext>, Action>(results, fillResults);
    }

    /// <summary>
    /// Copies generated values from earlier commands into the set clauses that wait for them,
    /// before a group is turned into rows. For each input identifier found in
    /// generatedValuesByIdentifier, the set clause is replaced by one holding a constant, and the
    /// command tree is rebuilt. For example, if a parent insert stored identity 42 under identifier
    /// 7, a child insert whose input identifiers hold identifier 7 gets a set clause with the
    /// constant 42.
    /// </summary>
    public void ApplyParameterValues(List<ModificationCommandInfo> commands, Dictionary<int, object> generatedValuesByIdentifier)
    {
        foreach (var command in commands)
        {
            var commandTree = command.CommandTree;
            var inputIdentifiers = command.SetClauses;

            // Commands without input identifiers are left as they are. This includes function
            // commands, which BuildCommands creates without any.
            if (inputIdentifiers == null)
            {
                continue;
            }

            var replacements = new Dictionary<DbSetClause, DbSetClause>();

            for (var index = 0; index < inputIdentifiers.Count; index++)
            {
                var pair = inputIdentifiers[index];

                object value;
                if (generatedValuesByIdentifier.TryGetValue(pair.Key, out value))
                {
                    // The new clause keeps the original target property and gets the generated
                    // value as a constant expression, which the row methods read through
                    // DbConstantExpression.Value.
                    var setClause = CreateSetClause(pair.Value.Property, DbExpressionBuilder.Constant(value));
                    // Keyed by the old clause, so RebuildCommandTree can find and swap it in the
                    // tree.
                    replacements[pair.Value] = setClause;
                    // Replaces the list entry in place, so the command's SetClauses also point to
                    // the new clause.
                    inputIdentifiers[index] = new KeyValuePair<int, DbSetClause>(pair.Key, setClause);
                }
            }

            // The tree is rebuilt for every command with input identifiers, even when nothing was
            // replaced; the row methods read the rebuilt tree.
            command.CommandTree = RebuildCommandTree(commandTree, replacements);
        }
    }

    /// <summary>
    /// Marks every field of every modified, non-relationship entry as changed by setting all bits
    /// in its modified-fields BitArray, so the translator treats all properties as modified. It is
    /// skipped only when ForceUpdateUnmodifiedValues is explicitly false, which Execute sets by
    /// default for Oracle connections; unset or true both mark. GetSortedCommandBatches calls it
    /// before the translator pulls modified entries.
    /// </summary>
    public void MarkModifiedUnchangedValues()
    {
        // A null _bulkOperation, when no Execute ran first, does not stop the marking.
        if (_bulkOperation != null && _bulkOperation.ForceUpdateUnmodifiedValues.HasValue && !_bulkOperation.ForceUpdateUnmodifiedValues.Value)
        {
            return;
        }

        // Relationship entries are excluded; only entity entries get their fields marked.
        var entries = EntityBufferHelper.ToList(_objectStateManager.GetObjectStateEntries(EntityState.Modified).Where(x => !x.IsRelationship), 0);

        if (entries.Count > 0)
        {
            // GetModifiedFields returns the entry's own BitArray, so setting its bits changes the
            // entry itself.
            foreach (var modifiedFields in entries.Select(x => (BitArray)GetModifiedFields(x)))
            {
                for (var index = 0; index < modifiedFields.Length; index++)
                {
                    modifiedFields[index] = true;
                }
            }
        }
    }

    /// <summary>
    /// Turns the translator's update commands into ModificationCommandInfo records. Function
    /// commands only get their Key and StatusFlags 3. Dynamic commands also get the destination
    /// table, operator, command tree, input identifiers, all structural members as Columns, the
    /// values object as Tag and the predicate values. SchemaName joins table, operator, set column
    /// names and predicate column names; commands with the same SchemaName can share one bulk call.
    /// </summary>
    public static List<ModificationCommandInfo> BuildCommands(IEnumerable updateCommands)
    {
        var commands = new List<ModificationCommandInfo>();

        foreach (var updateCommand in updateCommands)
        {
            // The exact runtime type decides; only FunctionUpdateCommand instances are treated as
            // function commands.
            if (updateCommand.GetType() == FunctionUpdateCommandType)
            {
                commands.Add(new ModificationCommandInfo
                {
                    Key = updateCommand,
                    StatusFlags = 3
                });
                continue;
            }

            var operatorType = GetOperator(updateCommand);
            var entitySet = GetTable(updateCommand);
            var commandTree = GetModificationCommandTree(updateCommand);
            var inputIdentifiers = GetInputIdentifiers(updateCommand);
            // Deletes (operator 1) use the original values and all other operators the current
            // ones; the structural type of this object also gives Columns.
            var values = operatorType != 1 ? GetCurrentValues(updateCommand) : GetOriginalValues(updateCommand);

            // The store table name, or the entity set name when no table name is set.
            var tableName = entitySet.Table ?? entitySet.Name;
            string table;
            // Names containing a dot are bracketed so the dot is not read as a separator: schema
            // "a.b" with table "T" gives "[a.b].[T]", table "x.y" gives "[x.y]", and schema "dbo"
            // with table "Orders" gives "dbo.Orders".
            if (entitySet.Schema != null && entitySet.Schema.Contains("."))
            {
                table = "[" + entitySet.Schema + "].[" + tableName + "]";
            }
            else if (tableName.Contains("."))
            {
                table = "[" + tableName + "]";
            }
            else
            {
                table = entitySet.Schema == null ? tableName : entitySet.Schema + "." + tableName;
            }

            // An entity set with a defining query and no schema takes its schema from the first
            // "FROM [schema].[" text. For "... FROM [sales].[Orders]", match.Value is "FROM
            // [sales].[", the splits give "sales", and table becomes "[sales]." followed by the
            // name built above.
            if (entitySet.Schema == null && !string.IsNullOrEmpty(entitySet.DefiningQuery))
            {
                var match = Regex.Match(entitySet.DefiningQuery, "FROM \\[([^]]+)].\\[");
                if (match != null)
                {
                    try
                    {
                        // When the regex found nothing, Value is empty, the index into the split
                        // throws, and the empty catch leaves table as it was.
                        var schemaName = match.Value.Split('[')[1].Split(']')[0];
                        table = "[" + schemaName + "]." + table;
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Every structural member of the values' type becomes a column, in the order
            // GetAllStructuralMembers returns them. This order defines the member indexes used
            // with GetMemberValue.
            var columns = new List<EdmProperty>();
            var structuralType = GetStructuralType(values);
            foreach (var member in (IEnumerable)GetAllStructuralMembers(structuralType))
            {
                columns.Add((EdmProperty)member);
            }

            List<KeyValuePair<string, object>> predicateValues = null;
            IList<DbModificationClause> setClauses = null;

            // Updates keep set clauses and predicate, deletes only a predicate, inserts only set
            // clauses; any other operator leaves both null.
            if (operatorType == 0)
            {
                setClauses = ((DbUpdateCommandTree)commandTree).SetClauses;
                predicateValues = ExtractPredicate(((DbUpdateCommandTree)commandTree).Predicate);
            }
            else if (operatorType == 1)
            {
                predicateValues = ExtractPredicate(((DbDeleteCommandTree)commandTree).Predicate);
            }
            else if (operatorType == 2)
            {
                setClauses = ((DbInsertCommandTree)commandTree).SetClauses;
            }

            // Set column names joined with ";" in clause order, for example "Name;Total".
            var setColumnNames = "";
            if (setClauses != null)
            {
                setColumnNames = string.Join(";", setClauses.Select(x => ((DbPropertyExpression)((DbSetClause)x).Property).Property.Name));
            }

            // Predicate column names joined the same way, for example "Id;Version" for an update
            // with a version check.
            var predicateColumnNames = "";
            if (predicateValues != null)
            {
                predicateColumnNames = string.Join(";", predicateValues.Select(x => x.Key));
            }

            // Example SchemaName: an insert into dbo.Orders setting Name and Total gives
            // "dbo.Orders;2;Name;Total;", where the trailing ";" comes from the empty predicate
            // part. Values holds the predicate values and stays null for inserts.
            commands.Add(new ModificationCommandInfo
            {
                Key = updateCommand,
                Table = table,
                StatusFlags = operatorType,
                Columns = columns,
                ColumnMap = columns.ToDictionary(x => x.Name),
                Tag = values,
                CommandTree = commandTree,
                SetClauses = inputIdentifiers,
                Values = predicateValues,
                SchemaName = string.Concat(new object[] { table, ";", operatorType, ";", setColumnNames, ";", predicateColumnNames })
            });
        }

        return commands;
    }

    /// <summary>
    /// The column values that a command's WHERE predicate compares with: each "column = value" of
    /// the AND chain, and DBNull.Value for "column IS NULL" or a compared null.
    /// </summary>
    private static List<KeyValuePair<string, object>> ExtractPredicate(DbExpression predicate)
    {
        var values = new List<KeyValuePair<string, object>>();
        // An explicit stack walks AND chains of any nesting depth without recursion.
        var pending = new Stack<DbExpression>();
        pending.Push(predicate);

        while (pending.Count > 0)
        {
            var expression = pending.Pop();
            var and = expression as DbAndExpression;
            if (and != null)
            {
                // The right side is pushed first so the columns come out in predicate order.
                pending.Push(and.Right);
                pending.Push(and.Left);
                continue;
            }

            var isNull = expression as DbIsNullExpression;
            if (isNull != null)
            {
                // "column IS NULL" records DBNull, so the row methods store DBNull for that
                // predicate column.
                values.Add(new KeyValuePair<string, object>(((DbPropertyExpression)isNull.Argument).Property.Name, DBNull.Value));
                continue;
            }

            var comparison = expression as DbComparisonExpression;
            // Only equality comparisons are read; any other comparison kind falls through to the
            // exception.
            if (comparison != null && comparison.ExpressionKind == DbExpressionKind.Equals)
            {
                // The property may stand on either side, so "Id = 5" and "5 = Id" both give ("Id",
                // 5). If neither side is a property expression, the cast throws.
                var property = (comparison.Left as DbPropertyExpression) ?? (DbPropertyExpression)comparison.Right;
                var other = property == comparison.Left ? comparison.Right : comparison.Left;
                var constant = other as DbConstantExpression;
                // A side that is not a constant, or a constant with a null value, records DBNull.
                values.Add(new KeyValuePair<string, object>(property.Property.Name, constant != null && constant.Value != null ? constant.Value : DBNull.Value));
                continue;
            }

            // Any other node kind, for example an OR, stops the extraction with an exception that
            // names the kind.
            throw new Exception("Unsupported predicate in a modification command: " + expression.ExpressionKind);
        }

        // Example: "(Id = 5 AND Version = 3) AND Note IS NULL" yields ("Id", 5), ("Version", 3),
        // ("Note", DBNull) in that order.
        return values;
    }

    /// <summary>
    /// Has the translator produce all commands and orders them into batches. The steps run in a
    /// fixed order: fields are marked first so the pull sees them, modified and unchanged entries
    /// are pulled, constraints and referential integrity are checked, dynamic and function commands
    /// are produced, and an orderer builds the dependency graph that TryTopologicalSort sorts. If
    /// commands are left unsorted, the translator's own dependency ordering error is thrown for
    /// them.
    /// </summary>
    public List<List<List<ModificationCommandInfo>>> GetSortedCommandBatches()
    {
        MarkModifiedUnchangedValues();

        PullModifiedEntries(_updateTranslator);
        PullUnchangedEntries(_updateTranslator);
        ValidateConstraints(_updateTranslator);
        ValidateReferentialIntegrity(_updateTranslator);

        var dynamicCommands = ProduceDynamicCommands(_updateTranslator);
        var functionCommands = ProduceFunctionCommands(_updateTranslator);
        var orderer = CreateCommandOrderer(_updateTranslator, dynamicCommands, functionCommands);

        // Invoked through reflection because the method is closed over the internal command type.
        // Item1 reports success, Item2 holds the batches and Item3 the commands left unsorted.
        var result = (Tuple<bool, List<List<List<ModificationCommandInfo>>>, IEnumerable>)TryTopologicalSortMethod.Invoke(this, new object[] { orderer });

        if (!result.Item1)
        {
            throw DependencyOrderingError(_updateTranslator, result.Item3);
        }

        return result.Item2;
    }

    /// <summary>
    /// Sorts the orderer's dependency graph into batches, each a list of groups. Commands without
    /// predecessors start as ready. A batch takes ready commands in ascending order until the next
    /// ready one has a different StatusFlags. Commands freed while a batch is built wait for the
    /// next one, so a command always lands in a later batch than everything it depends on. Each
    /// batch is then split into groups by SchemaName. The graph's counts and successor map are
    /// changed while sorting.
    /// </summary>
    public static Tuple<bool, List<List<List<ModificationCommandInfo>>>, IEnumerable> TryTopologicalSort<TVertex>(object orderer)
    {
        // Comparer<TVertex>.Default orders ready commands, so the command type's own comparison
        // decides which ready command comes first.
        var readyVertices = new SortedSet<TVertex>(Comparer<TVertex>.Default);
        var vertices = (HashSet<TVertex>)GetVertices(orderer);
        var predecessorCounts = (Dictionary<TVertex, int>)GetPredecessorCounts(orderer);
        var successorMap = (Dictionary<TVertex, HashSet<TVertex>>)GetSuccessorMap(orderer);

        // One record per graph vertex, built by BuildCommands; Key holds the vertex itself, which
        // keys the dictionary below.
        var remainingCommands = BuildCommands(vertices);
        var commandsByVertex = remainingCommands.ToDictionary(x => x.Key);

        foreach (var command in remainingCommands)
        {
            int predecessorCount;
            // A vertex missing from predecessorCounts counts as having no predecessors.
            if (predecessorCounts.TryGetValue((TVertex)command.Key, out predecessorCount) && predecessorCount != 0)
            {
                continue;
            }

            readyVertices.Add((TVertex)command.Key);
        }

        var batches = new List<List<List<ModificationCommandInfo>>>();

        while (readyVertices.Count > 0)
        {
            // Commands freed while this batch is built; they join readyVertices only after the
            // batch is closed.
            var nextReadyCommands = new List<ModificationCommandInfo>();
            var batchCommands = new List<ModificationCommandInfo>();

            while (readyVertices.Count > 0)
            {
                var vertex = readyVertices.Min;
                readyVertices.Remove(vertex);

                HashSet<TVertex> successors;
                if (successorMap.TryGetValue(vertex, out successors))
                {
                    foreach (var successor in successors)
                    {
                        // Decrements the successor's count. At zero all its predecessors are
                        // placed, but the successor is held for the next batch.
                        var count = predecessorCounts[successor] - 1;
                        predecessorCounts[successor] = count;

                        if (count == 0)
                        {
                            nextReadyCommands.Add(commandsByVertex[successor]);
                        }
                    }

                    // The vertex's outgoing edges are removed once followed, so they are never
                    // counted again.
                    successorMap.Remove(vertex);
                }

                var command = commandsByVertex[vertex];
                batchCommands.Add(command);
                remainingCommands.Remove(command);

                // Ends the batch when the next ready command has a different operator. For
                // example, with ready commands U1 (update) and I1 (insert) and U1 first, U1 forms
                // this batch alone and I1 opens the next one. As a result all commands in one
                // batch share StatusFlags.
                if (readyVertices.Count > 0 && command.StatusFlags != commandsByVertex[readyVertices.Min].StatusFlags)
                {
                    break;
                }
            }

            // With PreserveTopologicalSortOrder, only neighbouring commands with equal SchemaName
            // share a group: keys A, A, B, A give groups [A, A], [B], [A]. Without it, GroupBy
            // gives [A, A, A], [B].
            if (EntityFrameworkManager.PreserveTopologicalSortOrder)
            {
                // The empty start value differs from every SchemaName, including the null of
                // function commands, so the first command always opens a group.
                var lastKey = "";
                List<ModificationCommandInfo> group = null;
                var groups = new List<List<ModificationCommandInfo>>();

                foreach (var command in batchCommands)
                {
                    if (command.SchemaName != lastKey)
                    {
                        lastKey = command.SchemaName;
                        group = new List<ModificationCommandInfo>();
                        groups.Add(group);
                    }

                    group.Add(command);
                }

                batches.Add(new List<List<ModificationCommandInfo>>(groups));
            }
            else
            {
                // GroupBy keeps groups in the order their keys first appear and keeps each group's
                // commands in batch order.
                var groups = batchCommands.GroupBy(x => x.SchemaName).Select(x => EntityBufferHelper.ToList(x, 0));
                batches.Add(new List<List<ModificationCommandInfo>>(groups));
            }

            if (nextReadyCommands.Count > 0)
            {
                // Freed commands join the ready set only now, so they start the next batch.
                nextReadyCommands.ForEach(x => readyVertices.Add((TVertex)x.Key));
            }
        }

        // When a log callback is set, the batch, group and command layout is written to it as
        // comment lines, with each command's SchemaName.
        if (EntityFrameworkManager.LogUniqueIndexIssue != null)
        {
            var builder = new StringBuilder();
            builder.AppendLine("-- TryTopologicalSort List Start");
            builder.AppendLine();

            for (var batchIndex = 0; batchIndex < batches.Count; batchIndex++)
            {
                builder.AppendLine();
                builder.AppendLine("-- Batch Start:" + batchIndex);
                builder.AppendLine();

                var batch = batches[batchIndex];
                for (var tableIndex = 0; tableIndex < batch.Count; tableIndex++)
                {
                    builder.AppendLine();
                    builder.AppendLine("-- Batch:" + batchIndex + ", Table:" + tableIndex);
                    builder.AppendLine();

                    var group = batch[tableIndex];
                    for (var commandIndex = 0; commandIndex < group.Count; commandIndex++)
                    {
                        builder.AppendLine();
                        builder.AppendLine("-- Batch:" + batchIndex + ", Table:" + tableIndex + ", Command:" + commandIndex);
                        builder.AppendLine();

                        builder.AppendLine(group[commandIndex].SchemaName);
                    }

                    builder.AppendLine();
                    builder.AppendLine("-- Batch End:" + batchIndex + ", Table End:" + tableIndex);
                }

                builder.AppendLine();
                builder.AppendLine("-- Batch End:" + batchIndex);
                builder.AppendLine();
            }

            builder.AppendLine();
            builder.AppendLine("-- TryTopologicalSort List End");

            EntityFrameworkManager.LogUniqueIndexIssue(builder.ToString());
        }

        // All commands placed means success with an empty remainder. Otherwise the commands still
        // waiting on predecessors, which only a dependency cycle leaves behind, are returned with
        // false.
        if (remainingCommands.Count == 0)
        {
            return new Tuple<bool, List<List<List<ModificationCommandInfo>>>, IEnumerable>(true, EntityBufferHelper.ToList(batches, 0), Enumerable.Empty<TVertex>());
        }

        return new Tuple<bool, List<List<List<ModificationCommandInfo>>>, IEnumerable>(false, EntityBufferHelper.ToList(batches, 0), remainingCommands.Select(x => x.Key));
    }

    /// <summary>
    /// Finds the framework's internal types by name in the assembly that defines the ObjectContext
    /// in use. Each delegate is built as a compiled expression tree that casts its object arguments
    /// to those types and reads a non-public field or property, or calls a non-public method or
    /// constructor. When a type or member is not found, the lookup returns null and building the
    /// expression throws, which leaves _isInitialized false.
    /// </summary>
    public void InitializeDelegates()
    {
        const BindingFlags instanceFlags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        const BindingFlags staticFlags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        // GetRealType gives the runtime type of the ObjectContext, whose assembly holds the
        // internal types looked up below.
        var assembly = DbContextExtensions.GetRealType(_objectContext).Assembly;

        var objectContextType = assembly.GetType("System.Data.Entity.Core.Objects.ObjectContext");
        var entityAdapterInterfaceType = assembly.GetType("System.Data.Entity.Core.EntityClient.Internal.IEntityAdapter");
        var entityAdapterType = assembly.GetType("System.Data.Entity.Core.EntityClient.Internal.EntityAdapter");
        var updateTranslatorType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator");
        var entityEntryType = assembly.GetType("System.Data.Entity.Core.Objects.EntityEntry");
        var dynamicUpdateCommandType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.DynamicUpdateCommand");
        var typeHelpersType = assembly.GetType("System.Data.Entity.Core.Common.TypeHelpers");
        var propagatorResultType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.PropagatorResult");
        var unmodifiedStructuralValueType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.PropagatorResult+UnmodifiedStructuralValue");
        // KeyValuePair<PropagatorResult, object> is one generated value; a List of it is what
        // BackPropagateServerGen and the function command's Execute take.
        var generatedValueType = typeof(KeyValuePair<,>).MakeGenericType(propagatorResultType, typeof(object));
        var generatedValueListType = typeof(List<>).MakeGenericType(generatedValueType);
        var constraintValidatorType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateTranslator+RelationshipConstraintValidator");
        var keyManagerType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.KeyManager");
        var commandOrdererType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateCommandOrderer");
        var updateCommandType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.UpdateCommand");
        // Graph closed over UpdateCommand; the orderer object is cast to it to read its vertex,
        // successor and predecessor fields.
        var graphType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.Graph`1").MakeGenericType(updateCommandType);
        FunctionUpdateCommandType = assembly.GetType("System.Data.Entity.Core.Mapping.Update.Internal.FunctionUpdateCommand");
        var updateCommandEnumerableType = typeof(IEnumerable<>).MakeGenericType(updateCommandType);

        // ObjectContext
        var contextParameter = Expression.Parameter(typeof(IObjectContextAdapter));
        // Reads the ObjectContext's non-public _objectStateManager field directly.
        GetObjectStateManager = Expression.Lambda<Func<IObjectContextAdapter, ObjectStateManager>>(
            Expression.Field(Expression.Convert(contextParameter, objectContextType), objectContextType.GetField("_objectStateManager", instanceFlags)),
            contextParameter).Compile();

        var adapterContextParameter = Expression.Parameter(typeof(IObjectContextAdapter));
        // Reads the ObjectContext's non-public _adapter field, which Execute configures and turns
        // into the update translator.
        GetEntityAdapter = Expression.Lambda<Func<IObjectContextAdapter, object>>(
            Expression.Field(Expression.Convert(adapterContextParameter, objectContextType), objectContextType.GetField("_adapter", instanceFlags)),
            adapterContextParameter).Compile();

        // EntityAdapter
        var adapterParameter = Expression.Parameter(typeof(object));
        var connectionParameter = Expression.Parameter(typeof(EntityConnection));
        // Assigns the entity connection through the IEntityAdapter interface's Connection
        // property.
        SetAdapterConnection = Expression.Lambda<Action<object, EntityConnection>>(
            Expression.Assign(Expression.Property(Expression.Convert(adapterParameter, entityAdapterInterfaceType), entityAdapterInterfaceType.GetProperty("Connection")), connectionParameter),
            adapterParameter, connectionParameter).Compile();

        var translatorAdapterParameter = Expression.Parameter(typeof(object));
        // Calls the translator's constructor that takes the entity adapter.
        CreateUpdateTranslator = Expression.Lambda<Func<object, object>>(
            Expression.New(updateTranslatorType.GetConstructor(new[] { entityAdapterType }), Expression.Convert(translatorAdapterParameter, entityAdapterType)),
            translatorAdapterParameter).Compile();

        // ObjectStateManager
        var stateManagerParameter = Expression.Parameter(typeof(ObjectStateManager));
        DetectChanges = Expression.Lambda<Action<ObjectStateManager>>(
            Expression.Call(stateManagerParameter, typeof(ObjectStateManager).GetMethod("DetectChanges", instanceFlags)),
            stateManagerParameter).Compile();

        // EntityEntry
        var entryParameter = Expression.Parameter(typeof(object));
        GetModifiedFields = Expression.Lambda<Func<object, object>>(
            Expression.Field(Expression.Convert(entryParameter, entityEntryType), entityEntryType.GetField("_modifiedFields", instanceFlags)),
            entryParameter).Compile();

        // DynamicUpdateCommand
        var tableCommandParameter = Expression.Parameter(typeof(object));
        GetTable = Expression.Lambda<Func<object, EntitySet>>(
            Expression.Property(Expression.Convert(tableCommandParameter, dynamicUpdateCommandType), dynamicUpdateCommandType.GetProperty("Table", instanceFlags)),
            tableCommandParameter).Compile();

        var operatorCommandParameter = Expression.Parameter(typeof(object));
        // Operator is an enum property; converting it to byte gives the 0, 1 and 2 codes used
        // throughout.
        GetOperator = Expression.Lambda<Func<object, byte>>(
            Expression.Convert(Expression.Property(Expression.Convert(operatorCommandParameter, dynamicUpdateCommandType), dynamicUpdateCommandType.GetProperty("Operator", instanceFlags)), typeof(byte)),
            operatorCommandParameter).Compile();

        // FunctionUpdateCommand
        var functionCommandParameter = Expression.Parameter(typeof(object));
        var identifierValuesParameter = Expression.Parameter(typeof(Dictionary<int, object>));
        var generatedValuesParameter = Expression.Parameter(typeof(object));
        // The Execute overload that takes the identifier dictionary and the generated value list;
        // the list argument is cast to the generic list type inside the delegate.
        var executeMethod = FunctionUpdateCommandType.GetMethod("Execute", instanceFlags, null, new[] { typeof(Dictionary<int, object>), generatedValueListType }, null);
        ExecuteFunctionCommand = Expression.Lambda<Action<object, Dictionary<int, object>, object>>(
            Expression.Call(Expression.Convert(functionCommandParameter, FunctionUpdateCommandType), executeMethod, identifierValuesParameter, Expression.Convert(generatedValuesParameter, generatedValueListType)),
            functionCommandParameter, identifierValuesParameter, generatedValuesParameter).Compile();

        var currentValuesParameter = Expression.Parameter(typeof(object));
        GetCurrentValues = Expression.Lambda<Func<object, object>>(
            Expression.Property(Expression.Convert(currentValuesParameter, dynamicUpdateCommandType), dynamicUpdateCommandType.GetProperty("CurrentValues", instanceFlags)),
            currentValuesParameter).Compile();

        var originalValuesParameter = Expression.Parameter(typeof(object));
        GetOriginalValues = Expression.Lambda<Func<object, object>>(
            Expression.Property(Expression.Convert(originalValuesParameter, dynamicUpdateCommandType), dynamicUpdateCommandType.GetProperty("OriginalValues", instanceFlags)),
            originalValuesParameter).Compile();

        // PropagatorResult
        var resultParameter = Expression.Parameter(typeof(object));
        GetStructuralType = Expression.Lambda<Func<object, StructuralType>>(
            Expression.Property(Expression.Convert(resultParameter, propagatorResultType), propagatorResultType.GetProperty("StructuralType", instanceFlags)),
            resultParameter).Compile();

        // TypeHelpers
        var structuralTypeParameter = Expression.Parameter(typeof(StructuralType));
        var getAllStructuralMembersMethod = typeHelpersType.GetMethod("GetAllStructuralMembers", staticFlags, null, new[] { typeof(StructuralType) }, null);
        GetAllStructuralMembers = Expression.Lambda<Func<StructuralType, object>>(
            Expression.Call(null, getAllStructuralMembersMethod, structuralTypeParameter),
            structuralTypeParameter).Compile();

        var commandTreeParameter = Expression.Parameter(typeof(object));
        // Reads the dynamic command's non-public _modificationCommandTree field, which
        // BuildCommands stores as CommandTree.
        GetModificationCommandTree = Expression.Lambda<Func<object, DbModificationCommandTree>>(
            Expression.Field(Expression.Convert(commandTreeParameter, dynamicUpdateCommandType), dynamicUpdateCommandType.GetField("_modificationCommandTree", instanceFlags)),
            commandTreeParameter).Compile();

        // EdmProperty
        var propertyParameter = Expression.Parameter(typeof(EdmProperty));
        IsKeyMember = Expression.Lambda<Func<EdmProperty, bool>>(
            Expression.Property(propertyParameter, typeof(EdmProperty).GetProperty("IsKeyMember", instanceFlags)),
            propertyParameter).Compile();

        // Generated values
        var generatedResultParameter = Expression.Parameter(typeof(object));
        var generatedValueParameter = Expression.Parameter(typeof(object));
        CreateGeneratedValue = Expression.Lambda<Func<object, object, object>>(
            Expression.Convert(Expression.New(generatedValueType.GetConstructor(new[] { propagatorResultType, typeof(object) }), Expression.Convert(generatedResultParameter, propagatorResultType), generatedValueParameter), typeof(object)),
            generatedResultParameter, generatedValueParameter).Compile();

        var structuralValueParameter = Expression.Parameter(typeof(object));
        var memberIndexParameter = Expression.Parameter(typeof(int));
        // GetMemberValue is looked up on the nested UnmodifiedStructuralValue type, and the Tag
        // passed in is cast to that type.
        var getMemberValueMethod = unmodifiedStructuralValueType.GetMethod("GetMemberValue", instanceFlags, null, new[] { typeof(int) }, null);
        GetMemberValue = Expression.Lambda<Func<object, int, object>>(
            Expression.Call(Expression.Convert(structuralValueParameter, unmodifiedStructuralValueType), getMemberValueMethod, memberIndexParameter),
            structuralValueParameter, memberIndexParameter).Compile();

        // Creates the empty list of generated value pairs that Execute fills across all groups.
        CreateGeneratedValueList = Expression.Lambda<Func<object>>(
            Expression.New(generatedValueListType.GetConstructor(Type.EmptyTypes))).Compile();

        var identifierParameter = Expression.Parameter(typeof(object));
        GetIdentifier = Expression.Lambda<Func<object, int>>(
            Expression.Property(Expression.Convert(identifierParameter, propagatorResultType), propagatorResultType.GetProperty("Identifier", instanceFlags)),
            identifierParameter).Compile();

        // UpdateTranslator
        var backPropagateTranslatorParameter = Expression.Parameter(typeof(object));
        var backPropagateValuesParameter = Expression.Parameter(typeof(object));
        // BackPropagateServerGen takes the typed list, so the object argument is cast to it inside
        // the delegate.
        var backPropagateMethod = updateTranslatorType.GetMethod("BackPropagateServerGen", instanceFlags, null, new[] { generatedValueListType }, null);
        BackPropagateServerGen = Expression.Lambda<Action<object, object>>(
            Expression.Call(Expression.Convert(backPropagateTranslatorParameter, updateTranslatorType), backPropagateMethod, Expression.Convert(backPropagateValuesParameter, generatedValueListType)),
            backPropagateTranslatorParameter, backPropagateValuesParameter).Compile();

        var acceptTranslatorParameter = Expression.Parameter(typeof(object));
        var acceptChangesMethod = updateTranslatorType.GetMethod("AcceptChanges", instanceFlags, null, Type.EmptyTypes, null);
        AcceptChanges = Expression.Lambda<Action<object>>(
            Expression.Call(Expression.Convert(acceptTranslatorParameter, updateTranslatorType), acceptChangesMethod),
            acceptTranslatorParameter).Compile();

        var inputIdentifiersParameter = Expression.Parameter(typeof(object));
        GetInputIdentifiers = Expression.Lambda<Func<object, List<KeyValuePair<int, DbSetClause>>>>(
            Expression.Field(Expression.Convert(inputIdentifiersParameter, dynamicUpdateCommandType), dynamicUpdateCommandType.GetField("_inputIdentifiers", instanceFlags)),
            inputIdentifiersParameter).Compile();

        // DbSetClause
        var setPropertyParameter = Expression.Parameter(typeof(DbExpression));
        var setValueParameter = Expression.Parameter(typeof(DbExpression));
        // DbSetClause's constructor is looked up with instance flags, so a non-public constructor
        // is found as well.
        var setClauseConstructor = typeof(DbSetClause).GetConstructor(instanceFlags, null, new[] { typeof(DbExpression), typeof(DbExpression) }, null);
        CreateSetClause = Expression.Lambda<Func<DbExpression, DbExpression, DbSetClause>>(
            Expression.New(setClauseConstructor, setPropertyParameter, setValueParameter),
            setPropertyParameter, setValueParameter).Compile();

        var rebuildTreeParameter = Expression.Parameter(typeof(DbModificationCommandTree));
        var rebuildClausesParameter = Expression.Parameter(typeof(Dictionary<DbSetClause, DbSetClause>));
        // The static RebuildCommandTree of the dynamic command type, which ApplyParameterValues
        // calls with the replaced set clauses.
        var rebuildMethod = dynamicUpdateCommandType.GetMethod("RebuildCommandTree", staticFlags, null, new[] { typeof(DbModificationCommandTree), typeof(Dictionary<DbSetClause, DbSetClause>) }, null);
        RebuildCommandTree = Expression.Lambda<Func<DbModificationCommandTree, Dictionary<DbSetClause, DbSetClause>, DbModificationCommandTree>>(
            Expression.Call(null, rebuildMethod, rebuildTreeParameter, rebuildClausesParameter),
            rebuildTreeParameter, rebuildClausesParameter).Compile();

        var acceptAdapterParameter = Expression.Parameter(typeof(object));
        var acceptValueParameter = Expression.Parameter(typeof(bool));
        // Sets AcceptChangesDuringUpdate on the adapter; Execute sets it to false before creating
        // the translator.
        SetAcceptChangesDuringUpdate = Expression.Lambda<Action<object, bool>>(
            Expression.Assign(Expression.Property(Expression.Convert(acceptAdapterParameter, entityAdapterType), entityAdapterType.GetProperty("AcceptChangesDuringUpdate", instanceFlags)), acceptValueParameter),
            acceptAdapterParameter, acceptValueParameter).Compile();

        var pullModifiedParameter = Expression.Parameter(typeof(object));
        var pullModifiedMethod = updateTranslatorType.GetMethod("PullModifiedEntriesFromStateManager", instanceFlags, null, Type.EmptyTypes, null);
        PullModifiedEntries = Expression.Lambda<Action<object>>(
            Expression.Call(Expression.Convert(pullModifiedParameter, updateTranslatorType), pullModifiedMethod),
            pullModifiedParameter).Compile();

        var pullUnchangedParameter = Expression.Parameter(typeof(object));
        var pullUnchangedMethod = updateTranslatorType.GetMethod("PullUnchangedEntriesFromStateManager", instanceFlags, null, Type.EmptyTypes, null);
        PullUnchangedEntries = Expression.Lambda<Action<object>>(
            Expression.Call(Expression.Convert(pullUnchangedParameter, updateTranslatorType), pullUnchangedMethod),
            pullUnchangedParameter).Compile();

        var constraintTranslatorParameter = Expression.Parameter(typeof(object));
        // ValidateConstraints is called on the translator's _constraintValidator field, not on the
        // translator itself.
        var constraintValidator = Expression.Field(Expression.Convert(constraintTranslatorParameter, updateTranslatorType), updateTranslatorType.GetField("_constraintValidator", instanceFlags));
        var validateConstraintsMethod = constraintValidatorType.GetMethod("ValidateConstraints", instanceFlags, null, Type.EmptyTypes, null);
        ValidateConstraints = Expression.Lambda<Action<object>>(
            Expression.Call(constraintValidator, validateConstraintsMethod),
            constraintTranslatorParameter).Compile();

        var keyManagerTranslatorParameter = Expression.Parameter(typeof(object));
        // The referential integrity check runs on the translator's KeyManager property.
        var keyManager = Expression.Property(Expression.Convert(keyManagerTranslatorParameter, updateTranslatorType), updateTranslatorType.GetProperty("KeyManager", instanceFlags));
        var validateGraphMethod = keyManagerType.GetMethod("ValidateReferentialIntegrityGraphAcyclic", instanceFlags, null, Type.EmptyTypes, null);
        ValidateReferentialIntegrity = Expression.Lambda<Action<object>>(
            Expression.Call(keyManager, validateGraphMethod),
            keyManagerTranslatorParameter).Compile();

        var dynamicTranslatorParameter = Expression.Parameter(typeof(object));
        var produceDynamicMethod = updateTranslatorType.GetMethod("ProduceDynamicCommands", instanceFlags, null, Type.EmptyTypes, null);
        ProduceDynamicCommands = Expression.Lambda<Func<object, IEnumerable<object>>>(
            Expression.Call(Expression.Convert(dynamicTranslatorParameter, updateTranslatorType), produceDynamicMethod),
            dynamicTranslatorParameter).Compile();

        var functionTranslatorParameter = Expression.Parameter(typeof(object));
        var produceFunctionMethod = updateTranslatorType.GetMethod("ProduceFunctionCommands", instanceFlags, null, Type.EmptyTypes, null);
        ProduceFunctionCommands = Expression.Lambda<Func<object, IEnumerable<object>>>(
            Expression.Call(Expression.Convert(functionTranslatorParameter, updateTranslatorType), produceFunctionMethod),
            functionTranslatorParameter).Compile();

        // UpdateCommandOrderer
        var ordererTranslatorParameter = Expression.Parameter(typeof(object));
        var dynamicCommandsParameter = Expression.Parameter(typeof(IEnumerable));
        var functionCommandsParameter = Expression.Parameter(typeof(IEnumerable));
        // Enumerable.Concat is closed over UpdateCommand, so the dynamic and function commands,
        // passed in as untyped sequences, become one typed sequence for the orderer's constructor.
        var concatMethod = typeof(Enumerable).GetMethod("Concat", staticFlags).MakeGenericMethod(updateCommandType);
        var allCommands = Expression.Call(null, concatMethod, Expression.Convert(dynamicCommandsParameter, updateCommandEnumerableType), Expression.Convert(functionCommandsParameter, updateCommandEnumerableType));
        var ordererConstructor = commandOrdererType.GetConstructor(instanceFlags, null, new[] { updateCommandEnumerableType, updateTranslatorType }, null);
        CreateCommandOrderer = Expression.Lambda<Func<object, IEnumerable, IEnumerable, object>>(
            Expression.New(ordererConstructor, allCommands, Expression.Convert(ordererTranslatorParameter, updateTranslatorType)),
            ordererTranslatorParameter, dynamicCommandsParameter, functionCommandsParameter).Compile();

        // Graph
        var verticesParameter = Expression.Parameter(typeof(object));
        GetVertices = Expression.Lambda<Func<object, object>>(
            Expression.Field(Expression.Convert(verticesParameter, graphType), graphType.GetField("m_vertices", instanceFlags)),
            verticesParameter).Compile();

        var successorMapParameter = Expression.Parameter(typeof(object));
        GetSuccessorMap = Expression.Lambda<Func<object, object>>(
            Expression.Field(Expression.Convert(successorMapParameter, graphType), graphType.GetField("m_successorMap", instanceFlags)),
            successorMapParameter).Compile();

        var predecessorCountsParameter = Expression.Parameter(typeof(object));
        GetPredecessorCounts = Expression.Lambda<Func<object, object>>(
            Expression.Field(Expression.Convert(predecessorCountsParameter, graphType), graphType.GetField("m_predecessorCounts", instanceFlags)),
            predecessorCountsParameter).Compile();

        // TryTopologicalSort is taken from EntityFrameworkManager and closed over the internal
        // command type.
        TryTopologicalSortMethod = typeof(EntityFrameworkManager).GetMethod("TryTopologicalSort", staticFlags).MakeGenericMethod(updateCommandType);

        var errorTranslatorParameter = Expression.Parameter(typeof(object));
        var remainderParameter = Expression.Parameter(typeof(IEnumerable));
        // The error method takes the remaining commands as a typed sequence, so the untyped
        // remainder is cast inside the delegate.
        var dependencyOrderingErrorMethod = updateTranslatorType.GetMethod("DependencyOrderingError", instanceFlags, null, new[] { updateCommandEnumerableType }, null);
        DependencyOrderingError = Expression.Lambda<Func<object, IEnumerable, Exception>>(
            Expression.Call(Expression.Convert(errorTranslatorParameter, updateTranslatorType), dependencyOrderingErrorMethod, Expression.Convert(remainderParameter, updateCommandEnumerableType)),
            errorTranslatorParameter, remainderParameter).Compile();

        // Set last, so the flag is true only when every assignment above succeeded.
        _isInitialized = true;
    }

    /// <summary>
    /// Runs the whole save. It prepares the translator, detects changes, sorts commands into
    /// batches and runs each group with the matching row method on a connection chosen by
    /// _configureOperation. It then propagates generated values and accepts changes. It returns
    /// early when there is no state manager or no added, deleted or modified entry. A transaction
    /// it starts is committed at the end or rolled back on error, and a connection it opens is
    /// closed in finally.
    /// </summary>
    public void Execute()
    {
        _objectStateManager = GetObjectStateManager(_objectContext);

        if (_objectStateManager != null)
        {
            // The adapter is given the context's entity connection and told not to accept changes
            // during update before the translator is created from it.
            var entityAdapter = GetEntityAdapter(_objectContext);
            SetAdapterConnection(entityAdapter, ConnectionHelpers.GetEntityConnection(_context.Database));
            SetAcceptChangesDuringUpdate(entityAdapter, false);
            _updateTranslator = CreateUpdateTranslator(entityAdapter);
        }

        if (_objectStateManager == null)
        {
            return;
        }

        // Walks up base types to DbContext itself, because the private _internalContext field is
        // declared there and GetField does not return private fields of base types.
        var contextType = _context.GetType();
        while (contextType.FullName != "System.Data.Entity.DbContext")
        {
            contextType = contextType.BaseType;
        }

        var internalContextField = contextType.GetField("_internalContext", BindingFlags.Instance | BindingFlags.NonPublic);
        _internalContext = internalContextField.GetValue(_context);

        // With automatic detection off, only changes already recorded in the state manager are
        // saved.
        if (_context.Configuration.AutoDetectChangesEnabled)
        {
            DetectChanges(_objectStateManager);
        }

        // This check comes after change detection, so edits found by detection still count.
        if (!_objectStateManager.GetObjectStateEntries(EntityState.Added | EntityState.Deleted | EntityState.Modified).Any())
        {
            return;
        }

        // Shared with the closure below, which sets them when it opens a closed connection or
        // starts a transaction; commit, rollback and finally read them.
        var ownsConnection = false;
        DbContextTransaction internalTransaction = null;

        // Prepares each bulk operation. Connection and transaction are cleared, the global builder
        // and then the per-call action may set options, and timeouts are derived. When no
        // connection was supplied, the context's connection and its store transaction are used,
        // with both unwrapped when the connection is a recognised wrapper around a SqlConnection.
        _configureOperation = operation =>
        {
            operation.Connection = null;
            operation.Transaction = null;

            if (EntityFrameworkManager.BulkOperationBuilder != null)
            {
                EntityFrameworkManager.BulkOperationBuilder(operation);
            }

            if (_bulkOperationAction != null)
            {
                _bulkOperationAction(operation);
            }

            // A zero BatchTimeout is replaced only when the context has a CommandTimeout. Example:
            // CommandTimeout 30 with ConnectionTimeout 15 gives max(120, 30) = 120, then max(120,
            // 15) = 120; CommandTimeout 300 gives 300. A CommandTimeout of 0 sets UseNoTimeout
            // instead.
            if (operation.BatchTimeout == 0 && _context.Database.CommandTimeout.HasValue)
            {
                if (_context.Database.CommandTimeout.Value != 0)
                {
                    operation.BatchTimeout = Math.Max(120, _context.Database.CommandTimeout.Value);
                    operation.BatchTimeout = Math.Max(operation.BatchTimeout, _context.Database.Connection.ConnectionTimeout);
                }
                else
                {
                    operation.UseNoTimeout = true;
                }
            }

            // A connection set by the builder or the action is used as it is, and connection
            // opening and transaction setup are skipped.
            if (operation.Connection != null)
            {
                return;
            }

            var contextConnection = _context.Database.Connection;
            var connectionTypeName = contextConnection.GetType().FullName;
            // Two wrapper connection types are recognised by type name, and only when their inner
            // connection is a SqlConnection. The operation then works on the inner connection and
            // the unwrapped transaction.
            var isGlimpse = contextConnection.GetType().Name == "GlimpseDbConnection" && ConnectionInspector.GetGlimpseInnerConnection(contextConnection) is SqlConnection;
            var isProfiler = connectionTypeName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture) && ConnectionInspector.GetProfilerInnerConnection(contextConnection) is SqlConnection;

            if (isGlimpse)
            {
                operation.Connection = ConnectionInspector.GetGlimpseInnerConnection(contextConnection);
                if (ConnectionHelpers.GetStoreTransaction(_context.Database) != null)
                {
                    operation.Transaction = TransactionUnwrapper.UnwrapGlimpse(ConnectionHelpers.GetStoreTransaction(_context.Database));
                }
            }
            else if (isProfiler)
            {
                operation.Connection = ConnectionInspector.GetProfilerInnerConnection(contextConnection);
                if (ConnectionHelpers.GetStoreTransaction(_context.Database) != null)
                {
                    operation.Transaction = TransactionUnwrapper.UnwrapProfiler(ConnectionHelpers.GetStoreTransaction(_context.Database));
                }
            }
            else
            {
                operation.Connection = contextConnection;
                operation.Transaction = ConnectionHelpers.GetStoreTransaction(_context.Database);
            }

            // Opening a closed connection here makes Execute responsible for closing it in
            // finally.
            if (operation.Connection.State == ConnectionState.Closed)
            {
                ownsConnection = true;
                DbContextExtensions.OpenConnection(operation.Connection, _context);
            }

            // A transaction already in use, or UseInternalTransaction off, means no transaction is
            // started.
            if (operation.Transaction != null || !operation.UseInternalTransaction)
            {
                return;
            }

            // Starts a context transaction, kept for commit or rollback in Execute, and hands its
            // store transaction to the operation, unwrapped like the connection.
            internalTransaction = _context.Database.BeginTransaction();

            if (isGlimpse)
            {
                operation.Transaction = TransactionUnwrapper.UnwrapGlimpse(ConnectionHelpers.GetStoreTransaction(_context.Database));
            }
            else if (isProfiler)
            {
                operation.Transaction = TransactionUnwrapper.UnwrapProfiler(ConnectionHelpers.GetStoreTransaction(_context.Database));
            }
            else
            {
                operation.Transaction = ConnectionHelpers.GetStoreTransaction(_context.Database);
            }
        };

        try
        {
            // Template operation that gets the same global and per-call settings; its options are
            // read before any command runs.
            _bulkOperation = new BulkOperation();

            if (EntityFrameworkManager.BulkOperationBuilder != null)
            {
                EntityFrameworkManager.BulkOperationBuilder(_bulkOperation);
            }

            if (_bulkOperationAction != null)
            {
                _bulkOperationAction(_bulkOperation);
            }

            // Unless a custom provider is configured, the provider is recognised from substrings
            // of the lowercase connection ToString text and the connection's type name.
            var connectionText = _context.Database.Connection.ToString().ToLower(CultureInfo.InvariantCulture);
            var connectionTypeName = _context.Database.Connection.GetType().FullName;
            var skipPropagation = _bulkOperation.SkipPropagationAndAcceptChanges;

            var isGlimpseSqlServer = false;
            var isProfilerSqlServer = false;
            var isSqlServer = false;
            var isSqlite = false;
            var isPostgreSql = false;
            var isMySql = false;
            var isOracleDevart = false;
            var isOracle = false;
            var isOracleManaged = false;
            var isProfilerOracleDevart = false;
            var isProfilerOracle = false;
            var isProfilerOracleManaged = false;
            var isEffort = false;

            // A configured custom provider only sets the Oracle flags. Every other flag stays
            // false, so a non-Oracle custom provider reaches the unsupported provider exception.
            if (EntityFrameworkManager.CustomProvider != null)
            {
                isOracle = EntityFrameworkManager.CustomProvider.provider == ProviderType.Oracle;
                isOracleManaged = EntityFrameworkManager.CustomProvider.provider == ProviderType.OracleManaged;
                isOracleDevart = EntityFrameworkManager.CustomProvider.provider == ProviderType.OracleDevArt;
            }
            else
            {
                var isProfilerConnection = connectionTypeName.StartsWith("HibernatingRhinos.Profiler.Appender", StringComparison.InvariantCulture);

                isGlimpseSqlServer = connectionText.Contains("glimpsedbconnection") && ConnectionInspector.GetGlimpseInnerConnection(_context.Database.Connection) is SqlConnection;
                isProfilerSqlServer = isProfilerConnection && ConnectionInspector.GetProfilerInnerConnection(_context.Database.Connection) is SqlConnection;
                isSqlServer = connectionText.Contains("system.data.sqlclient.sqlconnection");
                isSqlite = connectionText.Contains("sqliteconnection");
                isPostgreSql = connectionText.Contains("npgsql");
                isMySql = connectionText.Contains("mysql.data") || connectionText.Contains("devart.data.mysql");
                isOracleDevart = connectionText.Contains("devart.data.oracle.oracleconnection");
                isOracle = connectionText.Contains("oracle.dataaccess.client.oracleconnection");
                isOracleManaged = connectionText.Contains("oracle.manageddataaccess.client.oracleconnection");
                isProfilerOracleDevart = isProfilerConnection && ConnectionInspector.GetProfilerInnerConnection(_context.Database.Connection).ToString().ToLower(CultureInfo.InvariantCulture).Contains("devart.data.oracle.oracleconnection");
                isProfilerOracle = isProfilerConnection && ConnectionInspector.GetProfilerInnerConnection(_context.Database.Connection).ToString().ToLower(CultureInfo.InvariantCulture).Contains("oracle.dataaccess");
                isProfilerOracleManaged = isProfilerConnection && ConnectionInspector.GetProfilerInnerConnection(_context.Database.Connection).ToString().ToLower(CultureInfo.InvariantCulture).Contains("oracle.manageddataaccess");
                isEffort = connectionText.Contains("effort.provider.effortconnection");
            }

            // For any Oracle connection, ForceUpdateUnmodifiedValues defaults to false when unset,
            // so MarkModifiedUnchangedValues leaves modified fields as they are.
            if (isOracle | isOracleDevart | isOracleManaged | isProfilerOracleDevart | isProfilerOracle | isProfilerOracleManaged)
            {
                if (!_bulkOperation.ForceUpdateUnmodifiedValues.HasValue)
                {
                    _bulkOperation.ForceUpdateUnmodifiedValues = false;
                }
            }

            // Sorting must come after the provider checks, because it calls
            // MarkModifiedUnchangedValues, which reads the option set above.
            var batches = GetSortedCommandBatches();
            // Shared across all groups and batches: values by identifier feed ApplyParameterValues
            // of later groups, and the pair list is propagated to the entities at the end.
            var generatedValuesByIdentifier = new Dictionary<int, object>();
            var generatedValues = CreateGeneratedValueList();

            // For these providers the "dbo." prefix is cut from the destination, checked without
            // regard to case; for example, "dbo.Orders" becomes "Orders".
            var stripDefaultSchema = isMySql | isSqlite | isOracleDevart | isOracle | isOracleManaged | isProfilerOracleDevart | isProfilerOracle | isProfilerOracleManaged;

            // On SQL Server the underlying SqlConnection is used when the context connection is a
            // recognised wrapper.
            if (isSqlServer | isGlimpseSqlServer | isProfilerSqlServer)
            {
                DbConnection connection = null;
                if (isSqlServer)
                {
                    connection = _context.Database.Connection;
                }
                else if (isGlimpseSqlServer)
                {
                    connection = ConnectionInspector.GetGlimpseInnerConnection(_context.Database.Connection);
                }
                else if (isProfilerSqlServer)
                {
                    connection = ConnectionInspector.GetProfilerInnerConnection(_context.Database.Connection);
                }

                // Distinct destination tables of all non-function commands, resolved once before
                // any group runs; function commands have no Table.
                var tableNames = batches.SelectMany(batch => batch.SelectMany(group => group.Where(x => x.StatusFlags != 3).Select(x => x.Table))).Distinct().ToArray();

                bool forceSelectOutput;
                using (var bulkOperation = new EntityBulkOperation(connection))
                {
                    _configureOperation(bulkOperation);
                    new SqlServerSchemaProvider { Operation = bulkOperation }.ResolveTables(true, tableNames);
                    // Read from the resolved operation; when true, the sequential path is taken
                    // even if both global options are off.
                    forceSelectOutput = bulkOperation.ForceSelectOutput;
                }

                // Sequential path: every group runs as its own bulk call in order, and generated
                // values are read back right away. It is used when command order must be preserved
                // or OUTPUT cannot be used. Function commands (StatusFlags 3) run in order too
                // on this path.
                if ((EntityFrameworkManager.PreserveCommandOrder || EntityFrameworkManager.ForceSelectOutput) | forceSelectOutput)
                {
                    foreach (var batch in batches)
                    {
                        foreach (var group in batch)
                        {
                            // Values generated by earlier groups are copied into this group's set
                            // clauses before its rows are built.
                            ApplyParameterValues(group, generatedValuesByIdentifier);

                            // Only the first command's Table is changed, since the row methods
                            // take the destination from commands[0].
                            var firstCommand = group[0];
                            if (stripDefaultSchema && firstCommand.Table.ToLower().StartsWith("dbo.", StringComparison.InvariantCulture))
                            {
                                firstCommand.Table = firstCommand.Table.Substring(4);
                            }

                            // Dispatch by operator: 0 update, 1 delete, 2 insert, 3 function
                            // commands.
                            if (firstCommand.StatusFlags == 0)
                            {
                                UpdateRows(group, generatedValues, generatedValuesByIdentifier);
                            }
                            else if (firstCommand.StatusFlags == 1)
                            {
                                DeleteRows(group);
                            }
                            else if (firstCommand.StatusFlags == 2)
                            {
                                InsertRows(group, generatedValues, generatedValuesByIdentifier);
                            }
                            else if (firstCommand.StatusFlags == 3)
                            {
                                ExecuteFunctionCommands(group, generatedValues, generatedValuesByIdentifier);
                            }
                        }
                    }
                }
                else
                {
                    // Combined path: all groups of a batch prepare their contexts first, the
                    // contexts run together in one pass, and generated values are read back only
                    // afterwards.
                    foreach (var batch in batches)
                    {
                        var operationContexts = new List<BulkOperationContext>();
                        var fillResultActions = new List<Action>();
                        // The group's position in the batch, passed on as the parameter prefix so
                        // names stay distinct.
                        var commandIndex = 0;

                        foreach (var group in batch)
                        {
                            // Values can only come from earlier batches, because a command that
                            // depends on another always lands in a later batch.
                            ApplyParameterValues(group, generatedValuesByIdentifier);

                            if (group[0].StatusFlags == 0)
                            {
                                var result = UpdateRowsReturningOutput(group, commandIndex, generatedValues, generatedValuesByIdentifier);
                                operationContexts.AddRange(result.Item1);
                                fillResultActions.Add(result.Item2);
                            }
                            else if (group[0].StatusFlags == 1)
                            {
                                operationContexts.AddRange(DeleteRowsReturningOutput(group, commandIndex));
                            }
                            else if (group[0].StatusFlags == 2)
                            {
                                var result = InsertRowsReturningOutput(group, commandIndex, generatedValues, generatedValuesByIdentifier);
                                operationContexts.AddRange(result.Item1);
                                fillResultActions.Add(result.Item2);
                            }
                            else if (group[0].StatusFlags == 3)
                            {
                                // Function commands run at once. Every group in a batch shares
                                // StatusFlags, so a batch of function commands prepares no
                                // contexts.
                                ExecuteFunctionCommands(group, generatedValues, generatedValuesByIdentifier);
                            }

                            commandIndex++;
                        }

                        if (operationContexts.Count > 0)
                        {
                            // A fresh operation passed through _configureOperation supplies the
                            // connection and transaction for the executor.
                            using (var bulkOperation = new EntityBulkOperation(connection))
                            {
                                _configureOperation(bulkOperation);

                                var executor = new SqlBulkExecutor2();
                                // The prepared contexts run in three calls, in this order: command
                                // sets, bulk operations, then custom commands.
                                executor.ExecuteCommandSets(bulkOperation.Connection, bulkOperation.Transaction, operationContexts);
                                executor.ExecuteSqlBulk(bulkOperation.Connection, bulkOperation.Transaction, operationContexts);
                                executor.ExecuteCustomCommands(bulkOperation.Connection, bulkOperation.Transaction, operationContexts);
                            }
                        }

                        // Read-back runs after the batch has executed, so the next batch's
                        // ApplyParameterValues sees these generated values.
                        fillResultActions.ForEach(action => action());
                    }
                }
            }
            else if (isSqlite | isPostgreSql | isOracleDevart | isOracle | isOracleManaged | isProfilerOracleDevart | isProfilerOracle | isProfilerOracleManaged | isMySql | isEffort)
            {
                // The other recognised providers always run group by group, each group as its own
                // bulk call.
                foreach (var batch in batches)
                {
                    foreach (var group in batch)
                    {
                        ApplyParameterValues(group, generatedValuesByIdentifier);

                        var firstCommand = group[0];
                        // Table is checked for null here because function commands have none.
                        if (stripDefaultSchema && firstCommand.Table != null && firstCommand.Table.ToLower().StartsWith("dbo.", StringComparison.InvariantCulture))
                        {
                            firstCommand.Table = firstCommand.Table.Substring(4);
                        }

                        if (firstCommand.StatusFlags == 0)
                        {
                            UpdateRows(group, generatedValues, generatedValuesByIdentifier);
                        }
                        else if (firstCommand.StatusFlags == 1)
                        {
                            DeleteRows(group);
                        }
                        else if (firstCommand.StatusFlags == 2)
                        {
                            InsertRows(group, generatedValues, generatedValuesByIdentifier);
                        }
                        else if (firstCommand.StatusFlags == 3)
                        {
                            ExecuteFunctionCommands(group, generatedValues, generatedValuesByIdentifier);
                        }
                    }
                }
            }
            else
            {
                // Any connection not recognised above ends the save before any group has run.
                throw new Exception("Unsupported provider.");
            }

            // Unless skipped, generated values are written back to the entities, the translator
            // accepts its changes, and the ObjectContext accepts all changes.
            if (!skipPropagation)
            {
                BackPropagateServerGen(_updateTranslator, generatedValues);
                AcceptChanges(_updateTranslator);
                _objectContext.AcceptAllChanges();
            }

            // The commit comes after propagation, so a failure while propagating is rolled back
            // too.
            if (internalTransaction != null)
            {
                internalTransaction.Commit();
            }
        }
        catch (DbBulkOperationConcurrencyException ex)
        {
            // A concurrency failure is wrapped by the internal context's WrapUpdateException, with
            // the inner error as argument. This catch comes before the general one, so its
            // exception is not wrapped again in UpdateErrorMessage.
            var wrappedException = (Exception)_internalContext.GetType().GetMethod("WrapUpdateException").Invoke(_internalContext, new object[] { ex.InnerError });

            if (internalTransaction != null)
            {
                // Errors from the rollback itself are dropped, so the original failure is the one
                // thrown.
                try
                {
                    internalTransaction.Rollback();
                }
                catch
                {
                }
            }

            throw wrappedException;
        }
        catch (Exception ex)
        {
            if (internalTransaction != null)
            {
                try
                {
                    internalTransaction.Rollback();
                }
                catch
                {
                }
            }

            // Two SQL Server error numbers get a hint message: 8672 about a primary key that is
            // not unique, 4186 about an OUTPUT clause referencing a column with a function. Every
            // other error is wrapped in UpdateErrorMessage unchanged.
            var sqlException = ex as SqlException;
            if (sqlException != null)
            {
                if (sqlException.Number == 8672)
                {
                    throw new Exception(ErrorMessages.UpdateErrorMessage, new Exception("An error occured because the primary key specified is not unique, you can set the property 'AllowDuplicateKeys' to true to allow duplicate key. See the inner exception for details.", ex));
                }

                if (sqlException.Number == 4186)
                {
                    throw new Exception(ErrorMessages.UpdateErrorMessage, new Exception("An error occurred because the OUTPUT clause cannot reference a column with a function (https://msdn.microsoft.com/en-us/library/cc645595.aspx). You can fix this issue by enabling the following option: BulkOperationManager.ForceSelectOutput = true;".Replace("BulkOperationManager", "EntityFrameworkManager"), ex));
                }
            }

            throw new Exception(ErrorMessages.UpdateErrorMessage, ex);
        }
        finally
        {
            // The transaction is disposed after commit or rollback, and a connection opened by
            // _configureOperation is closed even on failure.
            if (internalTransaction != null)
            {
                internalTransaction.Dispose();
            }

            if (ownsConnection)
            {
                DbContextExtensions.CloseConnection(_context.Database.Connection, _context);
            }
        }
    }

    /// <summary>
    /// Runs function commands one by one through the internal Execute, with the shared identifier
    /// dictionary and generated value list. _configureOperation runs first for its effect on the
    /// shared connection: it opens the connection when closed and may start the internal
    /// transaction.
    /// </summary>
    public void ExecuteFunctionCommands(List<ModificationCommandInfo> commands, object generatedValues, Dictionary<int, object> generatedValuesByIdentifier)
    {
        using (var bulkOperation = new BulkOperation(_context.Database.Connection))
        {
            _configureOperation(bulkOperation);

            foreach (var command in commands)
            {
                ExecuteFunctionCommand(command.Key, generatedValuesByIdentifier, generatedValues);
            }
        }
    }

    #endregion
}
