// Replaces the cluster's PELDEBEX.Utils.Common context helpers: the per-thread header bag, its key
// constants and the execution-time logger.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    public static class AppConstants
    {
        public const string UserIdHeader = "UserId";
    }

    public static class ContextUtils
    {
        public const string EVENT_SOURCE_TYPE = "EventSourceType";
        public const string BULK_EMAIL_ATTACHMENT_NAME = "BulkEmailInfo.json";
    }

    /// <summary>Ambient headers of the current thread.</summary>
    public static class ContextHeader
    {
        [ThreadStatic]
        private static Dictionary<string, object> headers;

        private static Dictionary<string, object> Headers => headers ?? (headers = new Dictionary<string, object>());

        public static void AddHeader(string name, object value)
        {
            Headers[name] = value;
        }

        /// <summary>Returns default(T) when the header is absent or of another type.</summary>
        public static T GetHeader<T>(string name)
        {
            return Headers.TryGetValue(name, out var value) && value is T t ? t : default;
        }
    }

    /// <summary>Logs at Debug level how long the using block took.</summary>
    public sealed class MeasureExecutionTime : IDisposable
    {
        private static readonly ILogger Logger = AppLogger.CreateLogger(typeof(MeasureExecutionTime));
        private readonly string operationName;
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();

        public MeasureExecutionTime(string operationName)
        {
            this.operationName = operationName;
        }

        public void Dispose()
        {
            stopwatch.Stop();
            Logger.LogDebug("{Operation} took {Elapsed} ms", operationName, stopwatch.ElapsedMilliseconds);
        }
    }
}
