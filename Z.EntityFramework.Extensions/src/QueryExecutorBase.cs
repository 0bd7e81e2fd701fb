using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Linq.Expressions;
using Z.BulkOperations;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// What DeleteFromQuery and UpdateFromQuery share: the licence check, the store table and key
/// columns of an entity type, the SQL of the query that selects the rows, and running a command
/// on the context's connection and transaction.
/// </summary>
internal abstract class QueryExecutorBase
{
    /// <summary>The options given by the caller; null when none were given.</summary>
    public BulkOperation BulkOperation;

    /// <summary>The command about to run; a handler may read or change it.</summary>
    public DbCommand Command;

    /// <summary>The SQL forms this executor writes, chosen from the connection.</summary>
    protected enum SqlDialect
    {
        SqlServer,
        PostgreSql,
        MySql
    }

    protected static SqlDialect GetDialect(DbConnection connection)
    {
        switch (connection.GetType().Name)
        {
            case "SqlConnection":
                return SqlDialect.SqlServer;
            case "NpgsqlConnection":
                return SqlDialect.PostgreSql;
            case "MySqlConnection":
                return SqlDialect.MySql;
        }

        throw new NotSupportedException("DeleteFromQuery and UpdateFromQuery don't support the connection type " + connection.GetType().FullName + ".");
    }

    protected static string Quote(SqlDialect dialect, string name)
    {
        switch (dialect)
        {
            case SqlDialect.PostgreSql:
                return "\"" + name + "\"";
            case SqlDialect.MySql:
                return "`" + name + "`";
            default:
                return "[" + name + "]";
        }
    }

    /// <summary>The conceptual type of an entity class (a proxy class resolves to its entity class).</summary>
    protected static SchemaEntityType GetEntityType(DbContext context, Type type)
    {
        return ModelResourceExtensions.GetEntityType(context, ObjectContext.GetObjectType(type).Name);
    }

    /// <summary>The mapping fragment of a type; a type without one is stored in its base type's table.</summary>
    protected static MappingFragment GetFragment(SchemaEntityType entityType)
    {
        for (SchemaEntityType type = entityType; type != null; type = type.BaseType)
        {
            if (type.EntityTypeMapping != null && type.EntityTypeMapping.MappingFragment != null)
            {
                return type.EntityTypeMapping.MappingFragment;
            }
        }

        throw new Exception(string.Format("No table is mapped for the entity type {0}.", entityType.Name));
    }

    /// <summary>The key property names of a type, declared on its root type.</summary>
    protected static List<string> GetKeyNames(SchemaEntityType entityType)
    {
        SchemaEntityType root = entityType;
        while (root.Key == null && root.BaseType != null)
        {
            root = root.BaseType;
        }

        return root.Key.PropertyRefs.Select(p => p.Name).ToList();
    }

    protected static string GetColumnName(MappingFragment fragment, string accessorPath)
    {
        ScalarAccessorMapping accessor = fragment.ScalarAccessors.FirstOrDefault(a => a.AccessorPath == accessorPath);
        if (accessor == null)
        {
            throw new Exception(string.Format("The property {0} is not mapped to a column of {1}.", accessorPath, fragment.StoreEntitySetName));
        }

        return accessor.ColumnName;
    }

    /// <summary>
    /// The columns that the query of the rows selects, as the derived table B: "( SELECT ... ) AS B
    /// ([zzz_0], [zzz_1], ...)". The query's SQL names computed columns C1, C2, ..., may put them in
    /// another order, and selects an expression given twice once, so B's columns are named here
    /// after the positions that the query reads each member from.
    /// </summary>
    protected sealed class SelectedColumns
    {
        private readonly SqlDialect _dialect;
        private readonly List<Expression> _expressions = new List<Expression>();
        private readonly List<string> _texts = new List<string>();
        private string[] _names;

        public SelectedColumns(Type elementType, SqlDialect dialect)
        {
            Parameter = Expression.Parameter(elementType, "x");
            _dialect = dialect;
        }

        /// <summary>The element of the query in the expressions given to Add.</summary>
        public ParameterExpression Parameter { get; private set; }

        /// <summary>Selects the expression (once, however often it is given); returns its index.</summary>
        public int Add(Expression expression)
        {
            string text = expression.ToString();
            int index = _texts.IndexOf(text);
            if (index == -1)
            {
                index = _texts.Count;
                _texts.Add(text);
                _expressions.Add(expression);
            }

            return index;
        }

        public List<int> AddKeys(List<string> keyNames)
        {
            return keyNames.Select(k => Add(Expression.Property(Parameter, k))).ToList();
        }

        /// <summary>The column of B that holds the expression of this index; known once GetDerivedTable ran.</summary>
        public string this[int index]
        {
            get { return "B." + Quote(_dialect, _names[index]); }
        }

