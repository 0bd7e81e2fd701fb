using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

/// <summary>
/// Creates the data adapter that fills a DataTable or DataSet from a command. The base
/// DbDataAdapter fill works over any DbCommand, so one adapter serves every provider.
/// </summary>
internal static class DataAdapterFactory
{
    public static DbDataAdapter Create()
    {
        return new CommandDataAdapter();
    }

    private sealed class CommandDataAdapter : DbDataAdapter
    {
    }
}

/// <summary>
/// Tells the SQL Server errors worth a retry: connection drops, throttling and failovers.
/// </summary>
internal static class TransientErrorDetector
{
    private static readonly HashSet<int> TransientNumbers = new HashSet<int> { -2, 20, 64, 233, 4060, 4221, 10053, 10054, 10060, 10928, 10929, 40143, 40197, 40501, 40540, 40613, 49918, 49919, 49920 };

    public static bool IsTransient(SqlException exception)
    {
        foreach (SqlError error in exception.Errors)
        {
            if (TransientNumbers.Contains(error.Number))
                return true;
        }

        return false;
    }

    /// <summary>
    /// 1205: the transaction was chosen as a deadlock victim.
    /// </summary>
    public static bool IsDeadlockException(SqlException exception)
    {
        foreach (SqlError error in exception.Errors)
        {
            if (error.Number == 1205)
                return true;
        }

        return false;
    }
}

/// <summary>
/// Reaches the transaction that a Glimpse or profiler wrapper transaction stands for.
/// </summary>
internal static class TransactionUnwrapper
{
    public static DbTransaction UnwrapGlimpse(DbTransaction transaction)
    {
        return ConnectionInspector.GetWrapped(transaction, "InnerTransaction", "Inner", "WrappedTransaction", "_transaction", "transaction");
    }

    public static DbTransaction UnwrapProfiler(DbTransaction transaction)
    {
        return ConnectionInspector.GetWrapped(transaction, "InnerTransaction", "WrappedTransaction", "Inner", "_transaction", "transaction");
    }
}

/// <summary>
/// Reaches driver members of a command that this library does not reference: the profiler's
/// inner command, and the SQL Server Compact table-direct result set.
/// </summary>
internal static class CommandHelper
{
    public static DbCommand GetInnerCommand(DbCommand command)
    {
        return ConnectionInspector.GetWrapped(command, "InnerCommand", "WrappedCommand", "Inner", "_command", "command");
    }

    /// <summary>
    /// SqlCeCommand.ExecuteResultSet(ResultSetOptions); options 1 is Updatable.
    /// </summary>
    public static DbDataReader ExecuteResultSet(DbCommand command, int options)
    {
        return (DbDataReader)ReaderHelper.Invoke(command, "ExecuteResultSet", options);
    }

    /// <summary>
    /// SqlCeCommand.IndexName: the index that Seek uses on a table-direct command.
    /// </summary>
    public static void SetIndexName(DbCommand command, string indexName)
    {
        command.GetType().GetProperty("IndexName").SetValue(command, indexName, null);
    }
}

/// <summary>
/// The SQL Server Compact updatable result set (SqlCeResultSet) by reflection; numeric options
/// are converted to the driver's enum of the parameter.
/// </summary>
internal static class ReaderHelper
{
    public static IDataRecord CreateRecord(DbDataReader reader)
    {
        return (IDataRecord)Invoke(reader, "CreateRecord");
    }

    /// <summary>
    /// DbInsertOptions: 1 keeps the position, 2 positions the result set on the new row.
    /// </summary>
    public static void Insert(DbDataReader reader, IDataRecord record, int options)
    {
        Invoke(reader, "Insert", record, options);
    }

    /// <summary>
    /// DbSeekOptions: 1 is FirstEqual.
    /// </summary>
    public static bool Seek(DbDataReader reader, int options, object[] keys)
    {
        return (bool)Invoke(reader, "Seek", options, keys);
    }

    public static void SetValue(DbDataReader reader, int ordinal, object value)
    {
        Invoke(reader, "SetValue", ordinal, value);
    }

    public static void Update(DbDataReader reader)
    {
        Invoke(reader, "Update");
    }

    public static void Delete(DbDataReader reader)
    {
        Invoke(reader, "Delete");
    }

