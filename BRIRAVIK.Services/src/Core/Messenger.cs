using System;
using System.Collections.Generic;
using System.Linq;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// The program's message bus. A message reaches the handlers registered for its own type,
    /// on the sender's thread, in the order they were registered; handlers stay registered for
    /// the life of the program.
    /// </summary>
    public static class Messenger
    {
        private static readonly Dictionary<Type, List<Delegate>> Handlers = new Dictionary<Type, List<Delegate>>();

        public static void Register<T>(Action<T> handler)
        {
            lock (Handlers)
            {
                if (!Handlers.TryGetValue(typeof(T), out var list))
                    Handlers[typeof(T)] = list = new List<Delegate>();
                list.Add(handler);
            }
        }

        public static void Send<T>(T message)
        {
            List<Delegate> handlers;
            lock (Handlers)
            {
                if (!Handlers.TryGetValue(typeof(T), out var list))
                    return;
                handlers = list.ToList();
            }
            foreach (Action<T> handler in handlers)
                handler(message);
        }
    }
}
