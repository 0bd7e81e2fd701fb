/*
 * Extension helpers over Entity Framework 6 that use reflection to reach its internal members and
 * work below the public API. CreateCommand builds a provider command on the context's store
 * connection and, through GetStoreTransaction and GetCurrentTransaction, enlists it in whatever
 * transaction the EntityConnection holds. GetSqlWithParameters and GetColumnPositions walk an
 * ObjectQuery's internal state to its execution plan. From there they return either the store SQL
 * with its parameters or the column that each projected member is read from. AsObjectQuery and
 * GetObjectQuery unwrap DbSet and DbQuery wrappers to their ObjectQuery, and the two projection
 * builders compile and apply a Select over named properties.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity;
using System.Data.Entity.Core.EntityClient;
using System.Data.Entity.Core.Objects;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Infrastructure.Interception;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

internal static class ObjectQueryFactory
{
    /// <summary>
    /// Builds the command on the provider connection under the EntityConnection, not on the
    /// EntityConnection itself, so it can carry plain store SQL. It joins the store transaction if
    /// one is open; otherwise its Transaction is null.
    /// </summary>
    public static DbCommand CreateCommand(this ObjectContext @this)
    {
        // A direct cast, so a context whose Connection is not an EntityConnection throws
        // InvalidCastException here.
        var entityConnection = (EntityConnection)@this.Connection;
        var command = entityConnection.StoreConnection.CreateCommand();
        command.Transaction = entityConnection.GetStoreTransaction();

        // With no timeout set on the context, the provider's own default timeout stays in place.
        if (@this.CommandTimeout != null)
        {
            command.CommandTimeout = @this.CommandTimeout.Value;
        }

        return command;
    }

    /// <summary>
    /// Copies six properties from parameter onto this one; provider-specific ones such as precision
    /// and scale are not copied. A null Value becomes DBNull.Value, the ADO.NET marker for a
    /// database NULL.
    /// </summary>
    public static void CopyParameterFrom(this DbParameter @this, DbParameter parameter)
    {
        @this.DbType = parameter.DbType;
        @this.Direction = parameter.Direction;
        @this.IsNullable = parameter.IsNullable;
        @this.ParameterName = parameter.ParameterName;
        @this.Size = parameter.Size;
        @this.Value = parameter.Value ?? DBNull.Value;
    }

    /// <summary>
    /// Same copy as CopyParameterFrom, except that the name comes from parameterName instead of
    /// from the source.
    /// </summary>
    public static void CopyParameterWithName(this DbParameter @this, DbParameter parameter, string parameterName)
    {
        @this.DbType = parameter.DbType;
        @this.Direction = parameter.Direction;
        @this.IsNullable = parameter.IsNullable;
        @this.ParameterName = parameterName;
        @this.Size = parameter.Size;
        @this.Value = parameter.Value ?? DBNull.Value;
    }

    /// <summary>
    /// Returns the store SQL and provider parameters the query would send, without executing it, by
    /// following private members. The path runs from the query's _state to its execution plan, then
    /// to an EntityCommand prepared with the context and query parameters, then to its command
    /// definition, and finally to the store DbCommand.
    /// </summary>
    public static Tuple<string, DbParameterCollection> GetSqlWithParameters(this ObjectQuery self)
    {
        var objectQuery = self;

        // _state is looked up on the base type, which is ObjectQuery when self's runtime type is
        // ObjectQuery<T>.
        var state = objectQuery.GetType().BaseType.GetField("_state", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(objectQuery);

        var executionPlan = state.GetType().GetMethod("GetExecutionPlan", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(state, new object[] { null });
        using (var entityCommand = (EntityCommand)executionPlan.GetType().GetMethod("PrepareEntityCommand", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(executionPlan, new object[] { objectQuery.Context, objectQuery.Parameters }))
        {
            var commandDefinition = entityCommand.GetType().GetMethod("GetCommandDefinition", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(entityCommand, new object[0]);
            var prepareEntityCommandBeforeExecution = commandDefinition.GetType().GetMethod("PrepareEntityCommandBeforeExecution", BindingFlags.Instance | BindingFlags.NonPublic);
            var command = (DbCommand)prepareEntityCommandBeforeExecution.Invoke(commandDefinition, new object[] { entityCommand });

            // The interceptor list is read from the static DbInterception dispatcher, so it is the
            // one list shared by every context in the process.
            var internalDispatcher = DbInterception.Dispatch.Command.GetType().GetField("_internalDispatcher", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(DbInterception.Dispatch.Command);
            var interceptors = (List<IDbCommandInterceptor>)internalDispatcher.GetType().GetField("_interceptors", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(internalDispatcher);

            // Keeps the context handed to each interceptor, so that ReaderExecuted later receives
            // the same instance ReaderExecuting saw and an interceptor can pair the two calls.
            var dictionaryIntercept = new Dictionary<IDbCommandInterceptor, DbCommandInterceptionContext<DbDataReader>>();
            // ReaderExecuting runs for each interceptor in list order, each with a fresh context
            // built from the ObjectContext's own interception context. An interceptor may change
            // the command text or parameters here.
            interceptors.ForEach(i =>
            {
                var interceptionContext = new DbCommandInterceptionContext<DbDataReader>(objectQuery.Context.GetInterceptionContext());
                dictionaryIntercept[i] = interceptionContext;
                i.ReaderExecuting(command, interceptionContext);
            });

            // Text and parameters are read after every ReaderExecuting call, so any rewrites by
            // interceptors are included. The command itself is never executed, so no reader is set
            // on the contexts passed to ReaderExecuted.
            var commandText = command.CommandText;
            var parameters = command.Parameters;
            interceptors.ForEach(i =>
            {
                var interceptionContext = dictionaryIntercept[i];
                i.ReaderExecuted(command, interceptionContext);
            });

            return new Tuple<string, DbParameterCollection>(commandText, parameters);
        }
    }

    /// <summary>
    /// For a query that selects a record (x =&gt; new T { A = ..., B = ... }), the position of the
    /// column of its SQL that each member is read from, as Entity Framework's column map gives it.
    /// </summary>
    public static Dictionary<string, int> GetColumnPositions(this ObjectQuery self)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        var state = self.GetType().BaseType.GetField("_state", flags).GetValue(self);
        var executionPlan = state.GetType().GetMethod("GetExecutionPlan", flags).Invoke(state, new object[] { null });
        // Unlike GetSqlWithParameters, this prepares no command and runs no interceptor; the
        // column map comes straight from the plan's command definition.
        var commandDefinition = executionPlan.GetType().GetField("CommandDefinition", flags).GetValue(executionPlan);
        // The CreateColumnMap overload taking a DbDataReader is chosen by exact signature and
        // called with a null reader.
        var columnMap = commandDefinition.GetType().GetMethod("CreateColumnMap", flags, null, new[] { typeof(DbDataReader) }, null).Invoke(commandDefinition, new object[] { null });

        // The query's column map is a collection whose element is the record.
        var record = columnMap.GetType().GetProperty("Element", flags).GetValue(columnMap, null);
        var positions = new Dictionary<string, int>();
        // Each member's Name maps to its ColumnPos. If the record lists A at ColumnPos 1 and B at
        // 0, the result is {A: 1, B: 0}, and a repeated name keeps its last position.
        foreach (var member in (System.Collections.IEnumerable)record.GetType().GetProperty("Properties", flags).GetValue(record, null))
        {
            var name = (string)member.GetType().GetProperty("Name", flags).GetValue(member, null);
            positions[name] = (int)member.GetType().GetProperty("ColumnPos", flags).GetValue(member, null);
        }

        return positions;
    }

    /// <summary>
    /// Reads the private _currentTransaction field; GetStoreTransaction treats a null result as no
    /// transaction being open.
    /// </summary>
    public static EntityTransaction GetCurrentTransaction(this EntityConnection @this)
    {
        return (EntityTransaction)@this.GetType().GetField("_currentTransaction", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(@this);
    }

    /// <summary>
    /// InterceptionContext is found with both public and non-public flags; GetSqlWithParameters
    /// builds each interceptor's context from it.
    /// </summary>
    public static DbInterceptionContext GetInterceptionContext(this ObjectContext @this)
    {
        return (DbInterceptionContext)@this.GetType().GetProperty("InterceptionContext", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(@this, null);
    }

    public static DbTransaction GetStoreTransaction(this EntityConnection @this)
    {
        var currentTransaction = @this.GetCurrentTransaction();
        if (currentTransaction == null)
        {
            return null;
        }

        // StoreTransaction is the provider transaction wrapped by the EntityTransaction, which is
        // what a command created on the store connection must be given.
        return (DbTransaction)currentTransaction.GetType().GetProperty("StoreTransaction", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).GetValue(currentTransaction, null);
    }

    /// <summary>
    /// Tries, in order: an ObjectQuery itself, a non-generic DbQuery, then a runtime type exactly
    /// DbQuery&lt;&gt; or DbSet&lt;&gt;, reading InternalQuery.ObjectQuery from the wrappers.
    /// Anything else throws, and the as cast yields null when the wrapped value is not an
    /// ObjectQuery.
    /// </summary>
    internal static ObjectQuery AsObjectQuery(this IQueryable @this)
    {
        if (@this is ObjectQuery)
        {
            return (ObjectQuery)@this;
        }

        // Get non-generic
        var dbQuery = @this as DbQuery;
        if (dbQuery != null)
        {
            var internalQueryProperty = dbQuery.GetType().GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance);
            var internalQuery = internalQueryProperty.GetValue(dbQuery, null);

            var objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.Instance);
            return objectQueryProperty.GetValue(internalQuery, null) as ObjectQuery;
        }

        // These checks compare the generic type definition, so only a runtime type that is exactly
        // DbQuery<T> or DbSet<T> matches. A DbSet<T> fails this test and is handled by the next
        // branch.
        if (@this.GetType().IsGenericType && @this.GetType().GetGenericTypeDefinition() == typeof(DbQuery<>))
        {
            var internalQueryProperty = typeof(DbQuery<>).MakeGenericType(@this.ElementType).GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance);
            var internalQuery = internalQueryProperty.GetValue(@this, null);

            var objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.Instance);
            return objectQueryProperty.GetValue(internalQuery, null) as ObjectQuery;
        }

        if (@this.GetType().IsGenericType && @this.GetType().GetGenericTypeDefinition() == typeof(DbSet<>))
        {
            var internalQueryProperty = typeof(DbSet<>).MakeGenericType(@this.ElementType).GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance);
            var internalQuery = internalQueryProperty.GetValue(@this, null);

            var objectQueryProperty = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.Instance);
            return objectQueryProperty.GetValue(internalQuery, null) as ObjectQuery;
        }

        // Default
        throw new Exception("Oops! A general error has occurred. Please report the issue including the stack trace to our support team: support@vendor.example");
    }

    /// <summary>
    /// Despite its name, this builds a projection, not an ordering. With one name it applies
    /// Select(x =&gt; x.P); with several it applies a Select into the member-init expression from
    /// AnonymousTypeFactory. It returns the new query without executing it.
    /// </summary>
    internal static IQueryable OrderByProperties<T>(this IQueryable<T> @this, List<string> propertyNames)
    {
        var type = typeof(T);
        var count = propertyNames.Count;

        if (count == 1)
        {
            var parameter = Expression.Parameter(typeof(IQueryable<T>));
            var parameterItem = Expression.Parameter(type);
            // With one name, only public instance properties are found, while the multi-name path
            // below also accepts non-public ones. A name that matches nothing makes
            // Expression.Property throw ArgumentNullException.
            var property = Expression.Property(parameterItem, type.GetProperty(propertyNames[0]));

            var customExpression = Expression.Lambda(property, parameterItem);
            // Picks the Queryable.Select whose selector is Expression<Func<TSource, TResult>>. Its
            // Func has two type arguments, which rules out the indexed overload, whose
            // Func<TSource, int, TResult> has three.
            var methodInfo = typeof(Queryable).GetMethods().First(p => p.Name == "Select" && p.GetParameters().Length == 2 && p.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2);
            methodInfo = methodInfo.MakeGenericMethod(type, property.Type);
            var methodCall = Expression.Call(methodInfo, parameter, customExpression);

            // The Select call is wrapped in a lambda over the source, compiled and invoked on
            // @this; Queryable.Select only composes a new query, so no SQL runs here.
            return (IQueryable)Expression.Lambda<Func<IQueryable<T>, object>>(methodCall, parameter).Compile().Invoke(@this);
        }

        var parameters = new List<Tuple<string, Expression>>();
        var parameterItem2 = Expression.Parameter(type);

        foreach (var item in propertyNames)
        {
            var property = Expression.Property(parameterItem2, type.GetProperty(item, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
            parameters.Add(new Tuple<string, Expression>(item, property));
        }

        // The indexed Select just copies the list of (name, property expression) pairs. The
        // resulting expression's Type becomes the Select result type below.
        var instance = AnonymousTypeFactory.CreateMemberInitExpression(parameters.Select((item, index) => item).ToList());

        var constructorLambda = Expression.Lambda(instance, parameterItem2);
        var methodInfo2 = typeof(Queryable).GetMethods().First(p => p.Name == "Select" && p.GetParameters().Length == 2 && p.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2);
        var parameter2 = Expression.Parameter(typeof(IQueryable<T>));
        var methodCall2 = Expression.Call(methodInfo2.MakeGenericMethod(type, instance.Type), parameter2, constructorLambda);

        return (IQueryable)Expression.Lambda<Func<IQueryable<T>, object>>(methodCall2, parameter2).Compile().Invoke(@this);
    }

    /// <summary>
    /// Same projections as OrderByProperties&lt;T&gt;, but for an element type known only at run
    /// time. The untyped source is converted to IQueryable&lt;type&gt; inside the compiled lambda,
    /// so a source of another element type throws InvalidCastException on invoke.
    /// </summary>
    internal static IQueryable OrderByPropertiesOf(this IQueryable @this, Type type, List<string> propertyNames)
    {
        var count = propertyNames.Count;
        if (count == 1)
        {
            var parameter = Expression.Parameter(typeof(IQueryable));
            var converter = Expression.Convert(parameter, typeof(IQueryable<>).MakeGenericType(type));
            var parameterItem = Expression.Parameter(type);
            var property = Expression.Property(parameterItem, type.GetProperty(propertyNames[0]));
            var customExpression = Expression.Lambda(property, parameterItem);
            var methodInfo = typeof(Queryable).GetMethods().First(p => p.Name == "Select" && p.GetParameters().Length == 2 && p.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2);
            methodInfo = methodInfo.MakeGenericMethod(type, property.Type);
            var methodCall = Expression.Call(methodInfo, converter, customExpression);

            return (IQueryable)Expression.Lambda<Func<IQueryable, object>>(methodCall, parameter).Compile().Invoke(@this);
        }

        var parameters = new List<Tuple<string, Expression>>();
        var parameterItem2 = Expression.Parameter(type);

        foreach (var item in propertyNames)
        {
            var property = Expression.Property(parameterItem2, type.GetProperty(item, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public));
            parameters.Add(new Tuple<string, Expression>(item, property));
        }

        var instance = AnonymousTypeFactory.CreateMemberInitExpression(parameters.Select((item, index) => item).ToList());

        var constructorLambda = Expression.Lambda(instance, parameterItem2);
        var methodInfo2 = typeof(Queryable).GetMethods().First(p => p.Name == "Select" && p.GetParameters().Length == 2 && p.GetParameters()[1].ParameterType.GetGenericArguments()[0].GetGenericArguments().Length == 2);
        var parameter2 = Expression.Parameter(typeof(IQueryable));
        var converter2 = Expression.Convert(parameter2, typeof(IQueryable<>).MakeGenericType(type));
        var methodCall2 = Expression.Call(methodInfo2.MakeGenericMethod(type, instance.Type), converter2, constructorLambda);

        return (IQueryable)Expression.Lambda<Func<IQueryable, object>>(methodCall2, parameter2).Compile().Invoke(@this);
    }

    /// <summary>
    /// Goes through GetObjectQuery, so it throws for the same unsupported query types.
    /// </summary>
    internal static DbContext GetDbContext<T>(this IQueryable<T> @this)
    {
        return DbContextDataExtensions.GetOwningDbContext(GetObjectQuery(@this).Context);
    }

    /// <summary>
    /// Generic counterpart of AsObjectQuery: after ObjectQuery&lt;T&gt; and DbQuery&lt;T&gt;, it
    /// accepts any runtime type declaring a non-public InternalQuery and throws only when that
    /// property is absent. The as casts give null if the unwrapped ObjectQuery has another element
    /// type.
    /// </summary>
    internal static ObjectQuery<T> GetObjectQuery<T>(this IQueryable<T> @this)
    {
        if (@this is ObjectQuery<T>)
        {
            return (ObjectQuery<T>)@this;
        }

        // Get GenericType
        var dbQuery = @this as DbQuery<T>;
        if (dbQuery != null)
        {
            var p1 = dbQuery.GetType().GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance);
            var internalQuery1 = p1.GetValue(dbQuery, null);

            var p2 = internalQuery1.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.Instance);
            return p2.GetValue(internalQuery1, null) as ObjectQuery<T>;
        }

        var internalQueryProperty = @this.GetType().GetProperty("InternalQuery", BindingFlags.NonPublic | BindingFlags.Instance);
        if (internalQueryProperty == null)
        {
            // Default
            throw new Exception("Oops! A general error has occurred. Please report the issue including the stack trace to our support team: support@vendor.example");
        }

        var internalQuery = internalQueryProperty.GetValue(@this, null);

        var p3 = internalQuery.GetType().GetProperty("ObjectQuery", BindingFlags.Public | BindingFlags.Instance);
        return p3.GetValue(internalQuery, null) as ObjectQuery<T>;
    }

    public static bool IsEffortContext(this ObjectContext @this)
    {
        return DbContextDataExtensions.GetOwningDbContext(@this).IsEffortConnection();
    }

    /// <summary>
    /// Matches the connection's runtime type by its full name as a string, so no compile-time
    /// reference to that provider is needed, and a subclass of it does not match.
    /// </summary>
    public static bool IsEffortConnection(this DbContext @this)
    {
        return @this.Database.Connection.GetType().FullName == "Effort.Provider.EffortConnection";
    }
}
