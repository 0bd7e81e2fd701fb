using System;
using System.Collections.Generic;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// The program's registry of services: filled once at start (ServiceInjector), then read by
    /// every screen. One service is kept per type; adding a type again replaces the earlier one.
    /// </summary>
    public class ServiceLocator
    {
        private readonly Dictionary<Type, object> _services = new Dictionary<Type, object>();

        public static ServiceLocator Instance { get; } = new ServiceLocator();

        public void AddService<T>(T service)
        {
            lock (_services)
            {
                _services[typeof(T)] = service;
            }
        }

        /// <summary>
        /// The service registered under T, or null when none is.
        /// </summary>
        public T GetService<T>()
        {
            lock (_services)
            {
                return _services.TryGetValue(typeof(T), out var service) ? (T)service : default(T);
            }
        }
    }
}
