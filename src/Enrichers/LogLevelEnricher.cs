/*
 * Always overwrites LogLevel with a lowercase label. It sets a text RequestStartTime only when no
 * enricher or caller has set one yet.
 */
using Serilog.Core;
using Serilog.Events;

namespace Norrabex.Serilog.Enrichers;

public class LogLevelEnricher : ILogEventEnricher
{
    public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
    {
        logEvent.AddOrUpdateProperty(GetProperty(propertyFactory, "LogLevel", () => GetLevelDesc(logEvent.Level)));
        // The fallback is the local time as text, written as month, day and year with
        // milliseconds.
        logEvent.AddPropertyIfAbsent(GetProperty(propertyFactory, "RequestStartTime",
            () => DateTime.Now.ToString("MMM dd, yyyy @ HH:mm:ss.fff")));
    }

    private static string GetLevelDesc(LogEventLevel level)
    {
        // Fatal shares the "error" label. A value outside the six defined levels throws
        // ArgumentOutOfRangeException.
        return level switch
        {
            LogEventLevel.Debug => "debug",
            LogEventLevel.Error => "error",
            LogEventLevel.Fatal => "error",
            LogEventLevel.Information => "info",
            LogEventLevel.Warning => "warn",
            LogEventLevel.Verbose => "trace",
            _ => throw new ArgumentOutOfRangeException(nameof(level), level, null)
        };
    }

    private static LogEventProperty GetProperty(ILogEventPropertyFactory factory, string key, Func<object?> func)
    {
        return factory.CreateProperty(key, func.Invoke());
    }
}
