using System.Data.Entity;
using System.Data.Entity.Core.Objects;
using System.Linq;
using System.Threading;
using Z.EntityFramework.Extensions.Core.Mapping;
using Z.EntityFramework.Extensions.Core.SchemaObjectModel;

/// <summary>
/// Runs DeleteFromQuery: one DELETE of the rows whose keys the query selects, joined on the keys,
/// straight in the database. On SQL Server, a query without Skip or Take is deleted in batches of
/// BatchSize rows, BatchDelayInterval milliseconds apart, until a batch comes short.
/// </summary>
internal class DeleteQueryExecutor : QueryExecutorBase
{
    public int BatchSize = 4000;

    public int BatchDelayInterval;

    public void Execute<T>(IQueryable<T> query) where T : class
    {
        DbContext context = DbContextDataExtensions.GetDbContext(query);
        context.VerifyLicense();

        bool isBatched;
        Command = CreateCommand(context, query, out isBatched);

        if (CallbackHolder.Handler != null)
        {
            CallbackHolder.Handler(this);
        }

        using (Command)
        {
            int total = 0;
            int rowsAffected;
            do
            {
                if (total > 0 && BatchDelayInterval > 0)
                {
                    Thread.Sleep(BatchDelayInterval);
                }

                rowsAffected = ExecuteCommand(context);
                total += rowsAffected;

                if (BulkOperation != null && BulkOperation.DeleteFromQueryExecuted != null)
                {
                    BulkOperation.DeleteFromQueryExecuted(BulkOperation);
                }
            }
            while (isBatched && rowsAffected >= BatchSize);

            if (BulkOperation != null)
            {
                BulkOperation.RowsAffected = total;
            }
        }
    }

    /// <summary>The DELETE for the query, not yet run; isBatched tells whether it deletes BatchSize rows at a time.</summary>
    internal System.Data.Common.DbCommand CreateCommand<T>(DbContext context, IQueryable<T> query, out bool isBatched) where T : class
    {
        SqlDialect dialect = GetDialect(context.Database.Connection);
        SchemaEntityType entityType = GetEntityType(context, typeof(T));
        MappingFragment fragment = GetFragment(entityType);
        var keyNames = GetKeyNames(entityType);

        var columns = new SelectedColumns(typeof(T), dialect);
        var keyIndexes = columns.AddKeys(keyNames);
        var derived = columns.GetDerivedTable(query);
        string join = columns.GetKeyJoin(fragment, keyNames, keyIndexes);

        var visitor = new QueryOperatorVisitor();
        visitor.Visit(query.Expression);
        isBatched = dialect == SqlDialect.SqlServer && BatchSize > 0 && !visitor.HasSkip && !visitor.HasTake;

        string table = fragment.StoreEntitySet.GetDestinationTableName(context);
        string commandText;
        switch (dialect)
        {
            case SqlDialect.PostgreSql:
                commandText = "DELETE FROM " + table + " AS A\nUSING " + derived.Item1 + "\nWHERE " + join;
                break;
            case SqlDialect.MySql:
                commandText = "DELETE A\nFROM " + table + " AS A\nINNER JOIN " + derived.Item1 + " ON " + join;
                break;
            default:
                commandText = "DELETE " + (isBatched ? "TOP (" + BatchSize + ") " : "") + "A\nFROM " + table + " AS A\nINNER JOIN " + derived.Item1 + " ON " + join;
                break;
        }

        return CreateCommand(((System.Data.Entity.Infrastructure.IObjectContextAdapter)context).ObjectContext, commandText, derived.Item2);
    }
}