        /// <summary>"A.[Id] = B.[zzz_0] AND ...": joins the table (A) to the selected keys.</summary>
        public string GetKeyJoin(MappingFragment fragment, List<string> keyNames, List<int> keyIndexes)
        {
            return string.Join(" AND ", keyNames.Select((k, i) => "A." + Quote(_dialect, GetColumnName(fragment, k)) + " = " + this[keyIndexes[i]]));
        }

        /// <summary>The derived table B, with the parameters of its query.</summary>
        public Tuple<string, DbParameterCollection> GetDerivedTable(IQueryable source)
        {
            var members = _expressions.Select((e, i) => new Tuple<string, Expression>("zzz_" + i, e)).ToList();
            var projection = SelectMembers(source, Parameter, members);
            var positions = projection.AsObjectQuery().GetColumnPositions();
            var columns = new string[positions.Values.Max() + 1];
            _names = new string[members.Count];
            for (int i = 0; i < members.Count; i++)
            {
                int position = positions[members[i].Item1];
                columns[position] = columns[position] ?? members[i].Item1;
                _names[i] = columns[position];
            }

            var sql = GetQuerySql(projection, source, _dialect);
            string names = string.Join(", ", columns.Select((c, i) => Quote(_dialect, c ?? "zzz_column_" + i)));
            return new Tuple<string, DbParameterCollection>("( " + sql.Item1 + " ) AS B (" + names + ")", sql.Item2);
        }
    }

    /// <summary>
    /// The query projected to the given members, for example Select(x => new { zzz_0 = x.Id, zzz_1
    /// = x.Count + 1 }).
    /// </summary>
    protected static IQueryable SelectMembers(IQueryable source, ParameterExpression parameter, List<Tuple<string, Expression>> members)
    {
        Expression instance = AnonymousTypeFactory.CreateMemberInitExpression(members);
        LambdaExpression selector = Expression.Lambda(instance, parameter);
        var select = typeof(Queryable).GetMethods()
            .First(m => m.Name == "Select" && m.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2)
            .MakeGenericMethod(parameter.Type, instance.Type);
        return source.Provider.CreateQuery(Expression.Call(select, source.Expression, Expression.Quote(selector)));
    }

    /// <summary>
    /// The SQL that the selecting query sends, made valid as a derived table: SQL Server refuses
    /// an ORDER BY there without TOP or OFFSET.
    /// </summary>
    protected static Tuple<string, DbParameterCollection> GetQuerySql(IQueryable projection, IQueryable source, SqlDialect dialect)
    {
        var sql = projection.AsObjectQuery().GetSqlWithParameters();
        var visitor = new QueryOperatorVisitor();
        visitor.Visit(source.Expression);
        if (dialect == SqlDialect.SqlServer && visitor.HasOrderBy && !visitor.HasSkip && !visitor.HasTake)
        {
            return new Tuple<string, DbParameterCollection>(sql.Item1 + " OFFSET 0 ROWS", sql.Item2);
        }

        return sql;
    }

    /// <summary>A store command with the given text and a copy of the query's parameters.</summary>
    protected DbCommand CreateCommand(ObjectContext objectContext, string commandText, DbParameterCollection queryParameters)
    {
        DbCommand command = objectContext.CreateCommand();
        command.CommandText = commandText;
        foreach (DbParameter parameter in queryParameters)
        {
            DbParameter copy = command.CreateParameter();
            copy.CopyParameterFrom(parameter);
            command.Parameters.Add(copy);
        }

        if (BulkOperation != null && BulkOperation.BatchTimeout > 0)
        {
            command.CommandTimeout = BulkOperation.BatchTimeout;
        }

        return command;
    }

    protected static void AddParameter(DbCommand command, string name, object value)
    {
        DbParameter parameter = command.CreateParameter();
        parameter.ParameterName = name;
        parameter.Value = value ?? DBNull.Value;
        command.Parameters.Add(parameter);
    }

    /// <summary>Runs Command on the context's connection, opening and closing it when it was closed.</summary>
    protected int ExecuteCommand(DbContext context)
    {
        DbConnection connection = context.Database.Connection;
        bool opened = false;
        if (connection.State != ConnectionState.Open)
        {
            DbContextExtensions.OpenConnection(connection, context);
            opened = true;
        }

        try
        {
            if (BulkOperation != null)
            {
                BulkOperation.LogCommandStart(Command);
            }

            int rowsAffected = Command.ExecuteNonQuery();

            if (BulkOperation != null)
            {
                BulkOperation.LogCommandCompleted(Command, rowsAffected.ToString());
            }

            return rowsAffected;
        }
        finally
        {
            if (opened)
            {
                DbContextExtensions.CloseConnection(connection, context);
            }
        }
    }
}
