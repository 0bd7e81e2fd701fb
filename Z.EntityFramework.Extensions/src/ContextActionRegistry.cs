/*
 * Keeps a list of actions for each DbContext. The ConditionalWeakTable ties each list's lifetime
 * to its context, so an entry goes away when its context is collected. The property lets the whole
 * table be replaced.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

internal static class ContextActionRegistry
{
    private static ConditionalWeakTable<System.Data.Entity.DbContext, List<Action<System.Data.Entity.DbContext>>> _temporaryIncludeFkContextByContext;

    static ContextActionRegistry()
    {
        ContextActionTable = new ConditionalWeakTable<System.Data.Entity.DbContext, List<Action<System.Data.Entity.DbContext>>>();
    }

    public static ConditionalWeakTable<System.Data.Entity.DbContext, List<Action<System.Data.Entity.DbContext>>> ContextActionTable
    {
        get { return _temporaryIncludeFkContextByContext; }
        set { _temporaryIncludeFkContextByContext = value; }
    }

    public static List<Action<System.Data.Entity.DbContext>> GetContextActions(System.Data.Entity.DbContext context)
    {
        List<Action<System.Data.Entity.DbContext>> actions;

        // The first call for a context creates and stores an empty list. Later calls return that
        // same list, so callers add actions to it in place.
        if (!ContextActionTable.TryGetValue(context, out actions))
        {
            actions = new List<Action<System.Data.Entity.DbContext>>();
            ContextActionTable.Add(context, actions);
        }

        return actions;
    }
}
