/*
 * Stores one shared, settable callback that receives a DeleteQueryExecutor.
 */
using System;

internal class CallbackHolder
{
    /// <summary>
    /// Static, so one handler is shared across all callers; null until assigned.
    /// </summary>
    internal static Action<DeleteQueryExecutor> Handler { get; set; }
}
