/*
 * Shared static state: a callback taking an UpdateQueryExecutor, and an on/off flag.
 */
using System;

internal class HookRegistry
{
    public static Action<UpdateQueryExecutor> ReaderHandler { get; set; }

    public static bool IsEnabled { get; set; }
}