    internal static object Invoke(object target, string name, params object[] arguments)
    {
        var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
            .First(m => m.Name == name && m.GetParameters().Length == arguments.Length
                && m.GetParameters().Select((p, i) => arguments[i] == null || p.ParameterType.IsInstanceOfType(arguments[i]) || p.ParameterType.IsEnum && arguments[i] is int).All(x => x));
        var parameters = method.GetParameters();
        var values = arguments.Select((a, i) => parameters[i].ParameterType.IsEnum ? Enum.ToObject(parameters[i].ParameterType, a) : a).ToArray();
        return method.Invoke(target, values);
    }
}

/// <summary>
/// Copies rows to an Oracle table with the driver's OracleBulkCopy, found in the connection's own
/// assembly; columns are mapped by ordinal to their destination names.
/// </summary>
internal static class BulkCopyHelper
{
    public static void Copy(DbConnection connection, string tableName, ColumnMapping2[] columns, EntityBatch batch)
    {
        Copy(connection, tableName, columns, batch.ToDataReader(columns.Select(c => c.Source)));
    }

    public static void Copy(DbConnection connection, string tableName, ColumnMapping2[] columns, IDataReader reader)
    {
        var connectionType = connection.GetType();
        var bulkCopyType = connectionType.Assembly.GetType(connectionType.Namespace + ".OracleBulkCopy", true);
        using (var bulkCopy = (IDisposable)Activator.CreateInstance(bulkCopyType, connection))
        {
            bulkCopyType.GetProperty("DestinationTableName").SetValue(bulkCopy, tableName, null);
            var mappings = bulkCopyType.GetProperty("ColumnMappings").GetValue(bulkCopy, null);
            var add = mappings.GetType().GetMethod("Add", new[] { typeof(int), typeof(string) });
            for (var i = 0; i < columns.Length; i++)
            {
                add.Invoke(mappings, new object[] { i, columns[i].ColumnName });
            }

            bulkCopyType.GetMethod("WriteToServer", new[] { typeof(IDataReader) }).Invoke(bulkCopy, new object[] { reader });
        }
    }
}

/// <summary>
/// Visits every node of type T in an expression tree; the visitor may return a replacement.
/// </summary>
internal static class ExpressionHelper
{
    public static Expression Visit<T>(Expression expression, Func<T, Expression> visitor) where T : Expression
    {
        return new NodeVisitor<T>(visitor).Visit(expression);
    }

    private sealed class NodeVisitor<T> : ExpressionVisitor where T : Expression
    {
        private readonly Func<T, Expression> _visitor;

        public NodeVisitor(Func<T, Expression> visitor)
        {
            _visitor = visitor;
        }

        public override Expression Visit(Expression node)
        {
            var typed = node as T;
            return base.Visit(typed != null ? _visitor(typed) : node);
        }
    }
}

/// <summary>
/// Runs a set of SQL Server commands on one connection and transaction, in the order added; a
/// command with a callback is read into a DataTable that the callback receives.
/// </summary>
internal class SqlCommandSet
{
    private readonly List<Tuple<SqlCommand, Action<DataTable>>> _commands = new List<Tuple<SqlCommand, Action<DataTable>>>();

    public SqlConnection Connection;
    public SqlTransaction Transaction;
    public int CommandTimeout;
    public Z.BulkOperations.BulkOperation LogBulkOperation;

    public void Add(SqlCommand command, Action<DataTable> callback = null)
    {
        _commands.Add(Tuple.Create(command, callback));
    }

    public void Execute()
    {
        foreach (var item in _commands)
        {
            var command = item.Item1;
            command.Connection = Connection;
            command.Transaction = Transaction;
            command.CommandTimeout = CommandTimeout;

            if (LogBulkOperation != null)
                LogBulkOperation.LogCommandStart(command);

            string result;
            if (item.Item2 == null)
            {
                result = command.ExecuteNonQuery().ToString();
            }
            else
            {
                var table = new DataTable();
                using (var adapter = new SqlDataAdapter(command))
                    adapter.Fill(table);
                result = table.Rows.Count + " rows";
                item.Item2(table);
            }

            if (LogBulkOperation != null)
                LogBulkOperation.LogCommandCompleted(command, result);
        }
    }
}
