/*
 * Merges queued SqlCommands into as few SQL batches as the provider's parameter cap allows and
 * runs them through EntityFramework's interception. Callers set Connection, Transaction
 * (SetConnection unwraps wrapper types) and CommandInterception, queue commands with AddCommand or
 * AddCommandWithCallback, and then call ExecuteCommands or ExecuteCommandsAsync. Each execute
 * method resolves Provider first, because BuildBatches reads its MaxParameterCount. Parameters get
 * fresh names in each batch, and callbacks read the result sets in order. BuildBatches removes the
 * commands it places from Commands, so a successful run empties the queue.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Data.Entity.Core.Common.Utils;
using System.Data.Entity.Infrastructure;
using System.Data.Entity.Internal;
using System.Data.SqlClient;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

public class SqlCommandBatch
{
    /// <summary>
    /// Applied to every batch only when set; otherwise each batch keeps the SqlCommand default.
    /// </summary>
    public int? CommandTimeout;
    public SqlConnection Connection;
    /// <summary>
    /// Overwritten at the start of each execute method; calling BuildBatches directly needs it set
    /// beforehand.
    /// </summary>
    public ProviderBase Provider;

    /// <summary>An EntityFramework InterceptableDbCommand (a type it keeps internal) whose interception the batches share.</summary>
    internal DbCommand CommandInterception;
    /// <summary>
    /// Pending commands, each paired with an optional result callback (null for none).
    /// </summary>
    public List<Tuple<SqlCommand, Action<DbDataReader>>> Commands = new List<Tuple<SqlCommand, Action<DbDataReader>>>();
    /// <summary>
    /// When false, a command too large for the current batch is skipped and later, smaller commands
    /// may still join that batch, so commands can run out of their queued order.
    /// </summary>
    public bool StopWhenFull = true;
    /// <summary>
    /// Lets definition statements such as CREATE VIEW share a batch by sending their text to EXEC
    /// as a parameter.
    /// </summary>
    public bool WrapDefinitionsInExec = true;
    public SqlTransaction Transaction;

    /// <summary>Executes this instance.</summary>
    public void ExecuteCommands()
    {
        // Resolved on every run, so a Connection changed between runs gets its own cap.
        Provider = ProviderResolver.ResolveProvider(Connection);

        foreach (var tuple in BuildBatches())
        {
            var command = tuple.Item1;
            // Each batch is a new SqlCommand, so the connection and transaction must be assigned
            // here.
            command.Connection = Connection;
            command.Transaction = Transaction;

            if (CommandTimeout.HasValue) command.CommandTimeout = CommandTimeout.Value;

            // CommandInterception must already be set, because its private fields are read to
            // build the wrapper.
            var sqlCommand = CreateInterceptableCommand(command);

            // Only batches in which some queued command had a callback are read; the others run as
            // non-queries.
            if (tuple.Item2.Count > 0)
                using (var reader = sqlCommand.ExecuteReader())
                {
                    // Callbacks consume result sets in the order their commands were batched; the
                    // reader advances between callbacks but not after the last one.
                    for (var i = 0; i < tuple.Item2.Count; i++)
                    {
                        tuple.Item2[i](reader);
                        if (i != tuple.Item2.Count - 1) reader.NextResult();
                    }

                    // Drains any results the callbacks left unread before the reader is disposed.
                    CommandHelperMethod("ConsumeReader").Invoke(null, new object[] { reader });
                }
            else
                sqlCommand.ExecuteNonQuery();
        }
    }

    /// <summary>Executes the asynchronous.</summary>
    /// <param name="cancellationToken">The cancellation token.</param>
    /// <returns>An asynchronous result.</returns>
    public async Task ExecuteCommandsAsync(CancellationToken cancellationToken)
    {
        // Mirrors ExecuteCommands step for step, awaiting the reader, each result advance and the
        // drain with the token.
        Provider = ProviderResolver.ResolveProvider(Connection);

        foreach (var tuple in BuildBatches())
        {
            var command = tuple.Item1;
            command.Connection = Connection;
            command.Transaction = Transaction;

            if (CommandTimeout.HasValue) command.CommandTimeout = CommandTimeout.Value;

            DbCommand sqlCommand = CreateInterceptableCommand(command);

            if (tuple.Item2.Count > 0)
                using (var reader = await sqlCommand.ExecuteReaderAsync(cancellationToken))
                {
                    for (var i = 0; i < tuple.Item2.Count; i++)
                    {
                        tuple.Item2[i](reader);
                        if (i != tuple.Item2.Count - 1) await reader.NextResultAsync(cancellationToken);
                    }

                    // The internal ConsumeReaderAsync is invoked by reflection; its return value
                    // is cast to Task and awaited.
                    await (Task)CommandHelperMethod("ConsumeReaderAsync").Invoke(null, new object[] { reader, cancellationToken });
                }
            else
                await sqlCommand.ExecuteNonQueryAsync(cancellationToken);
        }
    }

    /// <summary>
    /// Loaded once with throwOnError set to true, so a missing internal type fails at type
    /// initialization instead of yielding null.
    /// </summary>
    private static readonly Type InterceptableDbCommandType = typeof(System.Data.Entity.DbContext).Assembly.GetType("System.Data.Entity.Internal.InterceptableDbCommand", true);

    /// <summary>
    /// Wraps a batch in an InterceptableDbCommand with the interception context and dispatchers of
    /// CommandInterception, so the registered interceptors see it run.
    /// </summary>
    private DbCommand CreateInterceptableCommand(DbCommand command)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        // CommandInterception must be an InterceptableDbCommand; its context and dispatchers are
        // passed with the batch to that type's non-public constructor.
        var interceptionContext = InterceptableDbCommandType.GetField("_interceptionContext", flags).GetValue(CommandInterception);
        var dispatchers = InterceptableDbCommandType.GetField("_dispatchers", flags).GetValue(CommandInterception);
        return (DbCommand)Activator.CreateInstance(InterceptableDbCommandType, flags, null, new[] { command, interceptionContext, dispatchers }, null);
    }

    /// <summary>A method of EntityFramework's internal CommandHelper, which drains a reader's remaining results.</summary>
    private static MethodInfo CommandHelperMethod(string name)
    {
        // Looked up on every call; the type lookup throws if the type is absent, while an unknown
        // method name gives null and makes Invoke fail.
        return typeof(System.Data.Entity.DbContext).Assembly.GetType("System.Data.Entity.Core.Common.Utils.CommandHelper", true).GetMethod(name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
    }

    /// <summary>Adds a command.</summary>
    /// <param name="command">The command.</param>
    public void AddCommand(SqlCommand command)
    {
        // A null callback means no callback reads this command's results.
        Commands.Add(new Tuple<SqlCommand, Action<DbDataReader>>(command, null));
    }

    /// <summary>Adds a command with a callback for its result.</summary>
    /// <param name="command">The command.</param>
    /// <param name="callbackAction">The callback action.</param>
    public void AddCommandWithCallback(SqlCommand command, Action<DbDataReader> callbackAction)
    {
        Commands.Add(new Tuple<SqlCommand, Action<DbDataReader>>(command, callbackAction));
    }

    /// <summary>Groups the commands into batches.</summary>
    /// <returns>The batches with their callbacks.</returns>
    public List<Tuple<SqlCommand, List<Action<DbDataReader>>>> BuildBatches()
    {
        // Shared across all batches of one call, so the generated names @zzz_0, @zzz_1 and so on
        // never repeat.
        var counterParameter = 0;
        var results = new List<Tuple<SqlCommand, List<Action<DbDataReader>>>>();

        // Each pass builds one batch; a pass that places nothing throws below, which stops the
        // loop.
        while (Commands.Count > 0)
        {
            var nextCommand = new SqlCommand();
            var callbacks = new List<Action<DbDataReader>>();
            var unionCommandText = new StringBuilder();

            // Commands are removed only after the foreach, because the list cannot change while it
            // is being enumerated.
            var executedCommands = new List<Tuple<SqlCommand, Action<DbDataReader>>>();

            foreach (var command in Commands)
            {
                var isAlterOrCreateCommand = false;
                var isUnsupportedCommand = false;

                var sqlCommand = command.Item1;
                // Example with a cap of 2098: a batch holding 2000 parameters accepts a command
                // with 50 (2050) but not one with 150 (2150).
                if (nextCommand.Parameters.Count + sqlCommand.Parameters.Count <= Provider.MaxParameterCount)
                {
                    var sql = sqlCommand.CommandText;

                    var sqlTrim = sqlCommand.CommandText.Trim();
                    // SQL Server requires a definition statement to be alone in its batch, so it
                    // is either wrapped in EXEC or given a batch of its own.
                    if (sqlTrim.StartsWith("ALTER FUNCTION", StringComparison.OrdinalIgnoreCase) ||
                        sqlTrim.StartsWith("ALTER PROCEDURE", StringComparison.OrdinalIgnoreCase) ||
                        sqlTrim.StartsWith("ALTER TRIGGER", StringComparison.OrdinalIgnoreCase) ||
                        sqlTrim.StartsWith("ALTER VIEW", StringComparison.OrdinalIgnoreCase) ||
                        sqlTrim.StartsWith("CREATE DEFAULT", StringComparison.OrdinalIgnoreCase) ||
                        sqlTrim.StartsWith("CREATE FUNCTION", StringComparison.OrdinalIgnoreCase) ||
                        sqlTrim.StartsWith("CREATE PROCEDURE", StringComparison.OrdinalIgnoreCase) ||
                        sqlTrim.StartsWith("CREATE RULE", StringComparison.OrdinalIgnoreCase) ||
                        sqlTrim.StartsWith("CREATE SCHEMA", StringComparison.OrdinalIgnoreCase) ||
                        sqlTrim.StartsWith("CREATE TRIGGER", StringComparison.OrdinalIgnoreCase) ||
                        sqlTrim.StartsWith("CREATE VIEW", StringComparison.OrdinalIgnoreCase))
                    {
                        // Wrapping needs one extra slot for the text parameter, and only
                        // parameterless definitions qualify, because code run by EXEC cannot see
                        // the batch's parameters.
                        if (WrapDefinitionsInExec && sqlCommand.Parameters.Count == 0 && nextCommand.Parameters.Count + 1 <= Provider.MaxParameterCount)
                        {
                            // Solution when begin and end is missing
                            // https://stackoverflow.com/questions/15683094/syntax-for-create-view-must-be-the-only-statement-in-the-batch
                            isAlterOrCreateCommand = true;
                        }
                        else
                        {
                            // An unwrappable definition ends a batch that already holds
                            // statements; in the next pass it comes first, is added alone, and the
                            // batch closes right after it.
                            if (unionCommandText.Length > 0)
                            {
                                break;
                            }

                            isUnsupportedCommand = true;
                        }
                    }

                    foreach (SqlParameter parameter in sqlCommand.Parameters)
                    {
                        // Every parameter gets a fresh name, so commands whose parameters share a
                        // name cannot clash in the merged batch.
                        var parameterName = $"@zzz_{counterParameter}";
                        counterParameter++;

                        nextCommand.Parameters.Add(SqlServerProvider.CloneParameterWithName(parameter, parameterName));

                        var parameterNameSql = parameter.ParameterName;
                        // Names stored without the @ prefix are matched with it, as they appear in
                        // the SQL text.
                        if (!parameter.ParameterName.StartsWith("@")) parameterNameSql = "@" + parameterNameSql;


                        // Only occurrences followed by a delimiter are renamed, so @p10 survives
                        // renaming @p1: "Id = @p1 AND X = @p10" becomes "Id = @zzz_0 AND X =
                        // @p10".
                        sql = sql
                            .Replace(parameterNameSql + " ", parameterName + " ")
                            .Replace(parameterNameSql + ", ", parameterName + ", ")
                            .Replace(parameterNameSql + ")", parameterName + ")")
                            .Replace(parameterNameSql + "\r", parameterName + "\r")
                            .Replace(parameterNameSql + "\n", parameterName + "\n")
                            .Replace(parameterNameSql + "\\", parameterName + "\\")
                            .Replace(parameterNameSql + "-", parameterName + "-")
                            .Replace(parameterNameSql + ",", parameterName + ",")
                            .Replace(parameterNameSql + ";", parameterName + ";")
                            .Replace(parameterNameSql + "=", parameterName + "=");

                        // A name at the very end of the text has no delimiter after it, so its
                        // last occurrence is replaced separately.
                        if (sql.EndsWith(parameterNameSql)) { sql = sql.Substring(0, sql.LastIndexOf(parameterNameSql)) + parameterName;}
                    }

                    if (isAlterOrCreateCommand)
                    {
                        // The renamed text becomes an NVarChar parameter run by EXEC, so inside
                        // its own dynamic batch it is the only statement.
                        var tempParameterName = $"@zzz_{counterParameter}";
                        counterParameter++;
                        nextCommand.Parameters.Add(new SqlParameter(tempParameterName, SqlDbType.NVarChar) { Value = sql });
                        unionCommandText.AppendLine($"EXEC ({tempParameterName})");
                    }
                    else
                    {
                        unionCommandText.AppendLine(sql);
                    }

                    // Callbacks are collected in batch order, which matches the order of the
                    // result sets.
                    if (command.Item2 != null) callbacks.Add(command.Item2);

                    executedCommands.Add(command);

                    // Reaching the cap exactly closes the batch without looking at further
                    // commands.
                    if (nextCommand.Parameters.Count == Provider.MaxParameterCount) break;
                    if (isUnsupportedCommand) break;
                    continue;
                }

                // A command that does not fit either ends the batch or, with StopWhenFull off, is
                // left for a later pass.
                if (StopWhenFull) break;
            }

            // Nothing was placed in this pass, so the loop could never finish; the most specific
            // cause is thrown instead, e.g. with StopWhenFull on, a first command with 2100
            // parameters under a cap of 2098.
            if (unionCommandText.Length == 0)
            {
                if (nextCommand.Parameters.Count > 0) throw new Exception("CommandText is missing for one of your commands.");
                if (Commands[0].Item1.Parameters.Count > Provider.MaxParameterCount)
                    throw new Exception($"A command is limited to {Provider.MaxParameterCount} parameters, one of your command contains {Commands[0].Item1.Parameters.Count} parameters");
                throw new Exception("A general error occured. Please report information to help us to debug this error at: support@vendor.example");
            }

            nextCommand.CommandText = unionCommandText.ToString();
            // The placed commands leave the queue, so the next pass starts from the commands that
            // remain.
            executedCommands.ForEach(x => Commands.Remove(x));

            results.Add(new Tuple<SqlCommand, List<Action<DbDataReader>>>(nextCommand, callbacks));
        }

        return results;
    }

    /// <summary>Sets the connection and transaction.</summary>
    /// <param name="connection">The connection.</param>
    /// <param name="transaction">The transaction.</param>
    public void SetConnection(DbConnection connection, DbTransaction transaction)
    {
        // A wrapper that is not a SqlConnection is unwrapped one level through a private
        // _baseConnection field. A wrapper without that field throws, and a field holding anything
        // other than a SqlConnection leaves conn null.
        var conn = connection as SqlConnection;
        if (conn == null)
        {
            var fieldInfo = connection.GetType().GetField("_baseConnection", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo != null)
                conn = fieldInfo.GetValue(connection) as SqlConnection;
            else
                throw new Exception("Oops!");
        }

        // A null transaction stays null, so the batches then run without one.
        var trans = transaction as SqlTransaction;
        if (transaction != null && trans == null)
        {
            var fieldInfo = transaction.GetType().GetField("_baseTransaction", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo != null)
                trans = fieldInfo.GetValue(transaction) as SqlTransaction;
            else
                throw new Exception("Oops!");
        }

        this.Connection = conn;
        Transaction = trans;
    }

    /// <summary>
    /// Gets the SqlCommand from an EF InterceptableDbCommand by recursing through its _command
    /// field, or one level through a private _baseCommand field; any other type throws.
    /// </summary>
    public SqlCommand UnwrapSqlCommand(DbCommand command)
    {
        var cmd = command as SqlCommand;
        if (cmd == null)
        {
            if (command.GetType() == InterceptableDbCommandType)
                return UnwrapSqlCommand((DbCommand)InterceptableDbCommandType.GetField("_command", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(command));

            var fieldInfo = command.GetType().GetField("_baseCommand", BindingFlags.Instance | BindingFlags.NonPublic);
            if (fieldInfo != null)
                cmd = fieldInfo.GetValue(command) as SqlCommand;
            else
                throw new Exception("Oops!");
        }

        return cmd;
    }
}
