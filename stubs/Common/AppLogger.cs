// Replaces the cluster's PELDEBEX.Utils.Common logging helper: hands out Microsoft.Extensions.Logging
// console loggers from one process-wide factory (more providers can be added to it).
using System;
using Microsoft.Extensions.Logging;

namespace PELDEBEX.Utils.Common
{
    public static class AppLogger
    {
        public static ILoggerFactory Factory { get; } = LoggerFactory.Create(builder =>
            builder.SetMinimumLevel(LogLevel.Information).AddSimpleConsole(o => o.SingleLine = true));

        public static ILogger CreateLogger(Type type)
        {
            return Factory.CreateLogger(type?.FullName ?? "EmailGateway");
        }
    }
}
