using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using ALRATRA.Logging;

namespace BRIRAVIK.Services
{
    /// <summary>
    /// Times the services' slower methods and writes the time taken to the log (debug level).
    /// </summary>
    public static class Log
    {
        public static MethodTimer Timer { get; } = new MethodTimer();
    }

    public class MethodTimer
    {
        // Per thread, so concurrent calls of one method time themselves apart.
        [ThreadStatic] private static Dictionary<MethodBase, Stopwatch> _running;

        public void Start(MethodBase method)
        {
            if (_running == null) _running = new Dictionary<MethodBase, Stopwatch>();
            _running[method] = Stopwatch.StartNew();
        }

        /// <summary>
        /// Logs the time since Start of the method; a method never started is not logged.
        /// </summary>
        public void StopAndLog(MethodBase method)
        {
            if (_running == null || !_running.TryGetValue(method, out var watch)) return;
            _running.Remove(method);
            Logger.LogDebug($"{method.DeclaringType?.Name}.{method.Name} took {watch.ElapsedMilliseconds} ms", method.Name);
        }
    }

    /// <summary>
    /// Logs on behalf of an object: its type names the source in the log.
    /// </summary>
    public static class LogHelper
    {
        public static SourceLogger For(object source) => new SourceLogger(source?.GetType());
    }

    public class SourceLogger
    {
        private readonly Type _sourceType;

        public SourceLogger(Type sourceType)
        {
            _sourceType = sourceType;
        }

        public void Error(Exception exception, string message)
        {
            Logger.LogException(exception, message, _sourceType?.FullName ?? "");
        }
    }
}
