/*
 * Holds process-wide, thread-safe stores of delegates, with one ConcurrentDictionary for each
 * delegate shape and every entry keyed by a string. There are stores for getters and setters with
 * and without argument lists, for parameterless factories, for aggregates over a sequence, and for
 * actions with and without arguments. The fields are static, so every caller shares the same
 * entries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections;
using System.Data.Common;




internal class DelegateCache
{
    public static ConcurrentDictionary<string, Func<object, object>> GetterCache
        = new ConcurrentDictionary<string, Func<object, object>>();

    public static ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>> GetterWithArgsCache
        = new ConcurrentDictionary<string, Func<object, IEnumerable<object>, object>>();

    public static ConcurrentDictionary<string, Func<object>> FactoryCache
        = new ConcurrentDictionary<string, Func<object>>();

    public static ConcurrentDictionary<string, Func<IEnumerable<object>, object>> AggregateCache
        = new ConcurrentDictionary<string, Func<IEnumerable<object>, object>>();

    public static ConcurrentDictionary<string, Action<object, object>> SetterCache
        = new ConcurrentDictionary<string, Action<object, object>>();

    public static ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>> SetterWithArgsCache
        = new ConcurrentDictionary<string, Action<object, object, IEnumerable<object>>>();

    public static ConcurrentDictionary<string, Action<object>> ActionCache
        = new ConcurrentDictionary<string, Action<object>>();

    public static ConcurrentDictionary<string, Action<object, IEnumerable<object>>> ActionWithArgsCache
        = new ConcurrentDictionary<string, Action<object, IEnumerable<object>>>();

    /// <summary>
    /// Empties all eight stores together, so later lookups find nothing until entries are added
    /// again.
    /// </summary>
    public static void ClearCaches()
    {
        GetterCache.Clear();
        GetterWithArgsCache.Clear();
        FactoryCache.Clear();
        AggregateCache.Clear();
        SetterCache.Clear();
        SetterWithArgsCache.Clear();
        ActionCache.Clear();
        ActionWithArgsCache.Clear();
    }
}
