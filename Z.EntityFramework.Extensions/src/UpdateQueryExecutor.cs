using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Linq;
using System.Linq.Expressions;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// Runs UpdateFromQuery: one UPDATE of the rows whose keys the query selects, straight in the
/// database. In x =&gt; new T { A = 1, B = x.B + 1 }, A is sent as a parameter, and B, which reads
/// the row, is computed by the query of the rows and joined in.
/// </summary>
internal class UpdateQueryExecutor : QueryExecutorBase
{
    public void Execute<T>(IQueryable<T> query, Expression<Func<T, T>> updateExpression) where T : class
    {
        DbContext context = DbContextDataExtensions.GetDbContext(query);
        context.VerifyLicense();
        Run(context, CreateCommands(context, query, updateExpression));
    }

    /// <summary>The UPDATE commands for the query, not yet run: one per table that holds a set column.</summary>
    internal virtual List<DbCommand> CreateCommands<T>(DbContext context, IQueryable<T> query, Expression<Func<T, T>> updateExpression) where T : class
    {
        SchemaEntityType entityType = GetEntityType(context, typeof(T));
        var values = GetUpdateValues(updateExpression);
        var command = CreateUpdateCommand(context, query, typeof(T), entityType, GetFragment(entityType), updateExpression.Parameters[0], values);
        if (command == null)
        {
            throw new Exception("Invalid update expression. No assigned member is mapped to a column of " + entityType.Name + ".");
        }

        return new List<DbCommand> { command };
    }

    protected void Run(DbContext context, List<DbCommand> commands)
    {
        int total = 0;
        foreach (DbCommand command in commands)
        {
            Command = command;
            if (HookRegistry.IsEnabled && HookRegistry.ReaderHandler != null)
            {
                HookRegistry.ReaderHandler(this);
            }

            using (Command)
            {
                total += ExecuteCommand(context);
            }
        }

        if (BulkOperation != null)
        {
            BulkOperation.RowsAffected = total;
        }
    }

    /// <summary>
    /// The assigned members of the update expression: a value for those that don't read the row,
    /// the expression for those that do. A nested initializer gives "Address_City".
    /// </summary>
    protected static Dictionary<string, object> GetUpdateValues(LambdaExpression updateExpression)
    {
        var memberInit = updateExpression.Body as MemberInitExpression;
        if (memberInit == null)
        {
            throw new Exception("Invalid Cast. The update expression must be of type MemberInitExpression.");
        }

        var values = new Dictionary<string, object>();
        new BulkOperationExecutor().CollectUpdateColumns(values, updateExpression.Parameters[0].Type, memberInit);
        return values;
    }

    /// <summary>
    /// The UPDATE of one table for the values whose columns it holds; null when it holds none.
    /// source is the query of the rows, of elementType; updateParameter is the update expression's
    /// parameter.
    /// </summary>
    protected DbCommand CreateUpdateCommand(DbContext context, IQueryable source, Type elementType, SchemaEntityType entityType, MappingFragment fragment, ParameterExpression updateParameter, Dictionary<string, object> values)
    {
        SqlDialect dialect = GetDialect(context.Database.Connection);
        var columns = new SelectedColumns(elementType, dialect);

        // Each set column with a parameter and its value, or with the index of its selected value.
        var sets = new List<Tuple<string, string, object>>();
        foreach (var value in values)
        {
            ScalarAccessorMapping accessor = fragment.ScalarAccessors.FirstOrDefault(a => a.AccessorPath.Replace('.', '_') == value.Key);
            if (accessor == null)
            {
                continue;
            }

            string column = dialect == SqlDialect.PostgreSql ? Quote(dialect, accessor.ColumnName) : "A." + Quote(dialect, accessor.ColumnName);
            var expression = value.Value as Expression;
            if (expression != null)
            {
                sets.Add(new Tuple<string, string, object>(column, null, columns.Add(new ParameterReplacer(updateParameter, columns.Parameter).Visit(expression))));
            }
            else
            {
                sets.Add(new Tuple<string, string, object>(column, "@zzz_BatchUpdate_" + sets.Count, value.Value));
            }
        }

        if (sets.Count == 0)
        {
            return null;
        }

        var keyNames = GetKeyNames(entityType);
        var keyIndexes = columns.AddKeys(keyNames);
        var derived = columns.GetDerivedTable(source);
        string join = columns.GetKeyJoin(fragment, keyNames, keyIndexes);
        string table = fragment.StoreEntitySet.GetDestinationTableName(context);
        string set = string.Join(",\n    ", sets.Select(s => s.Item1 + " = " + (s.Item2 ?? columns[(int)s.Item3])));
        string commandText;
        switch (dialect)
        {
            case SqlDialect.PostgreSql:
                commandText = "UPDATE " + table + " AS A\nSET " + set + "\nFROM " + derived.Item1 + "\nWHERE " + join;
                break;
            case SqlDialect.MySql:
                commandText = "UPDATE " + table + " AS A\nINNER JOIN " + derived.Item1 + " ON " + join + "\nSET " + set;
                break;
            default:
                commandText = "UPDATE A\nSET " + set + "\nFROM " + table + " AS A\nINNER JOIN " + derived.Item1 + " ON " + join;
                break;
        }

        DbCommand command = CreateCommand(((IObjectContextAdapter)context).ObjectContext, commandText, derived.Item2);
        foreach (var s in sets.Where(s => s.Item2 != null))
        {
            AddParameter(command, s.Item2, s.Item3);
        }

        return command;
    }

    /// <summary>Puts another parameter in place of the update expression's own.</summary>
    private sealed class ParameterReplacer : ExpressionVisitor
    {
        private readonly ParameterExpression _from;
        private readonly ParameterExpression _to;

        public ParameterReplacer(ParameterExpression from, ParameterExpression to)
        {
            _from = from;
            _to = to;
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            return node == _from ? _to : base.VisitParameter(node);
        }
    }
}

/// <summary>
/// UpdateFromQuery over an inheritance hierarchy: for table per type, one UPDATE per table of the
/// type and its base types; for table per concrete type, the update of one concrete type's table.
/// </summary>
internal class UpdateQueryHierarchyExecutor : UpdateQueryExecutor
{
    internal override List<DbCommand> CreateCommands<T>(DbContext context, IQueryable<T> query, Expression<Func<T, T>> updateExpression)
    {
        var values = GetUpdateValues(updateExpression);
        var commands = new List<DbCommand>();
        for (SchemaEntityType type = GetEntityType(context, typeof(T)); type != null; type = type.BaseType)
        {
            if (type.EntityTypeMapping == null || type.EntityTypeMapping.MappingFragment == null)
            {
                continue;
            }

            var command = CreateUpdateCommand(context, query, typeof(T), type, type.EntityTypeMapping.MappingFragment, updateExpression.Parameters[0], values);
            if (command != null)
            {
                commands.Add(command);
            }
        }

        return commands;
    }

    /// <summary>Updates the rows of the query that are of clrType, in the table of that type.</summary>
    public void ExecuteForDerivedType<T>(IQueryable<T> query, Expression<Func<T, T>> updateExpression, SchemaEntityType schemaEntityType, Type clrType) where T : class
    {
        DbContext context = DbContextDataExtensions.GetDbContext(query);
        context.VerifyLicense();
        var command = CreateUpdateCommand(context, query.OfTypeUntyped(clrType), clrType, schemaEntityType, GetFragment(schemaEntityType), updateExpression.Parameters[0], GetUpdateValues(updateExpression));
        if (command != null)
        {
            Run(context, new List<DbCommand> { command });
        }
    }
}
